using System;
using System.Collections.Generic;

namespace EltaTo
{
    /// <summary>
    /// Keeps the errors recorded since they were last taken, for the critical-alert mail
    /// (ReportMailer.CheckCriticalAlertsAsync). Safe to call from any thread.
    /// </summary>
    public class DiagnosticsService
    {
        private readonly object _lock = new object();
        private List<string> _errors = new List<string>();

        public void RecordError(string source, string message)
        {
            lock (_lock)
            {
                _errors.Add($"{DateTime.Now:yyyy-MM-dd HH:mm:ss} [{source}] {message}");
            }
        }

        /// <summary>Returns the errors recorded so far and starts a new, empty list.</summary>
        public List<string> TakeErrors()
        {
            lock (_lock)
            {
                var taken = _errors;
                _errors = new List<string>();
                return taken;
            }
        }
    }
}
