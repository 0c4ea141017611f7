using System;
using System.Net;
using System.Net.Mail;
using System.Threading.Tasks;

namespace EltaTo
{
    /// <summary>
    /// The audit timer's mail: the scheduled production report (built and sent by
    /// ReportScheduler.SendReport), the critical-alert mail of the errors recorded by the
    /// diagnostics service, and plain notices such as the cleanup summary.
    /// </summary>
    public class ReportMailer
    {
        private readonly DatabaseManager _db;
        private readonly ReportScheduler _reportScheduler;
        private readonly DiagnosticsService _diagnostics;

        public ReportMailer(DatabaseManager db, ReportScheduler reportScheduler, DiagnosticsService diagnostics)
        {
            _db = db;
            _reportScheduler = reportScheduler;
            _diagnostics = diagnostics;
        }

        /// <summary>
        /// Sends a plain-text mail, such as the stop alert or the cleanup summary, with the SMTP
        /// settings: nothing is sent unless SmtpEnabled is "True"; a missing key or a failed send throws.
        /// </summary>
        public async Task SendEmailAsync(string subject, string body)
        {
            var config = _db.GetGlobalConfig();
            if (!config.ContainsKey("SmtpEnabled") || config["SmtpEnabled"] != "True")
                return;

            string host = config["SmtpHost"];
            int port = int.Parse(config["SmtpPort"]);
            string user = config["SmtpUser"];
            string pass = config["SmtpPass"];
            string to = config["SmtpTo"];
            bool useTls = config.ContainsKey("SmtpUseTls") && config["SmtpUseTls"] == "True";
            // When SmtpFromEmail is absent the SMTP user name is used as the sender address.
            string fromEmail = config.ContainsKey("SmtpFromEmail") ? config["SmtpFromEmail"] : user;
            string fromName = config.ContainsKey("SmtpFromName") ? config["SmtpFromName"] : "ELVAZO Dashboard";

            using var mail = new MailMessage();
            mail.From = new MailAddress(fromEmail, fromName);
            // Recipients can be separated by commas, semicolons or a mix. Empty pieces are
            // dropped, so "a@x; ;b@x," yields two addresses.
            foreach (string addr in to.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                mail.To.Add(addr.Trim());
            }
            mail.Subject = subject;
            mail.Body = body;
            mail.IsBodyHtml = false;

            using var client = new SmtpClient(host, port);
            client.EnableSsl = useTls;
            client.Credentials = new NetworkCredential(user, pass);
            await client.SendMailAsync(mail);
        }

        /// <summary>
        /// Sends the report for the configured schedule through ReportScheduler.SendReport:
        /// "Weekly" covers the 7 days and any other schedule the 24 hours ending at 08:00 today,
        /// the shift boundary ReportScheduler's daily report also ends on.
        /// </summary>
        public Task SendDailyReportAsync()
        {
            return Task.Run(() =>
            {
                var config = _db.GetGlobalConfig();
                string schedule = config.ContainsKey("ReportSchedule") ? config["ReportSchedule"] : "Daily";
                DateTime now = DateTime.Now;
                DateTime end = new DateTime(now.Year, now.Month, now.Day, 8, 0, 0);

                if (schedule == "Weekly")
                    _reportScheduler.SendReport(config, "Weekly Production Report (7 Days)", end.AddDays(-7), end);
                else
                    _reportScheduler.SendReport(config, "Daily Production Report (24 Hours)", end.AddDays(-1), end);
            });
        }

        /// <summary>
        /// Mails the errors the diagnostics service has recorded since the last call, through
        /// SmtpHelper.SendErrorNotification; sends nothing when there are none.
        /// </summary>
        public Task CheckCriticalAlertsAsync()
        {
            var errors = _diagnostics.TakeErrors();
            if (errors.Count == 0)
                return Task.CompletedTask;

            string subject = $"ELVAZO-Print Station Critical Alert - {Environment.MachineName}";
            string body =
                $"PC Name: {Environment.MachineName}{Environment.NewLine}" +
                $"Errors recorded:{Environment.NewLine}{Environment.NewLine}" +
                string.Join(Environment.NewLine, errors) + Environment.NewLine;
            return Task.Run(() => SmtpHelper.SendErrorNotification(_db, subject, body));
        }
    }
}
