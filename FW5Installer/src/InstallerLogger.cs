using System;
using System.IO;

namespace FW5Installer
{
    /// <summary>
    /// Creates an InstallerLogger instance used by the class to log messages in the log file
    /// made to prevent the lock errors while loging to to file 
    /// </summary>
    /// <returns>InstallerLogger instance</returns>
    public class InstallerLogger
    {
        private string m_logDir;
        private string m_logFile;
        private bool m_canWrite = true;
        /// <summary>
        /// volatile together with the lock gives double-checked creation of a single shared logger
        /// across threads.
        /// </summary>
        private static volatile InstallerLogger installerLoggerInstance;
        private static object syncRoot = new Object();

        private InstallerLogger()
        {
            m_logDir = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            m_logFile = "SOLVIMEX V4 Printer.log";
            
        }

        public static InstallerLogger InstallerLoggerInstance
        {
            get 
            {
                if (installerLoggerInstance == null) 
                {
                    lock (syncRoot)
                    {
                        if (installerLoggerInstance == null)
                            installerLoggerInstance = new InstallerLogger();
                    }
                }

                return installerLoggerInstance;
            }
        }

        public void Log(string msg, string timestamp)
        {
			try
			{
				if (m_canWrite)
				{
					// Each call reopens and appends to the file so no handle is held between
					// messages.
					string path = Path.Combine(m_logDir, m_logFile);

					using (StreamWriter sw = File.AppendText(path))
					{
						// An empty timestamp means the caller has none, so local time is used
						// instead.
						if (timestamp == String.Empty)
							sw.WriteLine(DateTime.Now.ToString() + ": " + msg);
						else
							sw.WriteLine(timestamp + ": " + msg);
					}
				}
			}
			catch (System.Exception)
			{
				//This is for file locked error while writing log prevent first try crateing the file themn write
				//it outside the loop to prevent recusirive loop  
				m_canWrite = false;
			}
		}

    }
}
