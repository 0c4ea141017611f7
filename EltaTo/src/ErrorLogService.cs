using System;
using System.IO;
using System.Text;

namespace EltaTo
{
    /// <summary>
    /// Appends errors and notices to a file per day, logs\Errors_yyyyMMdd.log in the program's
    /// folder. Safe to call from any thread; a failed write only goes to the console.
    /// </summary>
    public class ErrorLogService
    {
        private static readonly object _fileLock = new object();

        public void Log(string source, string message, Exception exception = null)
        {
            try
            {
                string logDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logs");
                var now = DateTime.Now;
                var text = new StringBuilder();
                text.AppendLine($"{now:yyyy-MM-dd HH:mm:ss} [{source}] {message}");
                if (exception != null)
                    text.AppendLine(exception.ToString());

                lock (_fileLock)
                {
                    Directory.CreateDirectory(logDir);
                    File.AppendAllText(Path.Combine(logDir, $"Errors_{now:yyyyMMdd}.log"), text.ToString(), Encoding.UTF8);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Failed to write error log: " + ex.Message);
            }
        }
    }
}
