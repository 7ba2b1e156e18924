// Stands in for Windows' WMI (System.Management), which Mono does not implement. The repository is a text
// file (env var WMI_REPOSITORIO, else wmi.txt beside the program): one instance a line, Class<TAB>Prop=value...,
// a line starting with '#' is a comment, a value {1,2,3} is a byte array. Identity is DeviceID.
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;

namespace System.Management
{
    static class Repositorio
    {
        private static readonly object trava = new object();

        private static string Caminho()
        {
            string caminho = Environment.GetEnvironmentVariable("WMI_REPOSITORIO");
            if (String.IsNullOrEmpty(caminho))
                caminho = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "wmi.txt");
            return caminho;
        }

        private static ManagementObject Objeto(string linha)
        {
            string texto = linha.Trim();
            return (texto.Length == 0 || texto.StartsWith("#")) ? null : new ManagementObject(linha.Split('\t'));
        }

        public static List<ManagementObject> Ler(string classe = null)
        {
            string[] linhas;
            lock (trava)
                linhas = File.ReadAllLines(Caminho());
            return linhas.Select(Objeto).Where(o => o != null && (classe == null || Igual(o.Classe, classe))).ToList();
        }

        public static void Gravar(ManagementObject objeto)
        {
            lock (trava)
            {
                string[] linhas = File.ReadAllLines(Caminho());
                int i = Array.FindIndex(linhas, l =>
                {
                    ManagementObject antigo = Objeto(l);
                    return antigo != null && Igual(antigo.Classe, objeto.Classe) && Igual(antigo.Identidade, objeto.Identidade);
                });
                if (i < 0)
                    throw new InvalidOperationException("Not found: " + objeto.Identidade);
                linhas[i] = objeto.Linha;
                // Written aside and renamed, so that no reader sees a half-written file.
                File.WriteAllLines(Caminho() + ".novo", linhas);
                File.Replace(Caminho() + ".novo", Caminho(), null);
            }
        }

