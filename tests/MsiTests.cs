/*
 * A class fixture compiles the package once, and every test in MsiTests runs MsiInstaller against
 * that MSI: reading its code and name, installing and uninstalling it, and running shell commands.
 * Each test points MSIEXEC_PRODUTOS at its own new folder. While the product is installed, the
 * tests expect a file there, named by the product code, that holds the product name. Dispose
 * clears the variable and deletes that folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Xml.Linq;
using Xunit;

namespace ZaldaTec.Tests
{
    /// <summary>
    /// Builds Produto.wxs with wixl into a temp folder; Codigo and Nome come from the .wxs.
    /// </summary>
    public class PacoteMsi : IDisposable
    {
        public string Pasta = Path.Combine(Path.GetTempPath(), "msi-" + Guid.NewGuid().ToString("N"));
        public string Msi;
        public string Codigo;
        public string Nome;

        public PacoteMsi()
        {
            string wxs = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Produto.wxs");
            // Only a Product element in the WiX 2006 namespace is looked up; a .wxs using another
            // namespace leaves produto null and the fixture constructor throws.
            XElement produto = XDocument.Load(wxs).Root.Element(XName.Get("Product", "http://schemas.microsoft.com/wix/2006/wi"));
            Codigo = (string)produto.Attribute("Id");
            Nome = (string)produto.Attribute("Name");
            Directory.CreateDirectory(Pasta);
            Msi = Path.Combine(Pasta, "Produto.msi");
            // Quotes around both paths keep temp or base folders that contain spaces as single
            // arguments; a nonzero exit fails the whole fixture.
            Process wixl = Process.Start(new ProcessStartInfo("wixl", "-o \"" + Msi + "\" \"" + wxs + "\"") { UseShellExecute = false });
            wixl.WaitForExit();
            Assert.Equal(0, wixl.ExitCode);
        }

        public void Dispose()
        {
            Directory.Delete(Pasta, true);
        }
    }

    public class MsiTests : IClassFixture<PacoteMsi>, IDisposable
    {
        private readonly PacoteMsi pacote;
        /// <summary>
        /// A new GUID per test instance keeps the install records of different tests in separate
        /// folders.
        /// </summary>
        private readonly string produtos = Path.Combine(Path.GetTempPath(), "msiexec-" + Guid.NewGuid().ToString("N"));

        public MsiTests(PacoteMsi pacote)
        {
            this.pacote = pacote;
            Environment.SetEnvironmentVariable("MSIEXEC_PRODUTOS", produtos);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("MSIEXEC_PRODUTOS", null);
            if (Directory.Exists(produtos))
                Directory.Delete(produtos, true);
        }

        [Fact]
        public void LeCodigoENomeDoPacote()
        {
            Assert.Equal(pacote.Codigo, MsiInstaller.GetProductCode(pacote.Msi));
            Assert.Equal(pacote.Nome, MsiInstaller.GetProductName(pacote.Msi));
        }

        [Fact]
        public void ArquivoInexistenteDaNulo()
        {
            // A missing package yields null rather than an exception.
            Assert.Null(MsiInstaller.GetProductCode(Path.Combine(pacote.Pasta, "nenhum.msi")));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void InstalaEDesinstalaEmSegundos(bool porPacote)
        {
            // Installing must create this file with the product name, and uninstalling by package
            // path or by product code must delete it, all within 30 seconds.
            string registro = Path.Combine(produtos, pacote.Codigo);
            Stopwatch relogio = Stopwatch.StartNew();

            Assert.NotEqual("E", MsiInstaller.InstallProduct(pacote.Msi));
            Assert.Equal(pacote.Nome, File.ReadAllText(registro).Trim());

            Assert.NotEqual("E", porPacote ? MsiInstaller.UninstallMSI(pacote.Msi) : MsiInstaller.UninstallProduct(pacote.Codigo));
            Assert.False(File.Exists(registro));
            Assert.True(relogio.Elapsed.TotalSeconds < 30);
        }

        [Fact]
        public void SaidaJuntaSaidaEErroNaPastaDada()
        {
            bool timeout;
            // Standard error is merged into the result: pwd prints the working folder, and the
            // expected text is that folder, a newline, a space and "erro".
            string saida = MsiInstaller.RunCmd(pacote.Pasta, "sh", "-c \"pwd; echo erro >&2\"", false, out timeout);

            Assert.False(timeout);
            Assert.Equal(pacote.Pasta + "\n erro", saida);

            // An empty working folder is accepted, and 200000 characters of output must come back
            // whole without hitting the timeout.
            saida = MsiInstaller.RunCmd("", "sh", "-c \"printf %0200000d 0\"", false, out timeout);
            Assert.False(timeout);
            Assert.Equal(200000, saida.Length);
        }

        /// <summary>
        /// Each case expects an unquoted command under Program Files to keep its spaces in the
        /// executable path and split only after ".exe", and expects a quoted path to arrive without
        /// its quotes.
        /// </summary>
        [Theory]
        [InlineData(@"C:\Program Files\t\x.exe /q", @"[C:\Program Files\t\x.exe][/q]")]
        [InlineData(@"C:\Program Files\t\x.exe arg", @"[C:\Program Files\t\x.exe][arg]")]
        [InlineData(@"""C:\Program Files\t\x.exe"" arg", @"[C:\Program Files\t\x.exe][arg]")]
        [InlineData(@"C:\Program Files\t", @"[C:\Program Files\t]")]
        public void CaminhoEmProgramFilesChegaInteiro(string comando, string esperado)
        {
            bool timeout;
            string saida = MsiInstaller.RunCmd("", "cmd.exe", "/c printf [%s] " + comando, false, out timeout);

            Assert.False(timeout);
            Assert.Equal(esperado, saida);
        }
    }
}
