using System;
using System.IO;

namespace GarlaTia
{
    /// <summary>
    /// Appends time-stamped lines to a log file in the program's application data folder. It is
    /// called from socket threads too, so writes are serialised, and a failure to log is swallowed:
    /// logging must never break the caller.
    /// </summary>
    public class ClientLogging
    {
        private const string kLogFilename = "NEO Share.log";

        private static readonly ClientLogging instance = new ClientLogging();
        private readonly object logLock = new object();

        public static ClientLogging Instance
        {
            get { return instance; }
        }

        public void Log(string message)
        {
            try
            {
                lock (logLock)
                {
                    string folder = FileUtils.GetGarlaTiaApplicationDataFolder();
                    Directory.CreateDirectory(folder);
                    File.AppendAllText(folder + "\\" + kLogFilename,
                        DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + message + Environment.NewLine);
                }
            }
            catch
            {
            }
        }

        public void LogException(Exception e)
        {
            Log(Convert.ToString(e));
        }
    }
}
