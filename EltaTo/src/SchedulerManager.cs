/*
 * Runs two timed background jobs that share one DatabaseManager and its global configuration.
 * ReportScheduler polls once a minute and uses the AutoReportEnabled and ReportSchedule settings
 * to decide whether a daily or shift report slot has opened. When one has, it fetches production
 * stats, renders a PDF and mails it with an HTML summary, then records the slot so it is not sent
 * twice. SmartKattSyncManager's Start launches, in the background, the creation of a status
 * database, table and two stored procedures. It then calls the sync procedure on a dispatcher
 * timer, no more often than the configured interval, while RunNightlyCleanup runs the cleanup
 * procedure when called. Both classes read the configuration through GetGlobalConfig on every
 * tick.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net.Mail;
using System.Threading.Tasks;
using System.IO;
using Microsoft.Data.SqlClient;

namespace EltaTo
{
    /// <summary>
    /// Sends at most one report per slot. A slot is the date plus a suffix stored as
    /// LastReportSent, and a tick sends only when the clock is inside the five-minute window and
    /// the stored marker differs.
    /// </summary>
    public class ReportScheduler
    {
        /// <summary>
        /// Raises CheckSchedule on a pool thread every 60000 ms. AutoReset keeps its default, so
        /// the timer keeps firing until Stop.
        /// </summary>
        private System.Timers.Timer _timer;
        private DatabaseManager _db;
        private string _lastRunDay = "";
        // 1 while a tick is checking or sending, so a slow send is not started again by the next tick.
        private int _checking;

        /// <summary>
        /// The timer is created here but not started, so nothing is checked until Start is called.
        /// </summary>
        public ReportScheduler(DatabaseManager db)
        {
            _db = db;
            // Check every 1 minute
            _timer = new System.Timers.Timer(60000);
            _timer.Elapsed += CheckSchedule;
        }

        public void Start()
        {
            _timer.Start();
        }

        public void Stop()
        {
            _timer.Stop();
        }

        /// <summary>
        /// Runs on a thread-pool thread because this is a System.Timers.Timer. All exceptions are
        /// swallowed and only written to the console so that the timer keeps firing. A tick that
        /// finds the previous one still running returns at once.
        /// </summary>
        private void CheckSchedule(object sender, System.Timers.ElapsedEventArgs e)
        {
            // Exchange sets the flag and returns its old value in one atomic step, so of two
            // overlapping ticks only the one that saw 0 proceeds. The finally block clears the
            // flag again, including after the early returns below.
            if (System.Threading.Interlocked.Exchange(ref _checking, 1) == 1) return;
            try 
            {
                var config = _db.GetGlobalConfig();
                bool enabled = false;
                // Only the exact string "True" enables sending, so "true" or "1" leave it off,
                // unlike the SmartKatt flag further down.
                if (config.ContainsKey("AutoReportEnabled") && config["AutoReportEnabled"] == "True") enabled = true;
                if (!enabled) return;

                // A missing ReportSchedule counts as Daily. Any value other than "Daily" or "Both
                // Shifts" matches no slot, so nothing is sent.
                string schedule = config.ContainsKey("ReportSchedule") ? config["ReportSchedule"] : "Daily";
                string lastSent = config.ContainsKey("LastReportSent") ? config["LastReportSent"] : "";

                // Local time drives both the window check and the date written into the marker.
                DateTime now = DateTime.Now;
                string todayStr = now.ToString("yyyy-MM-dd");

                // Default Frequencies: Both Shift timings: Day 08:00-20:00, Night 20:00-08:00
                bool shouldSend = false;
                // These defaults are overwritten whenever shouldSend becomes true, so SendReport
                // never receives them as they stand.
                string reportTitle = "Production Report";
                DateTime repStart = now.AddDays(-1);
                DateTime repEnd = now;

                if (schedule == "Daily")
                {
                    // Should run once between 08:00 and 08:05
                    if (now.Hour == 8 && now.Minute < 5 && lastSent != todayStr + "_Daily")
                    {
                        // For a tick at 08:03 on day D, the period is 08:00 on D-1 to 08:00 on D
                        // and the marker is D as yyyy-MM-dd plus "_Daily". The ticks at 08:04 read
                        // that marker back and skip.
                        shouldSend = true;
                        reportTitle = "Daily Production Report (24 Hours)";
                        // Building today's 08:00 first and then subtracting a day lets DateTime
                        // roll over months and years, so on the 1st the start falls on the last
                        // day of the previous month.
                        repStart = new DateTime(now.Year, now.Month, now.Day, 8, 0, 0).AddDays(-1);
                        repEnd = new DateTime(now.Year, now.Month, now.Day, 8, 0, 0);
                        lastSent = todayStr + "_Daily";
                    }
                }
                else if (schedule == "Both Shifts")
                {
                    // Day Shift Report runs at 20:00 (8:00 PM)
                    if (now.Hour == 20 && now.Minute < 5 && lastSent != todayStr + "_DayShift")
                    {
                        shouldSend = true;
                        reportTitle = "Day Shift Production Report";
                        repStart = new DateTime(now.Year, now.Month, now.Day, 8, 0, 0);
                        repEnd = new DateTime(now.Year, now.Month, now.Day, 20, 0, 0);
                        // Only one marker is stored, so this value replaces a night-shift marker.
                        // Each branch compares against its own date and suffix, which still stops
                        // repeats inside its window.
                        lastSent = todayStr + "_DayShift";
                    }
                    // Night Shift Report runs at 08:00 (8:00 AM)
                    else if (now.Hour == 8 && now.Minute < 5 && lastSent != todayStr + "_NightShift")
                    {
                        shouldSend = true;
                        reportTitle = "Night Shift Production Report";
                        // The night shift crosses midnight: it starts at 20:00 on the previous day
                        // and ends at 08:00 today, and the marker carries today's date, the day
                        // the shift ends.
                        repStart = new DateTime(now.Year, now.Month, now.Day, 20, 0, 0).AddDays(-1);
                        repEnd = new DateTime(now.Year, now.Month, now.Day, 8, 0, 0);
                        lastSent = todayStr + "_NightShift";
                    }
                }

                if (shouldSend)
                {
                    // The window closes after minute 4, so a send that keeps failing is retried on
                    // at most about five ticks. After that the slot is skipped until the next
                    // day's window.
                    SendReport(config, reportTitle, repStart, repEnd);
                    // The marker is written only after SendReport returns. A failed send throws, so
                    // no marker is recorded and the next tick in the window tries again.
                    _db.UpdateLastReportSent(lastSent);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Scheduler error: " + ex.Message);
            }
            finally
            {
                // The flag is cleared last, after the marker update, so a new tick cannot begin
                // until the previous send and its marker write have finished.
                _checking = 0;
            }
        }

        /// <summary>
        /// Builds the PDF, writes it to the temp folder, and mails it with an HTML summary. Every
        /// failure is logged and thrown on to the caller; the temp file is deleted either way.
        /// </summary>
        public void SendReport(Dictionary<string, string> config, string title, DateTime start, DateTime end)
        {
            // tempPath is declared outside the try so the finally block can see it. It stays null,
            // and nothing is deleted, when a failure comes before the path is built.
            string tempPath = null;
            try
            {
                // A missing or blank server falls back to localhost. The database name, user and
                // password fall back to empty strings and are passed on as they are.
                string elvalorServer = config.ContainsKey("ElvalorDbServer") && !string.IsNullOrWhiteSpace(config["ElvalorDbServer"]) ? config["ElvalorDbServer"] : "localhost";
                string elvalorDb = config.ContainsKey("ElvalorDbName") ? config["ElvalorDbName"] : "";
                string elvalorUser = config.ContainsKey("ElvalorDbUser") ? config["ElvalorDbUser"] : "";
                string elvalorPass = config.ContainsKey("ElvalorDbPass") ? config["ElvalorDbPass"] : "";

                // Pull Shift Stats from Elvalor
                DatabaseManager.ElvalorReportStats stats = _db.GetElvalorProductionStats(start, end, elvalorServer, elvalorDb, elvalorUser, elvalorPass);

                // Get the Station Name
                string machineName = config.ContainsKey("TelegramMachineName") && !string.IsNullOrWhiteSpace(config["TelegramMachineName"]) 
                    ? config["TelegramMachineName"] 
                    : (config.ContainsKey("TargetPrinterName") ? config["TargetPrinterName"] : "Print Station");

                // Generate Premium Native PDF Report
                byte[] pdfBytes = new ReportGenerator().GeneratePdfReport(title, stats, start, end, machineName);

                // Save PDF to temp file
                string fileName = $"ELVAZO_Report_{DateTime.Now:yyyyMMdd_HHmm}.pdf";
                // The file name has minute resolution, so two reports in the same minute share a
                // path and the second write replaces the first file.
                tempPath = Path.Combine(Path.GetTempPath(), fileName);
                File.WriteAllBytes(tempPath, pdfBytes);

                // Email Settings
                string host = config.ContainsKey("SmtpHost") ? config["SmtpHost"] : "";
                // A missing or non-numeric SmtpPort gives 587, so "25" gives 25 and "abc" gives
                // 587.
                int port = (config.ContainsKey("SmtpPort") && int.TryParse(config["SmtpPort"], out int p)) ? p : 587;
                string user = config.ContainsKey("SmtpUser") ? config["SmtpUser"] : "";
                string pass = config.ContainsKey("SmtpPass") ? config["SmtpPass"] : "";
                string from = config.ContainsKey("SmtpFromEmail") ? config["SmtpFromEmail"] : "";
                // A blank SmtpFromName falls back to machineName, which is TelegramMachineName,
                // then TargetPrinterName, then "Print Station".
                string fromName = config.ContainsKey("SmtpFromName") && !string.IsNullOrWhiteSpace(config["SmtpFromName"]) 
                    ? config["SmtpFromName"] : machineName;
                // A non-blank ReportEmails wins, otherwise SmtpTo is used. Either may hold several
                // addresses separated by commas or semicolons, which are split further down.
                string to = config.ContainsKey("ReportEmails") && !string.IsNullOrWhiteSpace(config["ReportEmails"]) 
                    ? config["ReportEmails"] : (config.ContainsKey("SmtpTo") ? config["SmtpTo"] : "");

                // With no SMTP host or no recipients this returns before sending. The PDF is still
                // built, and the caller still records the slot as sent.
                if (string.IsNullOrEmpty(host) || string.IsNullOrEmpty(to)) return;

                using (SmtpClient smtp = new SmtpClient(host, port))
                {
                    smtp.Credentials = new System.Net.NetworkCredential(user, pass);
                    // TLS is on only for the exact string "True"; any other or missing SmtpUseTls
                    // value sends without it, whereas SmtpHelper defaults to on.
                    smtp.EnableSsl = config.ContainsKey("SmtpUseTls") && config["SmtpUseTls"] == "True";

                    // TotalYield is formatted with N1, one decimal place plus group separators in
                    // the current culture, so 1234.56 shows as 1,234.6 where the comma is the
                    // group separator. The counts print as plain integers.
                    string htmlBody = $@"
                        <div style='font-family: Arial, sans-serif; color: #333; background-color: #F0F2F5; padding: 20px;'>
                            <h2 style='color: #2C3E50;'>Production Report: {title}</h2>
                            <p><strong>Date:</strong> {DateTime.Now:dd MMM yyyy}</p>
                            <p><strong>Period:</strong> {start:dd MMM yyyy HH:mm} to {end:dd MMM yyyy HH:mm}</p>
                            
                            <h3 style='color: #3498DB;'>Summary</h3>
                            <ul>
                                <li><strong>Total ELVAZO Spools:</strong> <span style='color: #27AE60;'>{stats.TotalSpools}</span></li>
                                <li><strong>Total Yield:</strong> <span style='color: #27AE60;'>{stats.TotalYield:N1} kg</span></li>
                                <li><strong>Local Labels Printed:</strong> <span style='color: #2980B9;'>{stats.TotalLabelsPrinted}</span></li>
                                <li><strong>Elvalor Bare Wire Faults:</strong> <span style='color: #E74C3C;'>{stats.BareWireAlarms}</span></li>
                                <li><strong>Local Station Faults:</strong> <span style='color: #E67E22;'>{stats.LocalBareWireFaults}</span></li>
                            </ul>";

                    // The printer-error table is added only when the list exists and has entries.
                    // Each tuple's first item fills the Time column and its second item the Spool
                    // ID column.
                    if (stats.PrinterErrors != null && stats.PrinterErrors.Count > 0)
                    {
                        htmlBody += @"
                            <h3 style='color: #E74C3C;'>Printer Errors During Shift</h3>
                            <table style='border-collapse: collapse; width: 100%; max-width: 600px;'>
                                <tr style='background-color: #F8D7DA; color: #721C24;'>
                                    <th style='padding: 8px; border: 1px solid #F5C6CB; text-align: left;'>Time</th>
                                    <th style='padding: 8px; border: 1px solid #F5C6CB; text-align: left;'>Spool ID</th>
                                </tr>";
                        foreach (var err in stats.PrinterErrors)
                        {
                            htmlBody += $@"
                                <tr>
                                    <td style='padding: 8px; border: 1px solid #ddd;'>{err.Item1}</td>
                                    <td style='padding: 8px; border: 1px solid #ddd;'>{err.Item2}</td>
                                </tr>";
                        }
                        htmlBody += "</table>";
                    }

                    // Bare-wire spools are filtered from the full spool list. Their timestamps
                    // print as day, short month name, hour and minute, with no year.
                    var barewires = stats.Spools.Where(s => s.IsBareWire).ToList();
                    if (barewires.Count > 0)
                    {
                        htmlBody += @"
                            <h3 style='color: #E74C3C;'>Bare Wire Fault Spools</h3>
                            <table style='border-collapse: collapse; width: 100%; max-width: 600px; margin-top: 10px;'>
                                <tr style='background-color: #F8D7DA; color: #721C24;'>
                                    <th style='padding: 8px; border: 1px solid #F5C6CB; text-align: left;'>Time</th>
                                    <th style='padding: 8px; border: 1px solid #F5C6CB; text-align: left;'>Spool ID</th>
                                </tr>";
                        foreach (var s in barewires)
                        {
                            htmlBody += $@"
                                <tr>
                                    <td style='padding: 8px; border: 1px solid #ddd; color: #C0392B;'>{s.Timestamp:dd MMM HH:mm}</td>
                                    <td style='padding: 8px; border: 1px solid #ddd; color: #C0392B; font-weight: bold;'>{s.SpoolId}</td>
                                </tr>";
                        }
                        htmlBody += "</table>";
                    }

                    // This closes the outer div opened at the start of htmlBody, so every section
                    // appended above sits inside it.
                    htmlBody += @"
                            <br/>
                            <p style='color: #7F8C8D; font-size: 12px;'>Generated automatically by ELVAZO-Print Station.</p>
                        </div>";

                    using (MailMessage message = new MailMessage())
                    {
                        // from is used as it stands, so an empty SmtpFromEmail reaches the
                        // MailAddress constructor. That constructor throws, and the catch below
                        // logs the exception and rethrows it.
                        message.From = new MailAddress(from, fromName);
                        // The subject date is the send time, not the report period, so a night
                        // report sent at 08:00 carries the day the shift ended.
                        message.Subject = $"Production Report - {DateTime.Now:dd MMM yyyy} - {title}";
                        message.Body = htmlBody;
                        message.IsBodyHtml = true;
                        
                        // Add recipients without display names to prevent Office 365 Spoofing Rejection
                        foreach (string emailRecipient in to.Split(new char[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
                        {
                            // RemoveEmptyEntries means a trailing separator or ";;" adds no empty
                            // recipient, and Trim removes the spaces left after each separator.
                            message.To.Add(emailRecipient.Trim());
                        }
                        
                        // Add PDF Attachment
                        message.Attachments.Add(new Attachment(tempPath));

                        // The attachment keeps the temp file open until the message is disposed at
                        // the end of this using block, which happens before the finally block
                        // tries to delete the file.
                        smtp.Send(message);
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error sending report: " + ex.Message);
                // throw; keeps the original stack trace and makes CheckSchedule skip its marker
                // update; the finally block here still runs first.
                throw;
            }
            finally
            {
                // Cleanup is best effort, on every path once the file has a name.
                if (tempPath != null) try { File.Delete(tempPath); } catch { }
            }
        }
    }

    /// <summary>
    /// Mirrors line status from the Elvalor database into the SmartKattStatus database using stored
    /// procedures that this class creates itself.
    /// </summary>
    public class SmartKattSyncManager
    {
        private DatabaseManager _dbManager;
        /// <summary>
        /// DispatcherTimer raises Tick on the dispatcher thread that created it. The tick handler
        /// therefore reads config on that thread and moves the SQL work to Task.Run.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer _syncTimer;
        /// <summary>
        /// Starting at MinValue makes the first enabled tick sync at once. After that, this value
        /// throttles the 30-second ticks down to the configured interval.
        /// </summary>
        private DateTime _lastSyncTime = DateTime.MinValue;

        public SmartKattSyncManager(DatabaseManager dbManager)
        {
            _dbManager = dbManager;
            _syncTimer = new System.Windows.Threading.DispatcherTimer();
            // Checks happen only on these ticks, so with a 1-minute interval a sync runs roughly
            // every 60 to 90 seconds.
            _syncTimer.Interval = TimeSpan.FromSeconds(30);
            _syncTimer.Tick += SyncTimer_Tick;
        }

        public void Start()
        {
            _syncTimer.Start();
            // Setup is started without waiting for it. Ticks that run before the procedures exist
            // fail and log, and they are tried again once the interval allows.
            EnsureSmartKattDbSetupAsync();
        }

        public void Stop()
        {
            _syncTimer.Stop();
        }

        private async void EnsureSmartKattDbSetupAsync()
        {
            await Task.Run(() =>
            {
                try
                {
                    var config = _dbManager.GetGlobalConfig();
                    // Accepts "1" or "true" in any casing.
                    bool enabled = config.ContainsKey("SmartKattSyncEnabled") && (config["SmartKattSyncEnabled"] == "True" || config["SmartKattSyncEnabled"] == "1" || config["SmartKattSyncEnabled"].ToLower() == "true");
                    if (!enabled) return;

                    // A missing or blank ElvalorDbName falls back to "elvalor" here, whereas
                    // ReportScheduler passes an empty name on.
                    string elvalorDb = config.ContainsKey("ElvalorDbName") && !string.IsNullOrWhiteSpace(config["ElvalorDbName"]) ? config["ElvalorDbName"] : "elvalor";
                    string elvalorUser = config.ContainsKey("ElvalorDbUser") ? config["ElvalorDbUser"] : "";
                    string elvalorPass = config.ContainsKey("ElvalorDbPass") ? config["ElvalorDbPass"] : "";
                    // Bracket quoting with a doubled ']' lets the name sit inside the procedure's
                    // FROM clause, so a]b becomes [a]]b].
                    string quotedElvalorDb = "[" + elvalorDb.Replace("]", "]]") + "]";

                    // 1. Create SmartKattStatus if not exists
                    string masterConnStr = string.IsNullOrWhiteSpace(elvalorUser)
                        ? "Server=localhost;Database=master;Trusted_Connection=True;TrustServerCertificate=True;"
                        : $"Server=localhost;Database=master;User Id={elvalorUser};Password={elvalorPass};TrustServerCertificate=True;";
                    // Connects to master on localhost, not to ElvalorDbServer. With no user name
                    // it uses Windows authentication; otherwise it uses an SQL login with the
                    // Elvalor credentials.
                    using (var conn = new SqlConnection(masterConnStr))
                    {
                        conn.Open();
                        // The DB_ID guard makes repeat runs do nothing, and the database must
                        // exist before step 2 opens a connection to it.
                        using (var cmd = new SqlCommand("IF DB_ID(N'SmartKattStatus') IS NULL CREATE DATABASE SmartKattStatus;", conn))
                        {
                            cmd.ExecuteNonQuery();
                        }
                    }

                    // 2. Create Schema and Procedures in SmartKattStatus
                    string smartKattConnStr = string.IsNullOrWhiteSpace(elvalorUser)
                        ? "Server=localhost;Database=SmartKattStatus;Trusted_Connection=True;TrustServerCertificate=True;"
                        : $"Server=localhost;Database=SmartKattStatus;User Id={elvalorUser};Password={elvalorPass};TrustServerCertificate=True;";
                    using (var conn = new SqlConnection(smartKattConnStr))
                    {
                        conn.Open();
                        // The table and its TimeStamp index are created together, and only when
                        // the table is absent. An existing table is left unchanged even if its
                        // columns differ.
                        string schemaSql = @"
                        IF OBJECT_ID(N'dbo.LineStatus', N'U') IS NULL
                        BEGIN
                            CREATE TABLE dbo.LineStatus
                            (
                                ID              BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
                                LineName        NVARCHAR(100) NOT NULL,
                                StartOrStop     INT           NOT NULL,
                                LengthPerMinute DECIMAL(18,3) NOT NULL,
                                [TimeStamp]     DATETIME2(3)  NOT NULL DEFAULT SYSDATETIME()
                            );
                            CREATE INDEX IX_LineStatus_TimeStamp ON dbo.LineStatus ([TimeStamp]);
                        END";
                        using (var cmd = new SqlCommand(schemaSql, conn))
                        {
                            cmd.ExecuteNonQuery();
                        }

                        // The procedure is replaced on every setup run, so a changed ElvalorDbName
                        // is picked up. It copies each status row whose Status converts to 0 or 1
                        // and records a stopped line (0) with speed 0. Status '1' with Speed
                        // '12.5' gives StartOrStop 1 and LengthPerMinute 12.500.
                        string syncProcSql = $@"
                        CREATE OR ALTER PROCEDURE dbo.SyncLineStatus
                        AS
                        BEGIN
                            SET NOCOUNT ON;
                            INSERT INTO SmartKattStatus.dbo.LineStatus (LineName, StartOrStop, LengthPerMinute, [TimeStamp])
                            SELECT Line, TRY_CONVERT(int, Status), 
                                   CASE WHEN TRY_CONVERT(int, Status) = 1 THEN ISNULL(TRY_CONVERT(decimal(18,3), Speed), 0) ELSE 0 END,
                                   SYSDATETIME()
                            FROM {quotedElvalorDb}.dbo.status
                            WHERE TRY_CONVERT(int, Status) IN (0, 1);
                        END";
                        // Each procedure gets its own command because CREATE OR ALTER PROCEDURE
                        // must be the first statement in its batch.
                        using (var cmd = new SqlCommand(syncProcSql, conn))
                        {
                            cmd.ExecuteNonQuery();
                        }

                        // Deletes rows older than three months, measured from the server's current
                        // time.
                        string cleanupProcSql = @"
                        CREATE OR ALTER PROCEDURE dbo.DeleteOldLineStatus
                        AS
                        BEGIN
                            SET NOCOUNT ON;
                            DELETE FROM dbo.LineStatus WHERE [TimeStamp] < DATEADD(MONTH, -3, SYSDATETIME());
                        END";
                        using (var cmd = new SqlCommand(cleanupProcSql, conn))
                        {
                            cmd.ExecuteNonQuery();
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Setup failures are only logged. The timer was already started and keeps
                    // ticking.
                    Console.WriteLine("SmartKatt Setup Error: " + ex.Message);
                }
            });
        }

        private async void SyncTimer_Tick(object sender, EventArgs e)
        {
            // This handler runs on the dispatcher thread, so the config read blocks that thread
            // until it returns.
            var config = _dbManager.GetGlobalConfig();
            bool enabled = config.ContainsKey("SmartKattSyncEnabled") && (config["SmartKattSyncEnabled"] == "True" || config["SmartKattSyncEnabled"] == "1" || config["SmartKattSyncEnabled"].ToLower() == "true");
            if (!enabled) return;

            int intervalMin = 1;
            if (config.ContainsKey("SmartKattSyncInterval") && int.TryParse(config["SmartKattSyncInterval"], out int val))
            {
                intervalMin = val;
            }

            // A missing, non-numeric, zero or negative interval becomes 1 minute. "5" syncs at
            // most every five minutes, and "0" every minute.
            if (intervalMin < 1) intervalMin = 1;

            if ((DateTime.Now - _lastSyncTime).TotalMinutes >= intervalMin)
            {
                // The time is stamped before the work starts, so even a failing sync waits a full
                // interval before the next attempt.
                _lastSyncTime = DateTime.Now;

                // The lambda uses the config snapshot read on this tick.
                await Task.Run(() =>
                {
                    try
                    {
                        string elvalorUser = config.ContainsKey("ElvalorDbUser") ? config["ElvalorDbUser"] : "";
                        string elvalorPass = config.ContainsKey("ElvalorDbPass") ? config["ElvalorDbPass"] : "";
                        string cs = string.IsNullOrWhiteSpace(elvalorUser)
                            ? "Server=localhost;Database=SmartKattStatus;Trusted_Connection=True;TrustServerCertificate=True;"
                            : $"Server=localhost;Database=SmartKattStatus;User Id={elvalorUser};Password={elvalorPass};TrustServerCertificate=True;";

                        using (var conn = new SqlConnection(cs))
                        {
                            conn.Open();
                            using (var cmd = new SqlCommand("EXEC dbo.SyncLineStatus", conn))
                            {
                                cmd.ExecuteNonQuery();
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("SmartKatt Sync Error: " + ex.Message);
                    }
                });
            }
        }

        /// <summary>
        /// Runs synchronously on the caller's thread and allows the delete 300 seconds, against the
        /// SqlCommand default of 30. Failures are only logged.
        /// </summary>
        public void RunNightlyCleanup()
        {
            var config = _dbManager.GetGlobalConfig();
            bool enabled = config.ContainsKey("SmartKattSyncEnabled") && (config["SmartKattSyncEnabled"] == "True" || config["SmartKattSyncEnabled"] == "1" || config["SmartKattSyncEnabled"].ToLower() == "true");
            // Does nothing while sync is disabled, even if old rows remain.
            if (!enabled) return;

            try
            {
                string elvalorUser = config.ContainsKey("ElvalorDbUser") ? config["ElvalorDbUser"] : "";
                string elvalorPass = config.ContainsKey("ElvalorDbPass") ? config["ElvalorDbPass"] : "";
                string cs = string.IsNullOrWhiteSpace(elvalorUser)
                    ? "Server=localhost;Database=SmartKattStatus;Trusted_Connection=True;TrustServerCertificate=True;"
                    : $"Server=localhost;Database=SmartKattStatus;User Id={elvalorUser};Password={elvalorPass};TrustServerCertificate=True;";

                using (var conn = new SqlConnection(cs))
                {
                    conn.Open();
                    using (var cmd = new SqlCommand("EXEC dbo.DeleteOldLineStatus", conn))
                    {
                        cmd.CommandTimeout = 300;
                        cmd.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("SmartKatt Cleanup Error: " + ex.Message);
            }
        }
    }
}
