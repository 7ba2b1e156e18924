using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace ZaldaTec
{
    /// <summary>
    /// Runs msiexec and other commands as a child process. After a time-out it can run the command
    /// again in the session of the logged-on user.
    /// </summary>
    internal class MsiInstaller
    {
        private const int CREATE_UNICODE_ENVIRONMENT = 0x00000400;
        private const Int32 TOKEN_DUPLICATE = 0x0002;
        private const Int32 TOKEN_QUERY = 0x00000008;
        private const Int32 TOKEN_ASSIGN_PRIMARY = 0x0001;
        private const Int32 SecurityImpersonation = 2;
        private const Int32 TokenPrimary = 1;

        private const int TOKEN_TYPE_PRIMARY = 0x00000001;
        private const int SECURITY_IMPERSONATION = 0x00000002;

        private const uint WAIT_OBJECT_0 = 0x000000000;
        private const uint WAIT_TIMEOUT = 0x000000102;

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct STARTUPINFO
        {
            public Int32 cb;
            public string lpReserved;
            public string lpDesktop;
            public string lpTitle;
            public Int32 dwX;
            public Int32 dwY;
            public Int32 dwXSize;
            public Int32 dwYSize;
            public Int32 dwXCountChars;
            public Int32 dwYCountChars;
            public Int32 dwFillAttribute;
            public Int32 dwFlags;
            public Int16 wShowWindow;
            public Int16 cbReserved2;
            public IntPtr lpReserved2;
            public IntPtr hStdInput;
            public IntPtr hStdOutput;
            public IntPtr hStdError;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct PROCESS_INFORMATION
        {
            public IntPtr hProcess;
            public IntPtr hThread;
            public uint dwProcessId;
            public uint dwThreadId;
        }

        [DllImport("msi.dll", CharSet = CharSet.Unicode, SetLastError = true, ExactSpelling = true)]
        static extern uint MsiOpenPackageW(string szPackagePath, out IntPtr hProduct);

        [DllImport("msi.dll", CharSet = CharSet.Unicode, SetLastError = true, ExactSpelling = true)]
        static extern uint MsiCloseHandle(IntPtr hAny);

        [DllImport("msi.dll", CharSet = CharSet.Unicode, SetLastError = true, ExactSpelling = true)]
        static extern uint MsiGetPropertyW(IntPtr hAny, string name, StringBuilder buffer, ref int bufferLength);

        [DllImport("msi.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern uint MsiInstallProduct(string packagePath, string commandLine);


        [DllImport("advapi32.dll", EntryPoint = "CreateProcessAsUser", SetLastError = true)]
        static extern bool CreateProcessAsUser(
                IntPtr hToken,
                string lpApplicationName,
                string lpCommandLine,
                IntPtr lpProcessAttributes,
                IntPtr lpThreadAttributes,
                bool bInheritHandles,
                UInt32 dwCreationFlags,
                IntPtr lpEnvironment,
                string lpCurrentDirectory,
                ref STARTUPINFO lpStartupInfo,
                out PROCESS_INFORMATION lpProcessInformation);


        [DllImport("advapi32.dll", EntryPoint = "DuplicateTokenEx", SetLastError = true)]
        extern static bool DuplicateTokenEx(
         IntPtr hExistingToken,
         uint dwDesiredAccess,
         IntPtr lpTokenAttributes,
         Int32 ImpersonationLevel,
         Int32 TokenType,
         out IntPtr phNewToken);

        [DllImport("advapi32.dll", EntryPoint = "OpenProcessToken", SetLastError = true)]
        static extern bool OpenProcessToken(IntPtr ProcessHandle, UInt32 DesiredAccess, out IntPtr TokenHandle);

        [DllImport("userenv.dll", EntryPoint = "CreateEnvironmentBlock", SetLastError = true)]
        static extern bool CreateEnvironmentBlock(out IntPtr lpEnvironment, IntPtr hToken, bool bInherit);

        [DllImport("userenv.dll", EntryPoint = "DestroyEnvironmentBlock", SetLastError = true)]
        private static extern bool DestroyEnvironmentBlock(IntPtr lpEnvironment);

        [DllImport("kernel32.dll", EntryPoint = "WaitForSingleObject", SetLastError = true)]
        private static extern UInt32 WaitForSingleObject(IntPtr hHandle, UInt32 dwMilliseconds);


        [DllImport("kernel32.dll", EntryPoint = "TerminateProcess", SetLastError = true)]
        private static extern bool TerminateProcess(IntPtr hProcess, uint uExitCode);

        /// <summary>
        /// Returns null when the package cannot be opened. The property is read into a
        /// 256-character buffer. The handle is closed in finally, so an exception while reading
        /// does not leak it.
        /// </summary>
        private static string GetPackageProperty(string msi, string property)
        {
            IntPtr hProduct = IntPtr.Zero;

            try
            {
                if (MsiOpenPackageW(msi, out hProduct) != 0)
                {
                    return null;
                }

                var length = 256;
                var buffer = new StringBuilder(length);
                MsiGetPropertyW(hProduct, property, buffer, ref length);

                return buffer.ToString();
            }
            finally
            {
                if (hProduct != IntPtr.Zero)
                {
                    MsiCloseHandle(hProduct);
                }
            }
        }

        public static string GetProductCode(string msi)
        {
            return GetPackageProperty(msi, "ProductCode");
        }

        public static string GetProductName(string msi)
        {
            return GetPackageProperty(msi, "ProductName");
        }

        /// <summary>
        /// HasExited is checked first. GetProcessById throws ArgumentException when no process with
        /// that id exists any more.
        /// </summary>
        public static bool IsRunning(Process process)
        {
            if (process == null || process.HasExited)
                return false;

            try
            {
                Process.GetProcessById(process.Id);
            }
            catch (ArgumentException)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Puts double quotes around an unquoted path under C:\Program Files, so the space in it
        /// does not split the command. For example, "/c C:\Program Files\App\setup.exe /S" becomes
        /// "/c \"C:\Program Files\App\setup.exe\" /S". Matching ignores case, and only the first
        /// occurrence is handled. If the text already holds a quoted "C:\Program Files" anywhere,
        /// it is returned unchanged.
        /// </summary>
        private static string QuoteProgram(string arguments)
        {
            var xArg = arguments;
            int i = arguments.ToUpper().IndexOf("C:\\PROGRAM FILES");
            if (i >= 0)
            {
                if (arguments.ToUpper().IndexOf("\"C:\\PROGRAM FILES") < 0)
                {
                    xArg = "";
                    bool aspas = false;
                    for (var j = 0; j < arguments.Length; j++)
                    {
                        var xc = arguments.Substring(j, 1);
                        if (j < i)
                        {
                            xArg += xc;
                        }
                        else if (j == i)
                        {
                            xArg += "\"";
                            xArg += xc;
                        }
                        else if (aspas == false)
                        {
                            if (xc == " ")
                            {
                                if (j + 1 < arguments.Length)
                                {
                                    var xc2 = arguments.Substring(j + 1, 1);
                                    // The quote closes at the first space followed by "-", "/" or
                                    // "\", or once the text so far contains .EXE, .BAT or .MSI. If
                                    // none of these occurs, the quote closes at the end of the
                                    // text.
                                    if ((xc2 == "-") ||
                                                (xc2 == "/") ||
                                                (xc2 == "\\") ||
                                                (xArg.ToUpper().IndexOf(".EXE") >= 0) ||
                                                (xArg.ToUpper().IndexOf(".BAT") >= 0) ||
                                                (xArg.ToUpper().IndexOf(".MSI") >= 0)
                                                )
                                    {
                                        aspas = true;
                                        xArg = xArg.Trim() + "\" ";
                                    }
                                    else
                                    {
                                        xArg += xc;
                                    }
                                }
                                else
                                {
                                    xArg += xc;
                                }
                            }
                            else
                            {
                                xArg += xc;
                            }
                        }
                        else
                        {
                            xArg += xc;
                        }
                    }
                    if (aspas == false)
                    {
                        xArg = xArg.Trim() + "\"";
                    }
                }
            }
            return xArg;
        }

        /// <summary>
        /// Starts the command with the token of the first explorer process found, so it runs in
        /// that user's session with that user's environment. The caller must be allowed to open
        /// another user's process token. Output is never captured, so the result is always "".
        /// </summary>
        private static string RunExplorerUSER(string path, string fileName, string arguments, out bool timeout)
        {
            timeout = false;
            try
            {
                Acao.LogMSG("CMD.USER: " + arguments);
                var sucesso = false;

                var process = Process.GetProcessesByName("explorer").FirstOrDefault();
                if (process != null)
                {
                    Acao.LogMSG("CMD.USER: step 1");
                    IntPtr hUserTokenDup, hPToken, hProcess;

                    hProcess = process.Handle;

                    // QUERY is for CreateEnvironmentBlock, DUPLICATE for DuplicateTokenEx, and
                    // ASSIGN_PRIMARY for CreateProcessAsUser.
                    UInt32 dwTokenRights = TOKEN_QUERY | TOKEN_DUPLICATE | TOKEN_ASSIGN_PRIMARY;
                    if (OpenProcessToken(hProcess, dwTokenRights, out hPToken))
                    {
                        Acao.LogMSG("CMD.USER: step 2");
                        // CreateProcessAsUser needs a primary token, so the token is duplicated as
                        // TokenPrimary.
                        if (DuplicateTokenEx(hPToken, dwTokenRights, IntPtr.Zero, SecurityImpersonation, TokenPrimary, out hUserTokenDup))
                        {
                            Acao.LogMSG("CMD.USER: step 3");
                            IntPtr pEnv = IntPtr.Zero;
                            if (CreateEnvironmentBlock(out pEnv, hUserTokenDup, false))
                            {
                                Acao.LogMSG("CMD.USER: step 4");
                                STARTUPINFO si = new STARTUPINFO();
                                // Windows rejects a STARTUPINFO whose cb is not the size of the
                                // structure.
                                si.cb = Marshal.SizeOf(si);
                                si.lpDesktop = "";
                                PROCESS_INFORMATION pi = new PROCESS_INFORMATION();
                                Acao.LogMSG("CMD.USER2: passo 5 ");

                                // CreateEnvironmentBlock builds a Unicode block, so
                                // CREATE_UNICODE_ENVIRONMENT must be passed with it.
                                sucesso = CreateProcessAsUser(hUserTokenDup,
                                                              null,
                                                              string.Format("{0} {1}", fileName, arguments),
                                                              IntPtr.Zero,
                                                              IntPtr.Zero,
                                                              false,
                                                              CREATE_UNICODE_ENVIRONMENT,
                                                              pEnv,
                                                              @"C:\Windows\System32",
                                                              ref si,
                                                              out pi);


                                if (sucesso)
                                {
                                    // Waits up to 120 s. On time-out the process is ended with
                                    // exit code 1, and the call reports failure with timeout set.
                                    uint resultado = WaitForSingleObject(pi.hProcess, 120 * 1000);
                                    if (resultado == WAIT_TIMEOUT)
                                    {
                                        sucesso = false;
                                        timeout = true;
                                        Acao.LogMSG("CMD.USER: timeout ");
                                        TerminateProcess(pi.hProcess, 1);
                                    }
                                }
                                // The environment block is released whether or not the process
                                // started.
                                DestroyEnvironmentBlock(pEnv);
                            }

                        }
                    }
                }

                if (sucesso)
                {
                    Acao.LogMSG("CMD.USER: true");
                }
                else
                {
                    Acao.LogMSG("CMD.USER: false: " + Marshal.GetLastWin32Error());
                }

            }
            catch (Exception e)
            {
                Acao.LogMSG("CMD.USER: " + e.Message);
            }
            return "";
        }

        /// <summary>
        /// Runs the command directly and waits 5 minutes, or 2 minutes when cmd.exe runs a .bat.
        /// The result is stdout and stderr, each cut at the first NUL, joined by a space and
        /// trimmed. After a time-out the output is not read and the result is "".
        /// </summary>
        private static string RunSYS(string path, string fileName, string arguments, bool elevated, out bool timeout)
        {
            string resultado = "";
            timeout = false;
            var bRunUser = false;
            var bAdmin = false;
            var minutes = 5;
            var program = QuoteProgram(arguments);

            // These checks rely on QuoteProgram having closed the quote right after the extension.
            if (fileName.ToUpper().Equals("CMD.EXE"))
            {
                if (program.ToUpper().Contains(".BAT\""))
                {
                    bAdmin = true;
                    minutes = 2;
                }
                else if (program.ToUpper().Contains(".EXE\""))
                {
                    bRunUser = true;
                }
            }

            var process = new Process();
            process.StartInfo.FileName = fileName;
            process.StartInfo.Arguments = program;
            Acao.LogMSG("CMD.SYS:" + process.StartInfo.Arguments);
            if (path.Length > 0)
            {
                process.StartInfo.WorkingDirectory = path;
            }

            process.StartInfo.UseShellExecute = false;
            process.StartInfo.RedirectStandardOutput = true;
            process.StartInfo.RedirectStandardError = true;
            if (elevated)
            {
                process.StartInfo.Verb = "runas";
            }
            process.Start();
            // Both pipes are read while the command runs, so one that writes more than a pipe
            // holds does not wait on a full pipe until the time-out.
            var saida = process.StandardOutput.ReadToEndAsync();
            var erro = process.StandardError.ReadToEndAsync();
            var counter = 0;
            var timeoutv = minutes * 60;
            // counter is incremented before the test, so polling lasts timeoutv - 1 seconds, about
            // 299 s for 5 minutes. A time-out means the loop ran out rather than breaking on exit.
            while (++counter < timeoutv)
            {
                if (!IsRunning(process))
                    break;

                Thread.Sleep(1000);
            }
            timeout = (counter >= timeoutv);
            if (!timeout)
            {
                resultado = saida.Result;
                int i = resultado.IndexOf("\0");
                if (i >= 0)
                {
                    if (i == 0)
                    {
                        resultado = "";
                    }
                    else
                    {
                        resultado = resultado.Substring(0, i);
                    }
                }
                var s = erro.Result;
                i = s.IndexOf("\0");
                if (i >= 0)
                {
                    if (i == 0)
                    {
                        s = "";
                    }
                    else
                    {
                        s = s.Substring(0, i);
                    }
                }
                resultado = resultado + " " + s;
            }

            // Kill throws when the process has already exited, which is the normal case.
            try
            {
                process.Kill();
            }
            catch
            {

            }
            process.Dispose();
            // Only a timed-out cmd.exe running a .bat or .exe is repeated in the user session.
            // That run returns "" and sets timeout again from its own wait.
            if ((timeout) && ((bRunUser) || (bAdmin)))
            {
                resultado = RunExplorerUSER(path, fileName, program, out timeout);
            }
            return resultado.Trim();
        }

        public static string RunCmd(string path, string fileName, string arguments, bool elevated, out bool timeout)
        {
            return RunSYS(path, fileName, arguments, elevated, out timeout);
        }


        /// <summary>
        /// /qn runs msiexec with no user interface. "E" marks a time-out, and any other value is
        /// the command output. The working directory is the package's folder.
        /// </summary>
        public static string InstallProduct(string msi)
        {
            bool timeout = false;
            var resultado = RunCmd(Path.GetDirectoryName(msi), "msiexec.exe", "/i \"" + msi + "\" /qn", true, out timeout);
            if (timeout)
            {
                resultado = "E";
            }
            return resultado;

        }

        public static string UninstallMSI(String msi)
        {
            bool timeout = false;
            var resultado = RunCmd(Path.GetDirectoryName(msi), "msiexec.exe", "/x \"" + msi + "\" /qn", true, out timeout);
            if (timeout)
            {
                resultado = "E";
            }
            return resultado;
        }

        /// <summary>
        /// msiexec /x accepts a product code as well as a package path, so no working directory is
        /// needed here.
        /// </summary>
        public static string UninstallProduct(string pguide)
        {
            bool timeout = false;
            var resultado = RunCmd("", "msiexec.exe", "/x \"" + pguide + "\" /qn", true, out timeout);
            if (timeout)
            {
                resultado = "E";
            }
            return resultado;
        }
    }
}
