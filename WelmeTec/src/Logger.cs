using System;
using System.IO;

namespace WelmeTec
{
    /// <summary>
    /// Writes each line with its time to agent.log in the install folder and to the console. When the
    /// file passes MaxLogFileSizeMB it is moved aside to agent.log.old, one old file kept, and a new one
    /// begun.
    /// </summary>
    internal sealed class Logger
    {
        private static readonly Logger logger = new Logger();

        // Tabs written before each line.
        public int indent = 0;

        private readonly object sync = new object();
        private readonly string logPath;
        private readonly long maxLogFileSize;

        Logger()
        {
            AgentConfig config = AgentConfig.Instance;
            logPath = Path.Combine(config.InstallDir, "agent.log");
            maxLogFileSize = config.MaxLogFileSizeMB * 1024L * 1024L;
        }

        public static Logger Instance
        {
            get
            {
                return logger;
            }
        }

        public void Write(string format, params object[] args)
        {
            string message = args.Length == 0 ? format : String.Format(format, args);
            string line = String.Format("{0:yyyy-MM-dd HH:mm:ss.fff} {1}{2}", DateTime.Now, new string('\t', indent), message);

            lock (sync)
            {
                Console.WriteLine(line);

                FileInfo file = new FileInfo(logPath);
                if (file.Exists && file.Length > maxLogFileSize)
                {
                    File.Delete(logPath + ".old");
                    file.MoveTo(logPath + ".old");
                }
                File.AppendAllText(logPath, line + Environment.NewLine);
            }
        }
    }
}
