/*
 * Downloads one remote file into a local folder over FTP, FTPS, SFTP or HTTPS and reports success
 * as a bool. Each public entry point joins the base URL and file name with Origem, joins the local
 * folder and file name with Destino, then hands both to one of the two Download overloads. The
 * SFTP branch checks the server key through ChaveConhecida, which reads and appends to a
 * known_hosts file beside the program. The HTTPS path also sets the process-wide TLS protocol.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.IO;
using Renci.SshNet;

namespace ZaldaTec
{
    class MyFTP
    {
        static string Origem(string url, string arquivo)
        {
            string result = "";
            try
            {
                if (url.Length > 6 && arquivo.Length > 0)
                {
                    result = url;
                    if (!result.Substring(result.Length - 1, 1).Equals("/"))
                    {
                        result += "/";
                    }
                    result += arquivo;
                }
            }
            catch
            {
            }
            return result;
        }
        /// <summary>
        /// Same joining rule with a backslash; a folder of 3 characters or fewer gives "", which
        /// makes Download return false without touching any file.
        /// </summary>
        static string Destino(string pastaDestino, string arquivo)
        {
            string result = "";
            try
            {
                if (pastaDestino.Length > 3)
                {
                    result = pastaDestino;
                    if (!result.Substring(result.Length - 1, 1).Equals("\\"))
                    {
                        result += "\\";
                    }
                    result += arquivo;
                }
            }
            catch
            {
            }
            return result;
        }
        /// <summary>
        /// Checks an SSH host key against the ones kept for the host in known_hosts in the
        /// program's folder; a host seen for the first time is trusted and its key kept.
        /// </summary>
        static bool ChaveConhecida(string host, string chave)
        {
            string arquivo = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "known_hosts");
            string[] linhas = File.Exists(arquivo) ? File.ReadAllLines(arquivo) : new string[0];
            // Once any line is kept for the host, only an exact host-plus-key line passes; a
            // different key returns false and is not stored.
            if (linhas.Any(l => l.StartsWith(host + " ")))
            {
                return linhas.Contains(host + " " + chave);
            }
            File.AppendAllText(arquivo, host + " " + chave + Environment.NewLine);
            return true;
        }


        /// <summary>
        /// The SFTP branch catches its own errors and returns false, while errors from the FTP
        /// request reach the caller. ssl has no effect in the SFTP branch.
        /// </summary>
        static bool Download(bool sftp,bool ssl, string usuario, string senha, string origem, string destino)
        {
            bool result = false;
            if (origem.Length > 0 && destino.Length > 3)
            {
                // Deleting first matters for SFTP: File.OpenWrite does not truncate, so a longer
                // old file would leave stale bytes after the new content.
                if (File.Exists(destino))
                {
                    File.Delete(destino);
                }
                if (sftp)
                {
                    string host = "";
                    string caminho = "";
                    bool achouPonto = false;
                    bool achouBarra = false;
                    // Splits origem at the first '/' after the first '.': "srv.lan/dados/a.zip"
                    // gives host "srv.lan" and caminho "/dados/a.zip", the slash staying in the
                    // path.
                    foreach (char c in origem)
                    {
                        if (achouPonto)
                        {       
                            if (c == '/')
                            {
                                achouBarra = true;
                            }
                        }
                        else
                        {
                            if (c == '.')
                            {
                                achouPonto = true;
                            }
                        }
                        if (!achouBarra)
                        {
                            host += c.ToString();
                        }
                        else
                        {
                            caminho += c.ToString();
                        }
                    }
                    using (SftpClient sClient = new SftpClient(host, usuario, senha))
                    {
                        // A host key other than the one kept for this host fails the connect below.
                        sClient.HostKeyReceived += (sender, e) => e.CanTrust = ChaveConhecida(host, e.HostKeyName + " " + Convert.ToBase64String(e.HostKey));
                        try
                        {
                            sClient.Connect();
                            using (Stream stream = File.OpenWrite(destino))
                            {
                                sClient.DownloadFile(caminho, stream);
                            }
                            result = File.Exists(destino);
                        }
                        catch
                        {
                        }
                        // Kept in its own try so a failing disconnect cannot change the result
                        // already set.
                        try
                        {
                            sClient.Disconnect();
                        }
                        catch
                        {
                        }
                    }
                    return result;
                }
                FtpWebRequest requestFileDownload = (FtpWebRequest)WebRequest.Create(new Uri(origem));
                requestFileDownload.Method = WebRequestMethods.Ftp.DownloadFile;
                requestFileDownload.Credentials = new NetworkCredential(usuario, senha);
                requestFileDownload.EnableSsl = ssl;
                requestFileDownload.UseBinary = true;
                // Two minutes, in milliseconds.
                requestFileDownload.Timeout = 120000;
                using (FtpWebResponse responseFileDownload = (FtpWebResponse)requestFileDownload.GetResponse())
                {
                    //Downloading
                    using (Stream responseStream = responseFileDownload.GetResponseStream())
                    using (FileStream writeStream = new FileStream(destino, FileMode.Create))
                    {
                        int Length = 2048;
                        byte[] buffer = new byte[Length];
                        // Copies in 2048-byte chunks until Read returns 0, which marks the end of
                        // the stream.
                        int bytesRead = responseStream.Read(buffer, 0, Length);

                        while (bytesRead > 0)
                        {
                            writeStream.Write(buffer, 0, bytesRead);
                            bytesRead = responseStream.Read(buffer, 0, Length);
                        }
                    }
                    // Checked after the using block has closed the file stream, so the file is
                    // fully written.
                    result = File.Exists(destino);
                }

            }
            return result;
        }
        static bool Download(string origem, string destino)
        {
            bool result = false;
            if (origem.Length > 0 && destino.Length > 3)
            {
                if (File.Exists(destino))
                {
                    File.Delete(destino);
                }
                using (WebClient fileClient = new WebClient())
                {
                    // This sets TLS 1.2 for the whole process, not just this client, and applies
                    // to every later request.
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                    fileClient.DownloadFile(origem, destino);
                }
                result= File.Exists(destino);
                if (result)
                {
                    var fileInfo = new FileInfo(destino);
                    // A file under 102400 bytes (100 KiB) is reported as failure, though it stays
                    // on disk.
                    if (fileInfo.Length < 102400)
                    {
                        result = false;
                    }
                }
            }
            return result;
        }
        public static bool DownloadFTP(string url, string usuario, string senha, string arquivo, string pastaDestino)
        {
            string _origem = Origem(url, arquivo);
            string _destino = Destino(pastaDestino, arquivo);
            // Plain FTP, no TLS.
            return Download(false, false, usuario, senha, _origem, _destino);
        }

        public static bool DownloadFTPS(string url, string usuario, string senha, string arquivo, string pastaDestino )
        {
            string _origem = Origem(url, arquivo);
            string _destino = Destino(pastaDestino, arquivo);
            // FTP with EnableSsl set for explicit TLS on the same control connection.
            return Download(false, true, usuario, senha, _origem, _destino);
        }
        public static bool DownloadSFTP(string url, string usuario, string senha, string arquivo, string pastaDestino)
        {
            string _origem = Origem(url, arquivo);
            string _destino = Destino(pastaDestino, arquivo);
            // The ssl argument is passed but the SFTP branch takes no account of it.
            return Download(true,true, usuario, senha, _origem, _destino);
        }
        public static bool DownloadHTTPS(string url, string usuario, string senha, string arquivo, string pastaDestino)
        {
            string _origem = Origem(url, arquivo);
            string _destino = Destino(pastaDestino, arquivo);
            return Download(_origem,  _destino);
        }
    }
}
