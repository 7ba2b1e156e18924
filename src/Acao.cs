using System;
using System.IO;

namespace ZaldaTec
{
    class Acao
    {
        /// <summary>
        /// Appends one dated line to ZaldaTec.log in the program's folder.
        /// </summary>
        public static void LogMSG(string msg)
        {
            string log = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ZaldaTec.log");
            File.AppendAllText(log, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + msg + Environment.NewLine);
        }
    }
}
