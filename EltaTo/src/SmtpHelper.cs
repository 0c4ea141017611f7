/*
 * Sends a plain-text error notification using SMTP settings from the global configuration, with
 * built-in fallbacks for the host, port, user and password when a key is absent. The send runs on
 * a pool thread through Task.Run that is not awaited, so the caller returns at once and any
 * failure is only written to the console.
 */
using System;
using System.Net.Mail;
using System.Threading.Tasks;

namespace EltaTo
{
    public static class SmtpHelper
    {
        public static void SendErrorNotification(DatabaseManager dbManager, string subject, string body)
        {
            var config = dbManager.GetGlobalConfig();
            
            string host = config.ContainsKey("SmtpHost") ? config["SmtpHost"] : "smtp.gmail.com";
            int port = config.ContainsKey("SmtpPort") && int.TryParse(config["SmtpPort"], out int p) ? p : 587;
            string user = config.ContainsKey("SmtpUser") ? config["SmtpUser"] : "reports@mailer.example";
            string pass = config.ContainsKey("SmtpPass") ? config["SmtpPass"] : "YOUR_SMTP_APP_PASSWORD";
            string to = config.ContainsKey("SmtpTo") ? config["SmtpTo"] : "";
            // TLS is on when SmtpUseTls is absent; only a present value other than "True" turns it
            // off.
            bool useTls = !config.ContainsKey("SmtpUseTls") || config["SmtpUseTls"] == "True";
            // A blank sender address falls back to the login user name.
            string fromEmail = config.ContainsKey("SmtpFromEmail") && !string.IsNullOrWhiteSpace(config["SmtpFromEmail"]) ? config["SmtpFromEmail"] : user;
            string fromName = config.ContainsKey("SmtpFromName") && !string.IsNullOrWhiteSpace(config["SmtpFromName"]) ? config["SmtpFromName"] : "ELVAZO Dashboard";

            // SmtpEnabled blocks sending only when it is present and not "True", so a missing key
            // allows it. A blank user, password or recipient also ends the call without sending.
            if ((config.ContainsKey("SmtpEnabled") && config["SmtpEnabled"] != "True") || string.IsNullOrWhiteSpace(user) || string.IsNullOrWhiteSpace(pass) || string.IsNullOrWhiteSpace(to)) 
                return;

            Task.Run(() =>
            {
                try
                {
                    using (SmtpClient smtp = new SmtpClient(host, port))
                    {
                        smtp.Credentials = new System.Net.NetworkCredential(user, pass);
                        smtp.EnableSsl = useTls;
                        
                        // Unlike the report path, the whole SmtpTo string is handed to To.Add,
                        // which parses a comma-separated list itself.
                        MailMessage mail = new MailMessage
                        {
                            From = new MailAddress(fromEmail, fromName),
                            Subject = subject,
                            Body = body,
                            IsBodyHtml = false
                        };
                        
                        // Add recipients without display names to prevent Office 365 Spoofing Rejection
                        mail.To.Add(to);
                        
                        smtp.Send(mail);
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Failed to send SMTP notification: " + ex.Message);
                }
            });
        }

        private static DateTime _lastErrorEmailSent = DateTime.MinValue;
    }
}
