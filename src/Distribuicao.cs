namespace ZaldaTec
{
    /// <summary>
    /// Holds one distribution order decoded from an incoming message and encodes its progress back
    /// as a status reply. Both directions use numbered fields framed by text markers.
    /// </summary>
    internal class Distribuicao
    {
        /// <summary>
        /// Encoding swaps each character of mapaDistD for the character at the same position in
        /// mapaDistP, and decoding swaps back. The two strings must have the same length and hold
        /// the same characters, each only once, or decoding will not restore what was encoded.
        /// </summary>
        private static string mapaDistD = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789.-_#@";
        private static string mapaDistP = "0RTQ9mKP8SInpO1rGtqL2o@l#7BMxHs6y.AzuNYZjh3kUe-VigCvXD4fd_EW5bFwJca";
        private long idCliente = 0;
        private long idEquip = 0;
        private long idDistribuicao = 0;
        private int acao = 0;
        private int status = 0;
        private int rotina = 0;
        private int subRotina = 0;
        private int retorno = 0;
        private string info = null;
        private string msg = null;
        private string lastPguid = null;
        private string dominio = null;
        private string usr = null;
        private string pwd = null;
        private string pguid = null;
        private string arquivo = null;
        private string parametro = null;
        private string comando1 = null;
        private string comando2 = null;
        private string comando3 = null;
        private string confirma1 = null;
        private string confirma2 = null;
        private string removeParam = null;
        private string remove1 = null;
        private string remove2 = null;
        private string remove3 = null;
        private bool restart1 = false;
        private bool restart2 = false;
        private int tipo = 0;
        private string caminho = null;
        private int porta = 0;
        private string dominioP = null;
        private string usrP = null;
        private string pwdP = null;
        private string pguidRet = null;
        private string destinoArquivo = null;
        private bool finalizou = false;

        public const int RETORNO_SUCESSO = 0;
        public const int RETORNO_DADOSINVALIDOS = 1;
        public const int RETORNO_FALHAAOBAIXAR = 2;

        public const int RETORNO_FALHAAOINSTALAR = 10;
        public const int RETORNO_JAEXISTECHECAGEM1 = 11;
        public const int RETORNO_JAEXISTECHECAGEM2 = 12;

        public const int RETORNO_FALHAAODESINSTALAR = 20;
        public const int RETORNO_EXEPAROU = 21;
        public const int RETORNO_FALHADECHECAGEM1 = 22;
        public const int RETORNO_FALHADECHECAGEM2 = 23;

        public const int RETORNO_ERRONAOIDENTIFICADO = 999;

        public const int TIPO_REDELOCAL = 1;
        public const int TIPO_URL = 2;
        public const int TIPO_FTP = 3;
        public const int TIPO_FTPS = 4;
        public const int TIPO_SFTP = 5;

        public long IdCliente
        {
            get { return idCliente; }
            set { idCliente = value; }
        }

        public long IdEquip
        {
            get { return idEquip; }
            set { idEquip = value; }
        }

        public long IdDistribuicao
        {
            get { return idDistribuicao; }
            set { idDistribuicao = value; }
        }

        public int Acao
        {
            get { return acao; }
            set { acao = value; }
        }

        public string Msg
        {
            get { return msg; }
            set { msg = value; }
        }

        public int Status
        {
            get { return status; }
            set { status = value; }
        }

        public int Rotina
        {
            get { return rotina; }
            set { rotina = value; }
        }

        public int SubRotina
        {
            get { return subRotina; }
            set { subRotina = value; }
        }

        public int Retorno
        {
            get { return retorno; }
            set { retorno = value; }
        }

        public string Info
        {
            get { return info; }
            set { info = value; }
        }

        public string LastPguid
        {
            get { return lastPguid; }
            set { lastPguid = value; }
        }

        public string Dominio
        {
            get { return dominio; }
            set { dominio = value; }
        }

        public string Usr
        {
            get { return usr; }
            set { usr = value; }
        }

        public string Pwd
        {
            get { return pwd; }
            set { pwd = value; }
        }

        public string Pguid
        {
            get { return pguid; }
            set { pguid = value; }
        }

        public string Arquivo
        {
            get { return arquivo; }
            set { arquivo = value; }
        }

        public string Parametro
        {
            get { return parametro; }
            set { parametro = value; }
        }

        public string Comando1
        {
            get { return comando1; }
            set { comando1 = value; }
        }
        public string Comando2
        {
            get { return comando2; }
            set { comando2 = value; }
        }

        public string Comando3
        {
            get { return comando3; }
            set { comando3 = value; }
        }

        public string Confirma1
        {
            get { return confirma1; }
            set { confirma1 = value; }
        }
        public string Confirma2
        {
            get { return confirma2; }
            set { confirma2 = value; }
        }

        public string RemoveParam
        {
            get { return removeParam; }
            set { removeParam = value; }
        }

        public string Remove1
        {
            get { return remove1; }
            set { remove1 = value; }
        }

        public bool Finalizou
        {
            get { return finalizou; }
            set { finalizou = value; }
        }
        public string Remove2
        {
            get { return remove2; }
            set { remove2 = value; }
        }

        public string Remove3
        {
            get { return remove3; }
            set { remove3 = value; }
        }

        public bool Restart1
        {
            get { return restart1; }
            set { restart1 = value; }
        }
        public bool Restart2
        {
            get { return restart2; }
            set { restart2 = value; }
        }

        public int Tipo
        {
            get { return tipo; }
            set { tipo = value; }
        }

        public string Caminho
        {
            get { return caminho; }
            set { caminho = value; }
        }
        public int Porta
        {
            get { return porta; }
            set { porta = value; }
        }

        public string DominioP
        {
            get { return dominioP; }
            set { dominioP = value; }
        }

        public string UsrP
        {
            get { return usrP; }
            set { usrP = value; }
        }

        public string PwdP
        {
            get { return pwdP; }
            set { pwdP = value; }
        }

        public string PguidRet
        {
            get { return pguidRet; }
            set { pguidRet = value; }
        }

        public string DestinoArquivo
        {
            get { return destinoArquivo; }
            set { destinoArquivo = value; }
        }

        /// <summary>
        /// Frames one field as "#@|" + three-digit number + "#" + value + "#|" + number + "F|@#"
        /// and then substitutes every character. For example, field 2 with value "5" becomes
        /// "#@|002#5#|002F|@#" before substitution.
        /// </summary>
        private string cpDisCampo(int campo, string valor)
        {
            // A null or empty value produces "", so the field is left out entirely and the reader
            // gets "" or 0 for it.
            if ((valor != null) && (valor.Length > 0))
            {
                // Values are cut to 250 characters, so longer text is lost silently.
                if (valor.Length > 250)
                {
                    valor = valor.Substring(0, 250);
                }
                // Numbers must stay below 1000. A fourth digit would break the fixed offset of 7
                // that cpGetDisValor uses to find where the value starts.
                string sCampo = campo.ToString().PadLeft(3, '0');
                string comando = "#@|" + sCampo + "#";
                comando += valor + "#|" + sCampo + "F|@#";
                string result = "";
                // The markers go through the same substitution as the value. A character missing
                // from mapaDistD, such as '|', a space or an accented letter, passes through
                // unchanged.
                for (int i = 0; i < comando.Length; i++)
                {
                    string xc = comando.Substring(i, 1);
                    int j = mapaDistD.IndexOf(xc);
                    if (j >= 0)
                    {
                        xc = mapaDistP.Substring(j, 1);
                    }
                    result += xc;
                }
                return result;
            }
            else
            {
                return "";
            }
        }

        private string cpDisCampo(int campo, long valor)
        {
            return cpDisCampo(campo, valor.ToString());
        }

        private string cpDisCampo(int campo, int valor)
        {
            return cpDisCampo(campo, valor.ToString());
        }

        /// <summary>
        /// Status reply sent back for this order. Its field numbers are separate from those of the
        /// incoming message: here 3 is status, while in DecripMensagem 3 is LastPguid.
        /// </summary>
        public string CriptStatus()
        {
            string retorno = cpDisCampo(1, idDistribuicao) + cpDisCampo(2, acao);
            retorno += cpDisCampo(3, status) + cpDisCampo(4, rotina);
            // this.retorno is the field; the local variable retorno shadows it.
            retorno += cpDisCampo(5, subRotina) + cpDisCampo(6, this.retorno);
            // An empty value encodes to "", so field 7 never appears in the reply.
            retorno += cpDisCampo(7, "");
            retorno += cpDisCampo(8, pguidRet);

            return retorno;
        }

        /// <summary>
        /// Reads field campo from the already decoded msg. Only the first occurrence of each marker
        /// is used. If a marker is missing, or the end marker comes before the start marker, the
        /// result is "".
        /// </summary>
        private static string cpGetDisValor(int campo, Distribuicao distribuicao)
        {
            string resultado = "";
            if ((distribuicao.msg != null) && (distribuicao.msg.Length > 0))
            {
                string sCampo = campo.ToString().PadLeft(3, '0');
                int i = distribuicao.msg.IndexOf("#@|" + sCampo + "#");
                int f = distribuicao.msg.IndexOf("#|" + sCampo + "F|@#");
                if ((i >= 0) && (f > i))
                {
                    try
                    {
                        // 7 is the length of the start marker: "#@|" (3) + three digits (3) + "#"
                        // (1).
                        resultado = distribuicao.msg.Substring(i + 7, f - i - 7);
                    }
                    catch
                    {

                    }
                }
            }
            return resultado;
        }



        /// <summary>
        /// A missing or non-numeric field becomes 0, with no error reported.
        /// </summary>
        private static long cpGetDisCampoLong(int campo, Distribuicao distribuicao)
        {
            long resultado = 0;
            try
            {
                resultado = long.Parse(cpGetDisValor(campo, distribuicao));
            }
            catch
            {
            }
            return resultado;
        }

        private static int cpGetDisCampoInt(int campo, Distribuicao distribuicao)
        {
            int resultado = 0;
            try
            {
                resultado = int.Parse(cpGetDisValor(campo, distribuicao));
            }
            catch
            {
            }
            return resultado;
        }

        /// <summary>
        /// Only the exact text "1" counts as true; a missing field is false.
        /// </summary>
        private static bool cpGetDisCampoBool(int campo, Distribuicao distribuicao)
        {
            bool resultado = false;
            try
            {
                resultado = (cpGetDisValor(campo, distribuicao).Equals("1"));
            }
            catch
            {
            }
            return resultado;
        }

        /// <summary>
        /// The message starts with idCliente and idEquip in plain digits, each followed by "#", and
        /// the substituted body follows. For example, "12#34#..." gives idCliente 12 and idEquip
        /// 34. Returns null only for a null message.
        /// </summary>
        public static Distribuicao DecripMensagem(string mensagem)
        {
            Distribuicao distribuicao = null;
            if (mensagem != null)
            {
                distribuicao = new Distribuicao();
                int dadoAtual = 1;
                string n = "";
                for (int i = 0; i < mensagem.Length; i++)
                {
                    string xc = mensagem.Substring(i, 1);
                    // The first two "#" characters are plain separators and are not substituted. A
                    // non-numeric id is left at 0.
                    if (dadoAtual < 3)
                    {
                        if (xc == "#")
                        {
                            if (dadoAtual == 1)
                            {
                                try
                                {
                                    distribuicao.idCliente = long.Parse(n);
                                }
                                catch
                                {

                                }
                            }
                            else if (dadoAtual == 2)
                            {
                                try
                                {
                                    distribuicao.idEquip = long.Parse(n);
                                }
                                catch
                                {

                                }
                            }
                            n = "";
                            dadoAtual++;
                        }
                        else
                        {
                            n += xc;
                        }
                        continue;
                    }

                    // From the third field on, every character is mapped back through the reverse
                    // table before the markers are searched.
                    int j = mapaDistP.IndexOf(xc);
                    if (j >= 0)
                    {
                        xc = mapaDistD.Substring(j, 1);
                    }
                    // msg starts as null. Concatenating onto null behaves like "", so the first
                    // character starts the text.
                    distribuicao.msg += xc;
                }
                // With an empty body, every field keeps its default value, including status 0.
                if ((distribuicao.msg != null) && (distribuicao.msg.Length > 0))
                {
                    distribuicao.IdDistribuicao = cpGetDisCampoLong(1, distribuicao);
                    distribuicao.Acao = cpGetDisCampoInt(2, distribuicao);
                    distribuicao.LastPguid = cpGetDisValor(3, distribuicao);
                    distribuicao.Dominio = cpGetDisValor(4, distribuicao);
                    distribuicao.Usr = cpGetDisValor(5, distribuicao);
                    distribuicao.Pwd = cpGetDisValor(6, distribuicao);
                    distribuicao.Pguid = cpGetDisValor(7, distribuicao);
                    distribuicao.Arquivo = cpGetDisValor(8, distribuicao);
                    distribuicao.Parametro = cpGetDisValor(9, distribuicao);
                    distribuicao.Comando1 = cpGetDisValor(10, distribuicao);
                    distribuicao.Comando2 = cpGetDisValor(11, distribuicao);
                    distribuicao.Comando3 = cpGetDisValor(12, distribuicao);
                    distribuicao.Confirma1 = cpGetDisValor(13, distribuicao);
                    distribuicao.Confirma2 = cpGetDisValor(14, distribuicao);
                    distribuicao.Remove1 = cpGetDisValor(15, distribuicao);
                    distribuicao.Remove2 = cpGetDisValor(16, distribuicao);
                    distribuicao.Remove3 = cpGetDisValor(17, distribuicao);
                    distribuicao.Restart1 = cpGetDisCampoBool(18, distribuicao);
                    distribuicao.Restart2 = cpGetDisCampoBool(19, distribuicao);
                    distribuicao.Tipo = cpGetDisCampoInt(20, distribuicao);
                    distribuicao.Caminho = cpGetDisValor(21, distribuicao);
                    distribuicao.Porta = cpGetDisCampoInt(22, distribuicao);
                    distribuicao.DominioP = cpGetDisValor(23, distribuicao);
                    distribuicao.UsrP = cpGetDisValor(24, distribuicao);
                    distribuicao.PwdP = cpGetDisValor(25, distribuicao);
                    distribuicao.RemoveParam = cpGetDisValor(26, distribuicao);
                    // The reply identifier prefers LastPguid and falls back to Pguid when
                    // LastPguid is empty.
                    distribuicao.PguidRet = distribuicao.LastPguid;
                    if ((distribuicao.PguidRet == null) || (distribuicao.PguidRet.Length <= 0))
                    {
                        distribuicao.PguidRet = distribuicao.Pguid;
                    }

                    // Starting state of an order that carried a body: status 2, routine 1,
                    // subroutine 1, result success.
                    distribuicao.status = 2;
                    distribuicao.rotina = 1;
                    distribuicao.subRotina = 1;
                    distribuicao.retorno = RETORNO_SUCESSO;
                    distribuicao.info = "";
                }
            }
            return distribuicao;
        }
    }
}
