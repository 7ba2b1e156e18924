/*
 * Runs an interactive command loop: Main passes each trimmed line to Executa. Executa splits off
 * the first word as the command and hands the rest to Distribuicao, MyFTP, MsiInstaller, Computer
 * or InfoUSB, then prints what comes back. When a command throws, Main prints the exception's
 * message and goes on to the next line. Unknown commands and wrong argument counts all end in the
 * default case, which prints the usage text. The single Computer is created by the first
 * temperatura command and reused after that.
 */
using System;
using ZaldaTec.Temperatura;
using ZaldaTec.USB;

namespace ZaldaTec
{
    /// <summary>
    /// The start: reads one command a line from standard input until its end or "sair" and prints
    /// each result. The process lives on between commands, so the USB watcher and the sensor
    /// maxima last.
    /// </summary>
    class Program
    {
        /// <summary>
        /// Usage text printed by the default case. It lists the argument shapes that Executa
        /// checks, so a change to one should be matched in the other.
        /// </summary>
        private const string Comandos = "Comandos:\n" +
            "  distribuicao MENSAGEM\n" +
            "  download ftp|ftps|sftp|https URL USUARIO SENHA ARQUIVO PASTA\n" +
            "  msi codigo|nome|instalar|desinstalar ARQ.msi\n" +
            "  msi remover {CODIGO}\n" +
            "  cmd PASTA|- PROGRAMA ARGUMENTOS\n" +
            "  temperatura\n" +
            "  usb habilitar|desabilitar|ejetar|ejetarhd|parar|logs\n" +
            "  sair";

        private static Computer computer = null;

        static void Main(string[] args)
        {
            string linha;
            // Stops at end of input, when ReadLine gives null, or at a line that reads sair after
            // trimming, so "  sair " also ends the program.
            while ((linha = Console.ReadLine()) != null && linha.Trim() != "sair")
            {
                try
                {
                    Executa(linha.Trim());
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                }
            }
        }

        private static void Executa(string linha)
        {
            // Splits at the first space only. For example, "msi nome a.msi" gives partes = [msi,
            // "nome a.msi"] and resto = "nome a.msi". A line with no space leaves resto empty.
            string[] partes = linha.Split(new char[] { ' ' }, 2);
            string resto = (partes.Length > 1) ? partes[1] : "";
            // Splits on every single space, so two spaces in a row produce an empty entry and
            // change the count that the download and msi checks compare against. An empty resto
            // gives one empty entry.
            string[] a = resto.Split(' ');
            switch (partes[0])
            {
                case "distribuicao":
                    Distribuicao distribuicao = Distribuicao.DecripMensagem(resto);
                    Imprime(distribuicao);
                    Console.WriteLine(distribuicao.CriptStatus());
                    break;
                case "download":
                    // Needs exactly six parts: protocol, URL, user, password, file and folder.
                    // None of them may contain a space.
                    if (a.Length != 6)
                        goto default;
                    if (a[0] == "ftp")
                        Console.WriteLine(MyFTP.DownloadFTP(a[1], a[2], a[3], a[4], a[5]));
                    else if (a[0] == "ftps")
                        Console.WriteLine(MyFTP.DownloadFTPS(a[1], a[2], a[3], a[4], a[5]));
                    else if (a[0] == "sftp")
                        Console.WriteLine(MyFTP.DownloadSFTP(a[1], a[2], a[3], a[4], a[5]));
                    else if (a[0] == "https")
                        Console.WriteLine(MyFTP.DownloadHTTPS(a[1], a[2], a[3], a[4], a[5]));
                    else
                        goto default;
                    break;
                case "msi":
                    if (a.Length != 2)
                        goto default;
                    if (a[0] == "codigo")
                        Console.WriteLine(MsiInstaller.GetProductCode(a[1]));
                    else if (a[0] == "nome")
                        Console.WriteLine(MsiInstaller.GetProductName(a[1]));
                    else if (a[0] == "instalar")
                        Console.WriteLine(MsiInstaller.InstallProduct(a[1]));
                    else if (a[0] == "desinstalar")
                        Console.WriteLine(MsiInstaller.UninstallMSI(a[1]));
                    else if (a[0] == "remover")
                        Console.WriteLine(MsiInstaller.UninstallProduct(a[1]));
                    else
                        goto default;
                    break;
                case "cmd":
                    // Splits again into at most three parts, so the program's arguments keep their
                    // spaces. For example, "cmd - ping -n 1 host" gives folder "" (from the -),
                    // program ping and arguments "-n 1 host".
                    a = resto.Split(new char[] { ' ' }, 3);
                    if (a.Length < 2)
                        goto default;
                    bool timeout;
                    string saida = MsiInstaller.RunCmd(a[0] == "-" ? "" : a[0], a[1], (a.Length > 2) ? a[2] : "", false, out timeout);
                    Console.WriteLine(saida);
                    Console.WriteLine("timeout=" + timeout);
                    break;
                case "temperatura":
                    // Created once and kept in the static field, so later temperatura commands
                    // reuse it and the Max values its sensors track carry over between commands.
                    if (computer == null)
                        computer = new Computer(true);
                    StatusComputer status = computer.Update(true, true);
                    Console.WriteLine("CpuTemperatureValue=" + status.CpuTemperatureValue);
                    Console.WriteLine("CpuTemperatureMax=" + status.CpuTemperatureMax);
                    foreach (StatusHD statusHD in status.LstStatusHD)
                        Imprime(statusHD);
                    break;
                case "usb":
                    if (resto == "habilitar")
                        InfoUSB.EnableUSB();
                    else if (resto == "desabilitar")
                        InfoUSB.DisableUSB();
                    else if (resto == "ejetar")
                        InfoUSB.EjectAll();
                    else if (resto == "ejetarhd")
                        InfoUSB.EjectExternalHD();
                    else if (resto == "parar")
                        InfoUSB.ActionUSBStop();
                    else if (resto != "logs")
                        goto default;
                    // Reached after every valid usb action as well as for logs, so each action
                    // prints the logs afterwards.
                    foreach (string log in InfoUSB.GetLogs())
                        Console.WriteLine(log);
                    break;
                default:
                    Console.WriteLine(Comandos);
                    break;
            }
        }

        /// <summary>
        /// Prints each public property as Name=value.
        /// </summary>
        private static void Imprime(object objeto)
        {
            // Reads each public property by reflection. A null argument throws before anything is
            // printed, and Main then prints that exception's message.
            foreach (var propriedade in objeto.GetType().GetProperties())
                Console.WriteLine(propriedade.Name + "=" + propriedade.GetValue(objeto, null));
        }
    }
}
