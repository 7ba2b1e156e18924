/*
 * Downloads grande.bin over FTP, FTPS, SFTP and HTTPS, each into a fresh temporary folder, and
 * compares it byte for byte with the copy in ZALDATEC_PASTA. FalhasDaoFalso expects the MyFTP
 * methods to return false rather than throw in four cases: pequeno.bin over HTTPS, a wrong SFTP
 * password, a planted wrong host key, and an empty FTP file name.
 */
using System;
using System.IO;
using Xunit;

namespace ZaldaTec.Tests
{
    /// <summary>
    /// Needs the servers that tests/run.sh starts on this machine; ZALDATEC_PASTA is the test
    /// user's home, which they serve.
    /// </summary>
    public class DownloadTests
    {
        private static readonly string Servidor = Environment.GetEnvironmentVariable("ZALDATEC_PASTA");
        private static readonly string Usuario = Environment.GetEnvironmentVariable("ZALDATEC_USUARIO");
        private static readonly string Senha = Environment.GetEnvironmentVariable("ZALDATEC_SENHA");
        /// <summary>
        /// Deleted before each test; FalhasDaoFalso writes it to plant a host key that does not
        /// match.
        /// </summary>
        private static readonly string KnownHosts = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "known_hosts");

        /// <summary>
        /// sshd gets a new host key each run, so each test starts with no key kept.
        /// </summary>
        public DownloadTests()
        {
            File.Delete(KnownHosts);
        }

        private static string NovaPasta()
        {
            // A new GUID-named folder per call, so no test sees files from another.
            string pasta = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(pasta);
            return pasta;
        }

        [Theory]
        [InlineData("ftp")]
        [InlineData("ftps")]
        [InlineData("sftp")]
        [InlineData("https")]
        public void BaixaOArquivoInteiro(string protocolo)
        {
            string pasta = NovaPasta();
            bool baixou;
            if (protocolo == "ftp")
                baixou = MyFTP.DownloadFTP("ftp://127.0.0.1", Usuario, Senha, "grande.bin", pasta);
            else if (protocolo == "ftps")
                baixou = MyFTP.DownloadFTPS("ftp://127.0.0.1", Usuario, Senha, "grande.bin", pasta);
            else if (protocolo == "sftp")
                baixou = MyFTP.DownloadSFTP("127.0.0.1" + Servidor, Usuario, Senha, "grande.bin", pasta);
            else
                baixou = MyFTP.DownloadHTTPS("https://127.0.0.1", Usuario, Senha, "grande.bin", pasta);

            Assert.True(baixou);
            Assert.Equal(File.ReadAllBytes(Path.Combine(Servidor, "grande.bin")), File.ReadAllBytes(Path.Combine(pasta, "grande.bin")));
        }

        [Fact]
        public void FalhasDaoFalso()
        {
            Assert.False(MyFTP.DownloadHTTPS("https://127.0.0.1", Usuario, Senha, "pequeno.bin", NovaPasta()));
            Assert.False(MyFTP.DownloadSFTP("127.0.0.1" + Servidor, Usuario, "errada", "grande.bin", NovaPasta()));
            File.WriteAllText(KnownHosts, "127.0.0.1 ssh-ed25519 " + Convert.ToBase64String(new byte[51]) + "\n");
            Assert.False(MyFTP.DownloadSFTP("127.0.0.1" + Servidor, Usuario, Senha, "grande.bin", NovaPasta()));

            string pasta = NovaPasta();
            // A failed FTP download must also leave no partial file behind.
            Assert.False(MyFTP.DownloadFTP("ftp://127.0.0.1", Usuario, Senha, "", pasta));
            Assert.Empty(Directory.GetFileSystemEntries(pasta));
        }
    }
}