        public static bool Igual(string a, string b)
        {
            return a != null && b != null && String.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }
    }

    public class ManagementObject
    {
        private string[] partes;

        internal ManagementObject(string[] partes)
        {
            this.partes = partes;
        }

        internal string Classe
        {
            get { return partes[0]; }
        }

        internal string Identidade
        {
            get { return Valor("DeviceID") ?? Linha; }
        }

        internal string Linha
        {
            get { return String.Join("\t", partes); }
        }

        private int Indice(string nome)
        {
            return Array.FindIndex(partes, 1, p => p.StartsWith(nome + "=", StringComparison.OrdinalIgnoreCase));
        }

        internal string Valor(string nome)
        {
            int i = Indice(nome);
            string valor = (i < 0) ? "" : partes[i].Substring(nome.Length + 1);
            return (valor.Length == 0) ? null : valor;
        }

        private void Definir(string nome, string valor)
        {
            int i = Indice(nome);
            if (i < 0)
            {
                Array.Resize(ref partes, partes.Length + 1);
                i = partes.Length - 1;
            }
            partes[i] = nome + "=" + valor;
        }

        /// <summary>
        /// A property missing from the line, or one with an empty value, gives null in this stub.
        /// In System.Management, a name the class does not define throws ManagementException
        /// instead.
        /// </summary>
        public object this[string propertyName]
        {
            get
            {
                string valor = Valor(propertyName);
                if (valor != null && valor.StartsWith("{") && valor.EndsWith("}"))
                    return valor.Trim('{', '}').Split(',').Select(b => Byte.Parse(b.Trim())).ToArray();
                return valor;
            }
        }

        // An association instance names this instance in one property and the related one in another.
        public ManagementObjectCollection GetRelated(string relatedClass)
        {
            List<ManagementObject> todos = Repositorio.Ler();
            return new ManagementObjectCollection(todos.Where(o => Repositorio.Igual(o.Classe, relatedClass)
                && todos.Any(a => a.Liga(Valor("DeviceID"), o.Valor("DeviceID")))).ToList());
        }

        private bool Liga(string id, string outro)
        {
            string[] valores = partes.Select(p => p.StartsWith("DeviceID=", StringComparison.OrdinalIgnoreCase) ? null : p.Substring(p.IndexOf('=') + 1)).ToArray();
            int i = Array.FindIndex(valores, 1, v => Repositorio.Igual(v, id));
            return i > 0 && Enumerable.Range(1, valores.Length - 1).Any(j => j != i && Repositorio.Igual(valores[j], outro));
        }

        public object InvokeMethod(string methodName, object[] args)
        {
            if (methodName == "Disable")
                Definir("Status", "Error");
            else if (methodName == "Enable")
                Definir("Status", "OK");
            else if (methodName == "Dismount")
                Definir("DriveLetter", "");
            else
                throw new InvalidOperationException("Invalid method: " + methodName);
            Repositorio.Gravar(this);
            // Returns 0 for every method it accepts, so Dismount, Disable and Enable never report
            // a failure code here. Real WMI returns the method's own result.
            return 0u;
        }
    }

    /// <summary>
    /// Only enumerable here; the library's collection also has Count and Dispose.
    /// </summary>
    public class ManagementObjectCollection : IEnumerable
    {
        private readonly List<ManagementObject> objetos;

        internal ManagementObjectCollection(List<ManagementObject> objetos)
        {
            this.objetos = objetos;
        }

        public IEnumerator GetEnumerator()
        {
            return objetos.GetEnumerator();
        }
    }

    public class ManagementObjectSearcher
    {
        /// <summary>
        /// Only SELECT * with optional '=' or LIKE conditions parses. Other WQL forms, such as a
        /// property list, throw ArgumentException here.
        /// </summary>
        private static readonly Regex select = new Regex(@"^\s*SELECT\s+\*\s+FROM\s+(\w+)(?:\s+WHERE\s+(.*?))?\s*$", RegexOptions.IgnoreCase);
        private static readonly Regex condicao = new Regex(@"\G\s*(?:(AND|OR)\s+)?(\w+)\s*(=|LIKE)\s*'([^']*)'", RegexOptions.IgnoreCase);

        private readonly string query;

        public ManagementObjectSearcher(string queryString)
        {
            this.query = queryString;
        }

        /// <summary>
        /// The scope is ignored and every class is read from the one file. System.Management would
        /// query the named namespace, such as root\WMI.
        /// </summary>
        public ManagementObjectSearcher(string scope, string queryString)
        {
            this.query = queryString;
        }

        public ManagementObjectCollection Get()
        {
            Match m = select.Match(query);
            if (!m.Success)
                throw new ArgumentException("Invalid query: " + query);
            string where = m.Groups[2].Value;
            MatchCollection conds = condicao.Matches(where);
            if (conds.Cast<Match>().Sum(c => c.Length) != where.Length)
                throw new ArgumentException("Invalid query: " + query);
            return new ManagementObjectCollection(Repositorio.Ler(m.Groups[1].Value).Where(o => Atende(o, conds)).ToList());
        }

        // AND binds tighter than OR, as in WQL.
        private static bool Atende(ManagementObject objeto, MatchCollection conds)
        {
            bool resultado = false;
            bool grupo = true;
            foreach (Match c in conds)
            {
                string valor = objeto.Valor(c.Groups[2].Value);
                string padrao = c.Groups[4].Value;
                bool ok = (c.Groups[3].Value == "=") ? Repositorio.Igual(valor, padrao)
                    : valor != null && Regex.IsMatch(valor, "^" + Regex.Escape(padrao).Replace("%", ".*").Replace("_", ".") + "$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
                if (c.Groups[1].Value.Equals("OR", StringComparison.OrdinalIgnoreCase))
                {
                    resultado |= grupo;
                    grupo = ok;
                }
                else
                    grupo &= ok;
            }
            return conds.Count == 0 || resultado || grupo;
        }
    }

    public class WqlEventQuery
    {
        private readonly string queryString;

        public WqlEventQuery(string queryOrEventClassName)
        {
            this.queryString = queryOrEventClassName;
        }

        internal string QueryString
        {
            get { return queryString; }
        }
    }

    /// <summary>
    /// Has no NewEvent, unlike the library's class, so handlers cannot see which instance arrived.
    /// </summary>
    public class EventArrivedEventArgs : EventArgs
    {
    }

    public delegate void EventArrivedEventHandler(object sender, EventArrivedEventArgs e);

    public class ManagementEventWatcher
    {
        private readonly double segundos;
        private readonly string classe;
        private ManualResetEvent parar;
        private Thread thread;

        public event EventArrivedEventHandler EventArrived;

        public ManagementEventWatcher(WqlEventQuery query)
        {
            segundos = Double.Parse(Regex.Match(query.QueryString, @"WITHIN\s+([\d.]+)", RegexOptions.IgnoreCase).Groups[1].Value,
                Globalization.CultureInfo.InvariantCulture);
            classe = Regex.Match(query.QueryString, @"TargetInstance\s+ISA\s+'(\w+)'", RegexOptions.IgnoreCase).Groups[1].Value;
        }

        private HashSet<string> Olhar()
        {
            return new HashSet<string>(Repositorio.Ler(classe).Select(o => o.Identidade), StringComparer.OrdinalIgnoreCase);
        }

        public void Start()
        {
            HashSet<string> anteriores = Olhar();
            parar = new ManualResetEvent(false);
            ManualResetEvent meuParar = parar;
            thread = new Thread(() =>
            {
                while (!meuParar.WaitOne(TimeSpan.FromSeconds(segundos)))
                {
                    try
                    {
                        HashSet<string> atuais = Olhar();
                        foreach (string id in atuais.Where(i => !anteriores.Contains(i)))
                        {
                            EventArrivedEventHandler handler = EventArrived;
                            if (handler != null)
                                handler(this, new EventArrivedEventArgs());
                        }
                        anteriores = atuais;
                    }
                    catch (IOException)
                    {
                    }
                }
            });
            thread.IsBackground = true;
            thread.Start();
        }

        public void Stop()
        {
            if (parar == null)
                return;
            parar.Set();
            if (Thread.CurrentThread != thread)
                thread.Join();
            parar = null;
        }
    }
}
