/*
 * Keeps the station's settings, lists and logs in a local SQL Server database, and reads
 * production rows from a second database whose server, name and login come from those settings.
 * InitializeDatabaseSchema must run first on a new server, because it creates the database from
 * master and then the tables that every later query assumes. Settings travel as string pairs: most
 * Update* methods turn typed values into text with Flag and Number, then hand one dictionary to
 * SaveConfigValues, and GetGlobalConfig reads them all back. List tables are replaced or upserted
 * inside a transaction, while history and log tables only grow until ExecuteDetailedCleanup
 * deletes aged rows. Database names that end up inside SQL text are checked against one pattern
 * first, and values go in as typed parameters built by the Text and Time helpers.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Data.SqlClient;

namespace EltaTo
{
    /// <summary>
    /// SQL Server access of the station: the local ELVAZO-Print database (GlobalConfig settings,
    /// lists, print history, bare-wire and energy logs) and the reads and cleanup on the Elvalor
    /// production database. Every call opens its own connection, so one instance can be shared by
    /// the UI thread, timers and worker threads.
    /// </summary>
    public class DatabaseManager
    {
        /// <summary>
        /// Used when the constructor gets no argument: Windows login to the default instance on
        /// this machine. The catalog named here is the one InitializeDatabaseSchema creates and
        /// GetElvazoStorageInfo measures, so changing it moves every method to another database.
        /// </summary>
        public const string DefaultConnectionString = "Server=localhost;Database=ELVAZO_Print;Trusted_Connection=True;TrustServerCertificate=True;";
        /// <summary>GlobalConfig key written by UpdateEngineStatus and read back at start-up ("True"/"False").</summary>
        public const string EngineStatusKey = "PrintEngineEnabled";

        // Database names go into SQL as identifiers, so they must pass the same check as in
        // MqttBroadcastManager before they are bracketed.
        private static readonly Regex SafeSqlIdent = new Regex(@"^[A-Za-z0-9_]+$");

        // Status given to rows that ScanAndInsertMissingRecords imports from the watch CSV; they
        // were not printed by this station, so they do not count as printed labels.
        private const string ImportedStatus = "Imported";
        /// <summary>The print engine's status for a label that reached the printer.</summary>
        private const string PrintedStatus = "Printed";
        /// <summary>
        /// GetElvalorProductionStats lists only PrintHistory rows whose Status equals this text as
        /// printer errors.
        /// </summary>
        private const string FailedStatus = "Failed";

        // Cleanup deletes and shrinks can run for minutes on a large database.
        private const int MaintenanceTimeoutSeconds = 600;

        // The CSV converter writes dates as dd/MM/yyyy, so that form is tried before any culture.
        private static readonly string[] CsvDateFormats = { "d/M/yyyy", "d/M/yyyy H:mm", "d/M/yyyy H:mm:ss" };

        /// <summary>
        /// Each table is guarded by OBJECT_ID, so the script can run at every start-up without
        /// error; it only creates, so a column added here reaches only databases whose table does
        /// not exist yet. Each CREATE INDEX sits in the same BEGIN/END as its table and runs once
        /// with it. PrintMaster.LineName is UNIQUE, so a duplicate line name makes the insert or
        /// update in SaveLineMappings fail.
        /// </summary>
        private const string SchemaSql = @"
IF OBJECT_ID(N'dbo.GlobalConfig', N'U') IS NULL
    CREATE TABLE dbo.GlobalConfig
    (
        ConfigKey   NVARCHAR(100) NOT NULL PRIMARY KEY,
        ConfigValue NVARCHAR(MAX) NULL
    );

IF OBJECT_ID(N'dbo.CsvMappings', N'U') IS NULL
    CREATE TABLE dbo.CsvMappings
    (
        Id                INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
        ColumnIndex       INT           NOT NULL,
        ColumnName        NVARCHAR(200) NULL,
        IsLineIdentifier  BIT           NOT NULL,
        IsSpoolIdentifier BIT           NOT NULL
    );

IF OBJECT_ID(N'dbo.PrintingRules', N'U') IS NULL
    CREATE TABLE dbo.PrintingRules
    (
        Id               INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
        SortOrder        INT           NOT NULL,
        RuleName         NVARCHAR(200) NULL,
        ColumnIdentifier NVARCHAR(100) NULL,
        Operator         NVARCHAR(10)  NULL,
        ThresholdValue   NVARCHAR(100) NULL,
        OutputValue      NVARCHAR(MAX) NULL,
        IsEnabled        BIT           NOT NULL
    );

IF OBJECT_ID(N'dbo.QualityAlertRules', N'U') IS NULL
    CREATE TABLE dbo.QualityAlertRules
    (
        Id         INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
        ColumnName NVARCHAR(200) NULL,
        Threshold  REAL          NOT NULL,
        Operator   NVARCHAR(2)   NULL,
        IsEnabled  BIT           NOT NULL
    );

IF OBJECT_ID(N'dbo.PrintMaster', N'U') IS NULL
    CREATE TABLE dbo.PrintMaster
    (
        Id       INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
        LineName NVARCHAR(100) NOT NULL UNIQUE,
        Coil     NVARCHAR(100) NULL,
        Pid      NVARCHAR(100) NULL,
        Batch    NVARCHAR(100) NULL
    );

IF OBJECT_ID(N'dbo.PrintHistory', N'U') IS NULL
BEGIN
    CREATE TABLE dbo.PrintHistory
    (
        Id          BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
        [Timestamp] DATETIME2     NOT NULL,
        LineName    NVARCHAR(100) NULL,
        SpoolId     NVARCHAR(100) NULL,
        CoilNo      NVARCHAR(100) NULL,
        FileName    NVARCHAR(260) NULL,
        Status      NVARCHAR(50)  NULL,
        PrnContent  NVARCHAR(MAX) NULL
    );
    CREATE INDEX IX_PrintHistory_Timestamp ON dbo.PrintHistory ([Timestamp]);
    CREATE INDEX IX_PrintHistory_SpoolId ON dbo.PrintHistory (SpoolId);
END

IF OBJECT_ID(N'dbo.BareWireLog', N'U') IS NULL
BEGIN
    CREATE TABLE dbo.BareWireLog
    (
        Id          BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
        [Timestamp] DATETIME2     NOT NULL,
        [Date]      NVARCHAR(50)  NULL,
        [Time]      NVARCHAR(50)  NULL,
        SpoolId     NVARCHAR(100) NULL
    );
    CREATE INDEX IX_BareWireLog_Timestamp ON dbo.BareWireLog ([Timestamp]);
END

IF OBJECT_ID(N'dbo.EnergyLog', N'U') IS NULL
BEGIN
    CREATE TABLE dbo.EnergyLog
    (
        Id             BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
        [Timestamp]    DATETIME2 NOT NULL,
        Voltage_Avg_LN FLOAT     NOT NULL,
        Voltage_Avg_LL FLOAT     NOT NULL,
        Current_Avg    FLOAT     NOT NULL,
        Total_KW       FLOAT     NOT NULL,
        Total_KVA      FLOAT     NOT NULL,
        Total_KWH      FLOAT     NOT NULL,
        Total_KVAH     FLOAT     NOT NULL
    );
    CREATE INDEX IX_EnergyLog_Timestamp ON dbo.EnergyLog ([Timestamp]);
END";

        /// <summary>
        /// Set once in the constructor and only read afterwards; InitializeDatabaseSchema, the
        /// storage methods and the cleanup parse it to get the catalog name.
        /// </summary>
        private readonly string _connectionString;

        /// <summary>
        /// No connection is opened here, so a bad connection string only shows when a method first
        /// uses it.
        /// </summary>
        public DatabaseManager(string connectionString = DefaultConnectionString)
        {
            _connectionString = connectionString;
        }

        /// <summary>A new, closed connection to the local database; the caller opens and disposes it.</summary>
        public SqlConnection GetConnection() => new SqlConnection(_connectionString);

        /// <summary>
        /// Creates the local database (from master) when it is missing, then every table that is
        /// missing. Existing tables are left as they are. Throws on failure.
        /// </summary>
        public void InitializeDatabaseSchema()
        {
            // The catalog comes from the connection string because CREATE DATABASE cannot take it
            // as a parameter; for example, ELVAZO_Print passes the pattern, while a name with a
            // space or hyphen is refused before any connection is made.
            var builder = new SqlConnectionStringBuilder(_connectionString);
            string dbName = builder.InitialCatalog;
            if (!SafeSqlIdent.IsMatch(dbName))
                throw new InvalidOperationException("Invalid local database name: " + dbName);

            // The target database may not exist yet, so the first connection goes to master with
            // the same server and credentials; opening the missing catalog directly would fail.
            builder.InitialCatalog = "master";
            using (var conn = new SqlConnection(builder.ConnectionString))
            {
                conn.Open();
                // DB_ID accepts the name as a parameter, but CREATE DATABASE needs it in the text,
                // which is why it was checked above and is bracketed here.
                using (var cmd = new SqlCommand($"IF DB_ID(@DbName) IS NULL CREATE DATABASE [{dbName}];", conn))
                {
                    // 128 is the length of a SQL Server identifier (sysname).
                    cmd.Parameters.Add(Text("@DbName", dbName, 128));
                    cmd.ExecuteNonQuery();
                }
            }

            // The second connection uses the full connection string, so the tables land in the new
            // database rather than in master; the database must exist before this Open can
            // succeed.
            using (var conn = GetConnection())
            {
                conn.Open();
                using (var cmd = new SqlCommand(SchemaSql, conn))
                {
                    // All the IF ... CREATE steps run as one batch without a transaction; if one
                    // fails, the tables created before it remain and the exception reaches the
                    // caller.
                    cmd.ExecuteNonQuery();
                }
            }
        }

        // =====================================================================
        // GlobalConfig
        // =====================================================================

        /// <summary>Every GlobalConfig row as a new dictionary; a NULL value comes back as "".</summary>
        public Dictionary<string, string> GetGlobalConfig()
        {
            // The default comparer is case-sensitive, so a lookup must use the exact key text that
            // was saved.
            var config = new Dictionary<string, string>();
            using (var conn = GetConnection())
            {
                conn.Open();
                using (var cmd = new SqlCommand("SELECT ConfigKey, ConfigValue FROM dbo.GlobalConfig", conn))
                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // The indexer is used instead of Add, so a repeated key could not throw;
                        // ConfigKey is the primary key anyway. Returning "" for NULL lets
                        // ReadSetting treat a NULL value and a blank one the same.
                        config[reader.GetString(0)] = reader.IsDBNull(1) ? "" : reader.GetString(1);
                    }
                }
            }
            return config;
        }

        /// <summary>Upserts each key (the typed config's SaveConfig and every Update* write through it).</summary>
        public void SaveConfigValues(IDictionary<string, string> values)
        {
            // values must not be null; an empty dictionary opens a connection and commits an empty
            // transaction.
            using (var conn = GetConnection())
            {
                conn.Open();
                // One transaction, so a reader never sees half of a settings group.
                using (var tx = conn.BeginTransaction())
                {
                    // Every key runs its own command inside the same transaction; if any key
                    // fails, Commit is never reached and disposing the transaction rolls back the
                    // whole group.
                    foreach (var kv in values)
                    {
                        // The range lock keeps two writers of a new key from both inserting it.
                        using (var cmd = new SqlCommand(@"
                            UPDATE dbo.GlobalConfig WITH (UPDLOCK, SERIALIZABLE) SET ConfigValue = @Value WHERE ConfigKey = @Key;
                            IF @@ROWCOUNT = 0 INSERT INTO dbo.GlobalConfig (ConfigKey, ConfigValue) VALUES (@Key, @Value);", conn, tx))
                        {
                            cmd.Parameters.Add(Text("@Key", kv.Key, 100));
                            // A null value is stored as "" rather than NULL, which matches how
                            // GetGlobalConfig returns NULL; size -1 sends it as NVARCHAR(MAX) like
                            // the ConfigValue column.
                            cmd.Parameters.Add(Text("@Value", kv.Value ?? "", -1));
                            cmd.ExecuteNonQuery();
                        }
                    }
                    tx.Commit();
                }
            }
        }

        /// <summary>
        /// Each call rewrites all eight keys, so a settings page must pass its current values for
        /// fields it leaves unchanged. Integers are stored as invariant text, for example
        /// retentionDays 30 as "30", and booleans as "True" or "False".
        /// </summary>
        public void UpdateGlobalConfig(string watchFilePath, string printerName, int retentionDays, bool autoStart, string energyPort, int energySlaveId, int energyInterval, bool energyAutoStart)
        {
            SaveConfigValues(new Dictionary<string, string>
            {
                ["WatchFilePath"] = watchFilePath,
                ["TargetPrinterName"] = printerName,
                ["RetentionDays"] = Number(retentionDays),
                ["AutoStart"] = Flag(autoStart),
                ["EnergyPort"] = energyPort,
                ["EnergySlaveId"] = Number(energySlaveId),
                ["EnergyInterval"] = Number(energyInterval),
                ["EnergyAutoStart"] = Flag(energyAutoStart)
            });
        }

        /// <summary>
        /// The port arrives as text and is stored unchanged, unlike the integer settings that go
        /// through Number.
        /// </summary>
        public void UpdateAlertConfig(string smtpHost, string smtpPort, string smtpUser, string smtpPass, string smtpTo, bool smtpEnabled, bool screenAlertsEnabled, bool smtpUseTls, string smtpFromEmail, string smtpFromName, string smtpCompanyName)
        {
            SaveConfigValues(new Dictionary<string, string>
            {
                ["SmtpHost"] = smtpHost,
                ["SmtpPort"] = smtpPort,
                ["SmtpUser"] = smtpUser,
                ["SmtpPass"] = smtpPass,
                ["SmtpTo"] = smtpTo,
                ["SmtpEnabled"] = Flag(smtpEnabled),
                ["ScreenAlertsEnabled"] = Flag(screenAlertsEnabled),
                ["SmtpUseTls"] = Flag(smtpUseTls),
                ["SmtpFromEmail"] = smtpFromEmail,
                ["SmtpFromName"] = smtpFromName,
                ["SmtpCompanyName"] = smtpCompanyName
            });
        }

        /// <summary>
        /// The ElvalorDbName, ElvalorDbUser and ElvalorDbPass written here are read back by
        /// SyncPrintMasterWithElvalorStatus. ElvalorDbServer is not among these keys, so the server
        /// keeps its stored value, or "localhost" when it is absent.
        /// </summary>
        public void UpdateReportSettings(bool autoReportEnabled, string reportSchedule, string reportEmails, string elvalorDbName, string elvalorDbUser, string elvalorDbPass, bool elvalorAutoCleanupEnabled, int elvalorRetentionDays, bool smartKattSyncEnabled, int smartKattSyncInterval)
        {
            SaveConfigValues(new Dictionary<string, string>
            {
                ["AutoReportEnabled"] = Flag(autoReportEnabled),
                ["ReportSchedule"] = reportSchedule,
                ["ReportEmails"] = reportEmails,
                ["ElvalorDbName"] = elvalorDbName,
                ["ElvalorDbUser"] = elvalorDbUser,
                ["ElvalorDbPass"] = elvalorDbPass,
                ["ElvalorAutoCleanupEnabled"] = Flag(elvalorAutoCleanupEnabled),
                ["ElvalorRetentionDays"] = Number(elvalorRetentionDays),
                ["SmartKattSyncEnabled"] = Flag(smartKattSyncEnabled),
                ["SmartKattSyncInterval"] = Number(smartKattSyncInterval)
            });
        }

        /// <summary>
        /// WatchFilePath, the file that ScanAndInsertMissingRecords reads, is a separate key
        /// written by UpdateGlobalConfig, not by this method.
        /// </summary>
        public void UpdateCsvWatchConfig(string csvWatchPath, bool csvWatchEnabled)
        {
            SaveConfigValues(new Dictionary<string, string>
            {
                ["CsvWatchPath"] = csvWatchPath,
                ["CsvWatchEnabled"] = Flag(csvWatchEnabled)
            });
        }

        public void UpdateRuleDefaultOutput(string ruleDefaultOutput)
        {
            SaveConfigValues(new Dictionary<string, string> { ["RuleDefaultOutput"] = ruleDefaultOutput });
        }

        /// <summary>
        /// The whole label template is one NVARCHAR(MAX) value; a null template is stored as "" by
        /// SaveConfigValues.
        /// </summary>
        public void UpdatePrnTemplate(string labelTemplateContent)
        {
            SaveConfigValues(new Dictionary<string, string> { ["LabelTemplateContent"] = labelTemplateContent });
        }

        /// <summary>Stored as plain text, because the unlock dialog compares the typed text with it.</summary>
        public void UpdateAdminPassword(string adminPassword)
        {
            SaveConfigValues(new Dictionary<string, string> { ["AdminPassword"] = adminPassword });
        }

        /// <summary>
        /// Both keys share one transaction, so the password and the alert flag change together or
        /// not at all.
        /// </summary>
        public void UpdateStopSettings(string stopPassword, bool stopAlertEnabled)
        {
            SaveConfigValues(new Dictionary<string, string>
            {
                ["StopPassword"] = stopPassword,
                ["StopAlertEnabled"] = Flag(stopAlertEnabled)
            });
        }

        /// <summary>
        /// Records whether printing is on, for start-up to restore. Its callers have no try (one
        /// runs on the printer-error path), so a failure is only written to the console.
        /// </summary>
        public void UpdateEngineStatus(bool enabled)
        {
            // Goes through SaveConfigValues like the other writers, but any exception, including a
            // connection failure, stops here; the stored flag then keeps its previous value.
            try
            {
                SaveConfigValues(new Dictionary<string, string> { [EngineStatusKey] = Flag(enabled) });
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error saving engine status: " + ex.Message);
            }
        }

        /// <summary>
        /// Writes the same two keys as UpdateReportSettings; whichever of the two methods runs last
        /// decides the stored values.
        /// </summary>
        public void UpdateCleanupSettings(bool enabled, int retentionDays)
        {
            SaveConfigValues(new Dictionary<string, string>
            {
                ["ElvalorAutoCleanupEnabled"] = Flag(enabled),
                ["ElvalorRetentionDays"] = Number(retentionDays)
            });
        }

        /// <summary>
        /// Register addresses are stored as invariant decimal text; the model and EndianFormat are
        /// stored as given, without checks.
        /// </summary>
        public void UpdateEnergyMeterConfig(string model, int regVln, int regVll, int regIavg, int regKw, int regKva, int regKwh, int regKvah, string endianFormat)
        {
            SaveConfigValues(new Dictionary<string, string>
            {
                ["MeterModel"] = model,
                ["Reg_V_LN"] = Number(regVln),
                ["Reg_V_LL"] = Number(regVll),
                ["Reg_I_Avg"] = Number(regIavg),
                ["Reg_KW"] = Number(regKw),
                ["Reg_KVA"] = Number(regKva),
                ["Reg_KWH"] = Number(regKwh),
                ["Reg_KVAH"] = Number(regKvah),
                ["EndianFormat"] = endianFormat
            });
        }

        /// <summary>
        /// Shift times are stored as the text given, with no parsing or validation here.
        /// </summary>
        public void UpdateTelegramSettings(string botToken, string machineName, string dayChatId, string nightChatId, string dayStart, string dayEnd, string nightStart, string nightEnd, bool alertEnabled, bool emailAlertEnabled)
        {
            SaveConfigValues(new Dictionary<string, string>
            {
                ["TelegramBotToken"] = botToken,
                ["TelegramMachineName"] = machineName,
                ["TelegramDayChatId"] = dayChatId,
                ["TelegramNightChatId"] = nightChatId,
                ["TelegramDayStart"] = dayStart,
                ["TelegramDayEnd"] = dayEnd,
                ["TelegramNightStart"] = nightStart,
                ["TelegramNightEnd"] = nightEnd,
                ["TelegramAlertEnabled"] = Flag(alertEnabled),
                ["TelegramEmailAlertEnabled"] = Flag(emailAlertEnabled)
            });
        }

        /// <summary>After a supergroup migration: the day and night chat keys that hold the old id get the new one.</summary>
        public void UpdateTelegramChatId(string oldChatId, string newChatId)
        {
            // All settings are read to compare the current values; the match is exact and
            // case-sensitive, so an id stored with surrounding spaces is not replaced.
            var config = GetGlobalConfig();
            var changed = new Dictionary<string, string>();
            // Both keys are checked, so a chat used for both day and night shifts is moved in both
            // places, while a key holding another id is left alone.
            foreach (string key in new[] { "TelegramDayChatId", "TelegramNightChatId" })
            {
                if (config.TryGetValue(key, out string current) && current == oldChatId)
                    changed[key] = newChatId;
            }
            // Nothing is written when neither key held the old id, so repeating the call after a
            // migration changes nothing.
            if (changed.Count > 0) SaveConfigValues(changed);
        }

        public void UpdateLastReportSent(string marker)
        {
            SaveConfigValues(new Dictionary<string, string> { ["LastReportSent"] = marker });
        }

        /// <summary>
        /// All fourteen keys go in one transaction; the port, web port and interval become
        /// invariant integers, for example intervalMs 1000 becomes "1000".
        /// </summary>
        public void UpdateMqttConfig(bool enabled, string dataSource, string mode, string brokerHost, int brokerPort, string username, string password, string ns, string controllerId, string controllerType, int intervalMs, bool retain, bool webEnabled, int webPort)
        {
            SaveConfigValues(new Dictionary<string, string>
            {
                ["MqttEnabled"] = Flag(enabled),
                ["MqttDataSource"] = dataSource,
                ["MqttMode"] = mode,
                ["MqttBrokerHost"] = brokerHost,
                ["MqttBrokerPort"] = Number(brokerPort),
                ["MqttUsername"] = username,
                ["MqttPassword"] = password,
                ["MqttNamespace"] = ns,
                ["MqttControllerId"] = controllerId,
                ["MqttControllerType"] = controllerType,
                ["MqttIntervalMs"] = Number(intervalMs),
                ["MqttRetain"] = Flag(retain),
                ["MqttWebEnabled"] = Flag(webEnabled),
                ["MqttWebPort"] = Number(webPort)
            });
        }

        // =====================================================================
        // Lists and rules
        // =====================================================================

        public List<QualityAlertRule> GetQualityAlertRules()
        {
            // Id order matches the order in which SaveQualityAlertRules inserted the rules,
            // because it inserts them one by one into an emptied table with an identity key.
            var rules = new List<QualityAlertRule>();
            using (var conn = GetConnection())
            {
                conn.Open();
                using (var cmd = new SqlCommand("SELECT ColumnName, Threshold, Operator, IsEnabled FROM dbo.QualityAlertRules ORDER BY Id", conn))
                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // A NULL operator reads back as ">=", the same default that
                        // GetPrintingRules uses; Threshold is REAL, which GetFloat reads as a
                        // 32-bit float.
                        rules.Add(new QualityAlertRule
                        {
                            ColumnName = reader.IsDBNull(0) ? null : reader.GetString(0),
                            Threshold = reader.GetFloat(1),
                            Operator = reader.IsDBNull(2) ? ">=" : reader.GetString(2),
                            IsEnabled = reader.GetBoolean(3)
                        });
                    }
                }
            }
            return rules;
        }

        /// <summary>Replaces the whole set (the rules have no id).</summary>
        public void SaveQualityAlertRules(IEnumerable<QualityAlertRule> rules)
        {
            // The delete and all inserts share one transaction, so an exception on any rule rolls
            // back the delete and the old set stays; an empty sequence leaves the table empty.
            using (var conn = GetConnection())
            {
                conn.Open();
                using (var tx = conn.BeginTransaction())
                {
                    using (var cmd = new SqlCommand("DELETE FROM dbo.QualityAlertRules", conn, tx))
                    {
                        cmd.ExecuteNonQuery();
                    }
                    // The sequence is enumerated once, inside the open transaction, so a lazy
                    // sequence is evaluated while the table is already emptied but not yet
                    // committed.
                    foreach (var rule in rules)
                    {
                        using (var cmd = new SqlCommand("INSERT INTO dbo.QualityAlertRules (ColumnName, Threshold, Operator, IsEnabled) VALUES (@ColumnName, @Threshold, @Operator, @IsEnabled)", conn, tx))
                        {
                            cmd.Parameters.Add(Text("@ColumnName", rule.ColumnName, 200));
                            cmd.Parameters.Add(new SqlParameter("@Threshold", SqlDbType.Real) { Value = rule.Threshold });
                            // The Operator column is NVARCHAR(2), which fits two-character
                            // operators such as ">=" or "<="; a null operator is stored as NULL
                            // and reads back as ">=".
                            cmd.Parameters.Add(Text("@Operator", rule.Operator, 2));
                            cmd.Parameters.Add(new SqlParameter("@IsEnabled", SqlDbType.Bit) { Value = rule.IsEnabled });
                            cmd.ExecuteNonQuery();
                        }
                    }
                    tx.Commit();
                }
            }
        }

        public List<CsvMapping> GetCsvMappings()
        {
            var mappings = new List<CsvMapping>();
            using (var conn = GetConnection())
            {
                conn.Open();
                // The list is ordered by column index, with Id breaking ties, so FirstOrDefault in
                // ScanAndInsertMissingRecords picks the lowest-column spool, line or Date mapping.
                using (var cmd = new SqlCommand("SELECT ColumnIndex, ColumnName, IsLineIdentifier, IsSpoolIdentifier FROM dbo.CsvMappings ORDER BY ColumnIndex, Id", conn))
                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        mappings.Add(new CsvMapping
                        {
                            ColumnIndex = reader.GetInt32(0),
                            ColumnName = reader.IsDBNull(1) ? null : reader.GetString(1),
                            IsLineIdentifier = reader.GetBoolean(2),
                            IsSpoolIdentifier = reader.GetBoolean(3)
                        });
                    }
                }
            }
            return mappings;
        }

        /// <summary>Replaces the whole set.</summary>
        public void SaveCsvMappings(List<CsvMapping> mappings)
        {
            // This uses the same replace-all pattern as SaveQualityAlertRules, so the delete and
            // the inserts commit together or not at all; new ids are not written back to the
            // objects.
            using (var conn = GetConnection())
            {
                conn.Open();
                using (var tx = conn.BeginTransaction())
                {
                    using (var cmd = new SqlCommand("DELETE FROM dbo.CsvMappings", conn, tx))
                    {
                        cmd.ExecuteNonQuery();
                    }
                    foreach (var m in mappings)
                    {
                        using (var cmd = new SqlCommand("INSERT INTO dbo.CsvMappings (ColumnIndex, ColumnName, IsLineIdentifier, IsSpoolIdentifier) VALUES (@ColumnIndex, @ColumnName, @IsLineIdentifier, @IsSpoolIdentifier)", conn, tx))
                        {
                            cmd.Parameters.Add(new SqlParameter("@ColumnIndex", SqlDbType.Int) { Value = m.ColumnIndex });
                            cmd.Parameters.Add(Text("@ColumnName", m.ColumnName, 200));
                            cmd.Parameters.Add(new SqlParameter("@IsLineIdentifier", SqlDbType.Bit) { Value = m.IsLineIdentifier });
                            cmd.Parameters.Add(new SqlParameter("@IsSpoolIdentifier", SqlDbType.Bit) { Value = m.IsSpoolIdentifier });
                            cmd.ExecuteNonQuery();
                        }
                    }
                    tx.Commit();
                }
            }
        }

        public List<PrintingRule> GetPrintingRules()
        {
            var rules = new List<PrintingRule>();
            using (var conn = GetConnection())
            {
                conn.Open();
                // Rules with equal SortOrder keep their insert order through Id. NULL text columns
                // become "" and a NULL operator becomes ">=", so callers get no null strings from
                // here.
                using (var cmd = new SqlCommand("SELECT Id, SortOrder, RuleName, ColumnIdentifier, Operator, ThresholdValue, OutputValue, IsEnabled FROM dbo.PrintingRules ORDER BY SortOrder, Id", conn))
                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        rules.Add(new PrintingRule
                        {
                            Id = reader.GetInt32(0),
                            SortOrder = reader.GetInt32(1),
                            RuleName = reader.IsDBNull(2) ? "" : reader.GetString(2),
                            ColumnIdentifier = reader.IsDBNull(3) ? "" : reader.GetString(3),
                            Operator = reader.IsDBNull(4) ? ">=" : reader.GetString(4),
                            ThresholdValue = reader.IsDBNull(5) ? "" : reader.GetString(5),
                            OutputValue = reader.IsDBNull(6) ? "" : reader.GetString(6),
                            IsEnabled = reader.GetBoolean(7)
                        });
                    }
                }
            }
            return rules;
        }

        /// <summary>
        /// Replaces the whole set, so rules deleted in the UI are gone; each rule gets the id of its
        /// new row.
        /// </summary>
        public void SavePrintingRules(List<PrintingRule> rules)
        {
            // The table is emptied first, so the ids the rules carried before are not kept. For
            // example, three rules saved when rows 4 to 6 existed get new ids from 7 upward.
            using (var conn = GetConnection())
            {
                conn.Open();
                using (var tx = conn.BeginTransaction())
                {
                    using (var cmd = new SqlCommand("DELETE FROM dbo.PrintingRules", conn, tx))
                    {
                        cmd.ExecuteNonQuery();
                    }
                    foreach (var r in rules)
                    {
                        using (var cmd = new SqlCommand(@"
                            INSERT INTO dbo.PrintingRules (SortOrder, RuleName, ColumnIdentifier, Operator, ThresholdValue, OutputValue, IsEnabled)
                            OUTPUT INSERTED.Id
                            VALUES (@SortOrder, @RuleName, @ColumnIdentifier, @Operator, @ThresholdValue, @OutputValue, @IsEnabled)", conn, tx))
                        {
                            cmd.Parameters.Add(new SqlParameter("@SortOrder", SqlDbType.Int) { Value = r.SortOrder });
                            cmd.Parameters.Add(Text("@RuleName", r.RuleName, 200));
                            cmd.Parameters.Add(Text("@ColumnIdentifier", r.ColumnIdentifier, 100));
                            cmd.Parameters.Add(Text("@Operator", r.Operator, 10));
                            cmd.Parameters.Add(Text("@ThresholdValue", r.ThresholdValue, 100));
                            cmd.Parameters.Add(Text("@OutputValue", r.OutputValue, -1));
                            cmd.Parameters.Add(new SqlParameter("@IsEnabled", SqlDbType.Bit) { Value = r.IsEnabled });
                            // ExecuteScalar returns the OUTPUT INSERTED.Id value, and the cast to
                            // int matches the INT IDENTITY column.
                            r.Id = (int)cmd.ExecuteScalar();
                        }
                    }
                    tx.Commit();
                }
            }
        }

        public List<LineMapping> GetLineMappings()
        {
            var mappings = new List<LineMapping>();
            using (var conn = GetConnection())
            {
                conn.Open();
                // Sorted by LineName; column 1 is read without a NULL check because LineName is
                // NOT NULL.
                using (var cmd = new SqlCommand("SELECT Id, LineName, Coil, Pid, Batch FROM dbo.PrintMaster ORDER BY LineName", conn))
                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        mappings.Add(new LineMapping
                        {
                            Id = reader.GetInt32(0),
                            LineName = reader.GetString(1),
                            Coil = reader.IsDBNull(2) ? null : reader.GetString(2),
                            Pid = reader.IsDBNull(3) ? null : reader.GetString(3),
                            Batch = reader.IsDBNull(4) ? null : reader.GetString(4)
                        });
                    }
                }
            }
            return mappings;
        }

        /// <summary>Upsert by Id: rows without an id are inserted (and get one), the others updated.</summary>
        public void SaveLineMappings(List<LineMapping> mappings)
        {
            // Unlike the other list saves, this one deletes nothing, so lines removed from the
            // list stay in PrintMaster.
            using (var conn = GetConnection())
            {
                conn.Open();
                using (var tx = conn.BeginTransaction())
                {
                    foreach (var m in mappings)
                    {
                        // Id decides the statement: a row with an id is updated in place, while
                        // one without is inserted. An id that matches no row updates nothing and
                        // raises no error.
                        string sql = m.Id.HasValue
                            ? "UPDATE dbo.PrintMaster SET LineName = @LineName, Coil = @Coil, Pid = @Pid, Batch = @Batch WHERE Id = @Id"
                            : "INSERT INTO dbo.PrintMaster (LineName, Coil, Pid, Batch) OUTPUT INSERTED.Id VALUES (@LineName, @Coil, @Pid, @Batch)";
                        using (var cmd = new SqlCommand(sql, conn, tx))
                        {
                            cmd.Parameters.Add(Text("@LineName", m.LineName, 100));
                            cmd.Parameters.Add(Text("@Coil", m.Coil, 100));
                            cmd.Parameters.Add(Text("@Pid", m.Pid, 100));
                            cmd.Parameters.Add(Text("@Batch", m.Batch, 100));
                            if (m.Id.HasValue)
                            {
                                cmd.Parameters.Add(new SqlParameter("@Id", SqlDbType.Int) { Value = m.Id.Value });
                                cmd.ExecuteNonQuery();
                            }
                            else
                            {
                                // The new id is written back so that a later save updates this row
                                // instead of inserting the same line name again, which the UNIQUE
                                // constraint would refuse.
                                m.Id = (int)cmd.ExecuteScalar();
                            }
                        }
                    }
                    tx.Commit();
                }
            }
        }

        /// <summary>
        /// Adds to PrintMaster every line of Elvalor dbo.status that it lacks, with empty
        /// parameters. Elvalor is reached with the ElvalorDb* settings. Throws on failure.
        /// </summary>
        public void SyncPrintMasterWithElvalorStatus()
        {
            var config = GetGlobalConfig();
            // Server and database fall back to "localhost" and "elvalor" when unset or blank, but
            // user and password are passed to BuildElvalorConnectionString exactly as stored,
            // blank included.
            string server = ReadSetting(config, "ElvalorDbServer", "localhost");
            string elvalorDb = ReadSetting(config, "ElvalorDbName", "elvalor");
            string elvalorUser = config.TryGetValue("ElvalorDbUser", out var u) ? u : "";
            string elvalorPass = config.TryGetValue("ElvalorDbPass", out var p) ? p : "";
            // The name is checked before any connection is made, because it is placed into the
            // query text as [name].
            if (!SafeSqlIdent.IsMatch(elvalorDb))
                throw new InvalidOperationException("Invalid Elvalor DB name: " + elvalorDb);

            var lines = new List<string>();
            using (var conn = new SqlConnection(MqttBroadcastManager.BuildElvalorConnectionString(server, elvalorDb, elvalorUser, elvalorPass)))
            {
                conn.Open();
                // WITH (NOLOCK) reads without waiting on the production database's locks, so rows
                // being written at that moment may be included or missed.
                using (var cmd = new SqlCommand($"SELECT DISTINCT Line FROM [{elvalorDb}].[dbo].[status] WITH (NOLOCK) WHERE Line IS NOT NULL", conn))
                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        string line = Convert.ToString(reader.GetValue(0), CultureInfo.InvariantCulture).Trim();
                        if (line.Length > 0 && !lines.Contains(line)) lines.Add(line);
                    }
                }
            }

            // The inserts use a separate local connection with no transaction, so each line is
            // added on its own and lines added before a failure stay.
            using (var conn = GetConnection())
            {
                conn.Open();
                foreach (string line in lines)
                {
                    // IF NOT EXISTS leaves existing rows, including their Coil, Pid and Batch,
                    // untouched, and only the name is supplied for new rows.
                    using (var cmd = new SqlCommand(@"
                        IF NOT EXISTS (SELECT 1 FROM dbo.PrintMaster WHERE LineName = @LineName)
                            INSERT INTO dbo.PrintMaster (LineName) VALUES (@LineName);", conn))
                    {
                        cmd.Parameters.Add(Text("@LineName", line, 100));
                        cmd.ExecuteNonQuery();
                    }
                }
            }
        }

        /// <summary>
        /// The line's PrintMaster row as column -> value (NULL as ""), for the #Column# label
        /// placeholders. Empty when there is no such line or the database cannot be read; never throws.
        /// </summary>
        public Dictionary<string, string> FetchRowByLineName(string lineName)
        {
            // Keys compare without case, so a lookup of "coil" finds the Coil column.
            var row = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // A null or empty name returns at once without opening a connection.
            if (string.IsNullOrEmpty(lineName)) return row;
            try
            {
                using (var conn = GetConnection())
                {
                    conn.Open();
                    // SELECT * makes every PrintMaster column a key, Id included, so a column
                    // added to the table becomes available without code changes.
                    using (var cmd = new SqlCommand("SELECT * FROM dbo.PrintMaster WHERE LineName = @LineName", conn))
                    {
                        cmd.Parameters.Add(Text("@LineName", lineName, 100));
                        using (var reader = cmd.ExecuteReader())
                        {
                            // Only the first row is read; LineName is UNIQUE, so there is at most
                            // one.
                            if (reader.Read())
                            {
                                for (int i = 0; i < reader.FieldCount; i++)
                                {
                                    // Values become invariant text, so Id 12 becomes "12" whatever
                                    // the machine's culture.
                                    row[reader.GetName(i)] = reader.IsDBNull(i) ? "" : Convert.ToString(reader.GetValue(i), CultureInfo.InvariantCulture);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error reading line parameters: " + ex.Message);
                // Clear drops any columns already copied when the failure happens mid-row, so
                // callers get either the whole row or nothing.
                row.Clear();
            }
            return row;
        }

        // =====================================================================
        // History and bare wire
        // =====================================================================

        /// <summary>Saves one captured row to the print history (the print engine calls it).</summary>
        public void InsertPrintLog(string lineName, string spoolId, string coilNo, string fileName, string status, string prnContent)
        {
            // The timestamp is the local clock at insert time, not a time from the caller, so
            // history order follows save order; null arguments are stored as NULL.
            using (var conn = GetConnection())
            {
                conn.Open();
                using (var cmd = new SqlCommand(@"
                    INSERT INTO dbo.PrintHistory ([Timestamp], LineName, SpoolId, CoilNo, FileName, Status, PrnContent)
                    VALUES (@Timestamp, @LineName, @SpoolId, @CoilNo, @FileName, @Status, @PrnContent)", conn))
                {
                    cmd.Parameters.Add(Time("@Timestamp", DateTime.Now));
                    cmd.Parameters.Add(Text("@LineName", lineName, 100));
                    cmd.Parameters.Add(Text("@SpoolId", spoolId, 100));
                    cmd.Parameters.Add(Text("@CoilNo", coilNo, 100));
                    cmd.Parameters.Add(Text("@FileName", fileName, 260));
                    cmd.Parameters.Add(Text("@Status", status, 50));
                    cmd.Parameters.Add(Text("@PrnContent", prnContent, -1));
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>The line names found in the print history.</summary>
        public List<string> GetDistinctLines()
        {
            var lines = new List<string>();
            using (var conn = GetConnection())
            {
                conn.Open();
                // Rows imported without a line mapping carry LineName "", as
                // ScanAndInsertMissingRecords stores them, and the <> N'' condition leaves them
                // out.
                using (var cmd = new SqlCommand("SELECT DISTINCT LineName FROM dbo.PrintHistory WHERE LineName IS NOT NULL AND LineName <> N'' ORDER BY LineName", conn))
                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read()) lines.Add(reader.GetString(0));
                }
            }
            return lines;
        }

        /// <summary>
        /// The print history of one day (a null date is today), newest first; "All Lines" (or no
        /// line) means every line.
        /// </summary>
        public List<LogEntryData> GetPrintHistoryByLine(string lineName, DateTime? date)
        {
            // The day runs from midnight up to, but not including, the next midnight; a date with
            // time 14:20 becomes that day's 00:00 to the next day's 00:00, so a row stamped
            // exactly at midnight belongs to the new day.
            DateTime day = (date ?? DateTime.Today).Date;
            // Only the exact, case-sensitive text "All Lines", or a null or empty name, turns off
            // the line filter.
            bool allLines = string.IsNullOrEmpty(lineName) || lineName == "All Lines";
            // The SQL changes only by a fixed condition, and the line name stays a parameter; Id
            // DESC orders rows with the same timestamp so that the last insert comes first.
            string sql = "SELECT [Timestamp], SpoolId, LineName, Status, PrnContent FROM dbo.PrintHistory WHERE [Timestamp] >= @DayStart AND [Timestamp] < @DayEnd"
                + (allLines ? "" : " AND LineName = @LineName")
                + " ORDER BY [Timestamp] DESC, Id DESC";

            var logs = new List<LogEntryData>();
            using (var conn = GetConnection())
            {
                conn.Open();
                using (var cmd = new SqlCommand(sql, conn))
                {
                    cmd.Parameters.Add(Time("@DayStart", day));
                    cmd.Parameters.Add(Time("@DayEnd", day.AddDays(1)));
                    if (!allLines) cmd.Parameters.Add(Text("@LineName", lineName, 100));
                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            // PrnContent stays null instead of becoming "", so rows imported by
                            // ScanAndInsertMissingRecords, which store NULL content, read back
                            // with null here.
                            logs.Add(new LogEntryData
                            {
                                Timestamp = reader.GetDateTime(0),
                                SpoolId = reader.IsDBNull(1) ? "" : reader.GetString(1),
                                LineName = reader.IsDBNull(2) ? "" : reader.GetString(2),
                                Status = reader.IsDBNull(3) ? "" : reader.GetString(3),
                                PrnContent = reader.IsDBNull(4) ? null : reader.GetString(4)
                            });
                        }
                    }
                }
            }
            return logs;
        }

        /// <summary>
        /// Reads the watch CSV (GlobalConfig WatchFilePath) through the CSV mappings and adds to the
        /// print history the rows of the given date whose spool is not in the history yet. A row's
        /// date comes from the mapping named "Date"; without one every row counts as that date.
        /// Returns how many rows were added; never throws.
        /// </summary>
        public int ScanAndInsertMissingRecords(DateTime date)
        {
            // Only rows actually inserted are counted, so a rerun for the same date returns 0 once
            // every spool is present; on an exception, the count reached so far is returned.
            int inserted = 0;
            try
            {
                var config = GetGlobalConfig();
                string path = config.TryGetValue("WatchFilePath", out var wp) ? wp : "";
                // A blank path, or a file that does not exist, returns 0 without touching the
                // history.
                if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return 0;

                var mappings = GetCsvMappings();
                CsvMapping spoolMap = mappings.FirstOrDefault(m => m.IsSpoolIdentifier);
                // Without a spool mapping there is nothing to compare with the history; the line
                // and Date mappings are optional.
                if (spoolMap == null) return 0;
                CsvMapping lineMap = mappings.FirstOrDefault(m => m.IsLineIdentifier);
                CsvMapping dateMap = mappings.FirstOrDefault(m => string.Equals(m.ColumnName?.Trim(), "Date", StringComparison.OrdinalIgnoreCase));

                // The whole file is read into memory first, so the file handle is released before
                // any insert starts.
                var rows = new List<string>();
                // The machine may be writing the file, so it is opened with write sharing.
                using (var reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                {
                    string line;
                    while ((line = reader.ReadLine()) != null) rows.Add(line);
                }

                string fileName = Path.GetFileName(path);
                using (var conn = GetConnection())
                {
                    conn.Open();
                    foreach (string row in rows)
                    {
                        // Fields are split on every comma and trimmed; quotes get no special
                        // handling.
                        string[] fields = row.Split(',').Select(f => f.Trim()).ToArray();
                        // The "Start Date = ..." lines and the column header row are skipped.
                        if (!PrintingRuleEngine.IsDataRow(fields, mappings)) continue;

                        // If a row has fewer fields than a mapped index, the
                        // IndexOutOfRangeException ends the whole scan in the outer catch, and
                        // rows inserted before it stay.
                        string spoolId = fields[spoolMap.ColumnIndex];

                        DateTime timestamp = date.Date;
                        // timestamp starts at midnight of the requested date; with a Date mapping
                        // it is replaced by the parsed cell. Rows whose cell cannot be parsed, or
                        // falls on another day, are skipped, while a cell on the requested day
                        // with time 13:05 keeps 13:05 as the history time.
                        if (dateMap != null && (!TryParseCsvDate(fields[dateMap.ColumnIndex], out timestamp) || timestamp.Date != date.Date)) continue;

                        // IF NOT EXISTS checks SpoolId across the whole history, not just the
                        // requested day, so a spool recorded on any earlier day is not imported
                        // again; each row runs as its own statement, outside any transaction.
                        using (var cmd = new SqlCommand(@"
                            IF NOT EXISTS (SELECT 1 FROM dbo.PrintHistory WHERE SpoolId = @SpoolId)
                                INSERT INTO dbo.PrintHistory ([Timestamp], LineName, SpoolId, CoilNo, FileName, Status, PrnContent)
                                VALUES (@Timestamp, @LineName, @SpoolId, NULL, @FileName, @Status, NULL);", conn))
                        {
                            cmd.Parameters.Add(Time("@Timestamp", timestamp));
                            // Without a line mapping, the line name is stored as "" rather than
                            // NULL.
                            cmd.Parameters.Add(Text("@LineName", lineMap != null ? fields[lineMap.ColumnIndex] : "", 100));
                            cmd.Parameters.Add(Text("@SpoolId", spoolId, 100));
                            cmd.Parameters.Add(Text("@FileName", fileName, 260));
                            cmd.Parameters.Add(Text("@Status", ImportedStatus, 50));
                            // Only an executed INSERT reports affected rows, so > 0 counts imports
                            // and skips spools already present.
                            if (cmd.ExecuteNonQuery() > 0) inserted++;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error scanning for missing records: " + ex.Message);
            }
            return inserted;
        }

        /// <summary>Saves one bare-wire event with the time it was saved, for counting per period.</summary>
        public void SaveBareWireLog(string date, string time, string spoolId)
        {
            // Date and Time are kept as the text passed in, and Timestamp is the local clock; the
            // report and cleanup queries filter on Timestamp only.
            using (var conn = GetConnection())
            {
                conn.Open();
                using (var cmd = new SqlCommand("INSERT INTO dbo.BareWireLog ([Timestamp], [Date], [Time], SpoolId) VALUES (@Timestamp, @Date, @Time, @SpoolId)", conn))
                {
                    cmd.Parameters.Add(Time("@Timestamp", DateTime.Now));
                    cmd.Parameters.Add(Text("@Date", date, 50));
                    cmd.Parameters.Add(Text("@Time", time, 50));
                    cmd.Parameters.Add(Text("@SpoolId", spoolId, 100));
                    cmd.ExecuteNonQuery();
                }
            }
        }

        // =====================================================================
        // Energy
        // =====================================================================

        /// <summary>Saves one meter reading, stamped with the time of insert.</summary>
        public void InsertEnergyLog(float vAvgLn, float vAvgLl, float iAvg, float kwTotal, float kvaTotal, float kwhTotal, float kvahTotal)
        {
            // Each float is widened to double for the FLOAT columns; widening is exact, so the
            // stored value equals the reading.
            using (var conn = GetConnection())
            {
                conn.Open();
                using (var cmd = new SqlCommand(@"
                    INSERT INTO dbo.EnergyLog ([Timestamp], Voltage_Avg_LN, Voltage_Avg_LL, Current_Avg, Total_KW, Total_KVA, Total_KWH, Total_KVAH)
                    VALUES (@Timestamp, @VAvgLn, @VAvgLl, @IAvg, @KwTotal, @KvaTotal, @KwhTotal, @KvahTotal)", conn))
                {
                    cmd.Parameters.Add(Time("@Timestamp", DateTime.Now));
                    cmd.Parameters.Add(new SqlParameter("@VAvgLn", SqlDbType.Float) { Value = (double)vAvgLn });
                    cmd.Parameters.Add(new SqlParameter("@VAvgLl", SqlDbType.Float) { Value = (double)vAvgLl });
                    cmd.Parameters.Add(new SqlParameter("@IAvg", SqlDbType.Float) { Value = (double)iAvg });
                    cmd.Parameters.Add(new SqlParameter("@KwTotal", SqlDbType.Float) { Value = (double)kwTotal });
                    cmd.Parameters.Add(new SqlParameter("@KvaTotal", SqlDbType.Float) { Value = (double)kvaTotal });
                    cmd.Parameters.Add(new SqlParameter("@KwhTotal", SqlDbType.Float) { Value = (double)kwhTotal });
                    cmd.Parameters.Add(new SqlParameter("@KvahTotal", SqlDbType.Float) { Value = (double)kvahTotal });
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Readings from start to end inclusive, oldest first. "Raw" gives every row; "Hourly",
        /// "Daily", "Weekly" (weeks from Monday) and "Monthly" give one row per period, stamped with
        /// its start, holding the average readings and the last kWh and kVAh counters of the period.
        /// </summary>
        public List<EnergyLogData> GetHistoricalEnergyLogs(DateTime start, DateTime end, string mode)
        {
            // Day 0 (1900-01-01) was a Monday, so whole 7-day steps from it start on Mondays.
            string bucket;
            // Each bucket rounds a timestamp down by counting whole units since day 0 and adding
            // them back, so 14:37 becomes 14:00 for Hourly and that day's 00:00 for Daily. Any
            // other mode, null included, gives raw rows, and only these fixed texts ever reach the
            // SQL.
            switch (mode)
            {
                case "Hourly": bucket = "DATEADD(HOUR, DATEDIFF(HOUR, 0, [Timestamp]), 0)"; break;
                case "Daily": bucket = "DATEADD(DAY, DATEDIFF(DAY, 0, [Timestamp]), 0)"; break;
                // Integer division truncates the day count to a multiple of 7; for example, day 45
                // becomes day 42, a Monday by the rule above.
                case "Weekly": bucket = "DATEADD(DAY, (DATEDIFF(DAY, 0, [Timestamp]) / 7) * 7, 0)"; break;
                case "Monthly": bucket = "DATEADD(MONTH, DATEDIFF(MONTH, 0, [Timestamp]), 0)"; break;
                default: bucket = null; break;
            }

            // Both forms use the same inclusive bounds, so a reading stamped exactly at end is
            // returned or aggregated.
            string sql = bucket == null
                ? @"SELECT [Timestamp], Voltage_Avg_LN, Voltage_Avg_LL, Current_Avg, Total_KW, Total_KVA, Total_KWH, Total_KVAH
                    FROM dbo.EnergyLog WHERE [Timestamp] >= @Start AND [Timestamp] <= @End ORDER BY [Timestamp]"
                : $@"WITH Readings AS (
                        SELECT {bucket} AS Period, Voltage_Avg_LN, Voltage_Avg_LL, Current_Avg, Total_KW, Total_KVA, Total_KWH, Total_KVAH,
                               ROW_NUMBER() OVER (PARTITION BY {bucket} ORDER BY [Timestamp] DESC, Id DESC) AS Latest
                        FROM dbo.EnergyLog WHERE [Timestamp] >= @Start AND [Timestamp] <= @End)
                    SELECT Period, AVG(Voltage_Avg_LN), AVG(Voltage_Avg_LL), AVG(Current_Avg), AVG(Total_KW), AVG(Total_KVA),
                           MAX(CASE WHEN Latest = 1 THEN Total_KWH END), MAX(CASE WHEN Latest = 1 THEN Total_KVAH END)
                    FROM Readings GROUP BY Period ORDER BY Period";

            var logs = new List<EnergyLogData>();
            using (var conn = GetConnection())
            {
                conn.Open();
                using (var cmd = new SqlCommand(sql, conn))
                {
                    cmd.Parameters.Add(Time("@Start", start));
                    cmd.Parameters.Add(Time("@End", end));
                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            logs.Add(new EnergyLogData
                            {
                                Timestamp = reader.GetDateTime(0),
                                Voltage_Avg_LN = (float)reader.GetDouble(1),
                                Voltage_Avg_LL = (float)reader.GetDouble(2),
                                Current_Avg = (float)reader.GetDouble(3),
                                Total_KW = (float)reader.GetDouble(4),
                                Total_KVA = (float)reader.GetDouble(5),
                                Total_KWH = (float)reader.GetDouble(6),
                                Total_KVAH = (float)reader.GetDouble(7)
                            });
                        }
                    }
                }
            }
            return logs;
        }

        // =====================================================================
        // Elvalor statistics, storage and cleanup
        // =====================================================================

        /// <summary>
        /// Production figures for [start, end): spools, yield and bare-wire alarms from Elvalor
        /// dbo.jxx (by sxsj), labels printed, failed prints and bare-wire faults from the local
        /// database. A blank Elvalor database name means "elvalor". Throws on failure.
        /// </summary>
        public ElvalorReportStats GetElvalorProductionStats(DateTime start, DateTime end, string elvalorServer, string elvalorDb, string elvalorUser, string elvalorPass)
        {
            var stats = new ElvalorReportStats();
            // These are the same defaults as SyncPrintMasterWithElvalorStatus, but here they come
            // from parameters, so the caller's values replace the stored settings.
            string server = string.IsNullOrWhiteSpace(elvalorServer) ? "localhost" : elvalorServer;
            string db = string.IsNullOrWhiteSpace(elvalorDb) ? "elvalor" : elvalorDb;
            // Checked before connecting, because the name goes into the query text.
            if (!SafeSqlIdent.IsMatch(db))
                throw new InvalidOperationException("Invalid Elvalor DB name: " + db);

            using (var conn = new SqlConnection(MqttBroadcastManager.BuildElvalorConnectionString(server, db, elvalorUser, elvalorPass)))
            {
                conn.Open();
                // Start is included and end excluded, so back-to-back reports whose end equals the
                // next start count each spool once.
                using (var cmd = new SqlCommand($"SELECT sxsj, SpoolID, ApxWt, BareALM FROM [{db}].[dbo].[jxx] WITH (NOLOCK) WHERE sxsj >= @Start AND sxsj < @End ORDER BY sxsj", conn))
                {
                    // The Elvalor bounds are sent as DATETIME rather than the default DATETIME2;
                    // DATETIME stores time in steps of about 3 ms, so both bounds are rounded to
                    // that step.
                    cmd.Parameters.Add(Time("@Start", start, SqlDbType.DateTime));
                    cmd.Parameters.Add(Time("@End", end, SqlDbType.DateTime));
                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            var spool = new SpoolRecord
                            {
                                Timestamp = Convert.ToDateTime(reader["sxsj"], CultureInfo.InvariantCulture),
                                SpoolId = Convert.ToString(reader["SpoolID"], CultureInfo.InvariantCulture).Trim(),
                                IsBareWire = ToNumber(reader["BareALM"]) != 0
                            };
                            stats.Spools.Add(spool);
                            // An ApxWt that is NULL or not numeric adds 0 to the yield instead of
                            // failing.
                            stats.TotalYield += ToNumber(reader["ApxWt"]);
                            if (spool.IsBareWire) stats.BareWireAlarms++;
                        }
                    }
                }
            }
            // One count per returned row, so a spool id that appears twice in the range is counted
            // twice.
            stats.TotalSpools = stats.Spools.Count;

            using (var conn = GetConnection())
            {
                conn.Open();
                // The local counts use DATETIME2 bounds with the same half-open range as the
                // Elvalor query; COUNT(*) is INT, which matches the (int) cast.
                using (var cmd = new SqlCommand("SELECT COUNT(*) FROM dbo.PrintHistory WHERE [Timestamp] >= @Start AND [Timestamp] < @End AND Status = @Printed", conn))
                {
                    cmd.Parameters.Add(Time("@Start", start));
                    cmd.Parameters.Add(Time("@End", end));
                    cmd.Parameters.Add(Text("@Printed", PrintedStatus, 50));
                    stats.TotalLabelsPrinted = (int)cmd.ExecuteScalar();
                }
                // Failed rows are read in time order to list each one, not just to count them.
                using (var cmd = new SqlCommand("SELECT [Timestamp], SpoolId FROM dbo.PrintHistory WHERE [Timestamp] >= @Start AND [Timestamp] < @End AND Status = @Failed ORDER BY [Timestamp]", conn))
                {
                    cmd.Parameters.Add(Time("@Start", start));
                    cmd.Parameters.Add(Time("@End", end));
                    cmd.Parameters.Add(Text("@Failed", FailedStatus, 50));
                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            // The time text uses the day, the current culture's abbreviated month
                            // name and a 24-hour time; a NULL spool id becomes "".
                            stats.PrinterErrors.Add(Tuple.Create(reader.GetDateTime(0).ToString("dd MMM HH:mm"), reader.IsDBNull(1) ? "" : reader.GetString(1)));
                        }
                    }
                }
                using (var cmd = new SqlCommand("SELECT COUNT(*) FROM dbo.BareWireLog WHERE [Timestamp] >= @Start AND [Timestamp] < @End", conn))
                {
                    cmd.Parameters.Add(Time("@Start", start));
                    cmd.Parameters.Add(Time("@End", end));
                    // BareWireLog rows are counted by their insert Timestamp, not by their Date
                    // and Time text.
                    stats.LocalBareWireFaults = (int)cmd.ExecuteScalar();
                }
            }
            return stats;
        }

        /// <summary>
        /// Size of the Elvalor database ("elvalor" when blank) and its drive (server from
        /// ElvalorDbServer); never throws.
        /// </summary>
        public DatabaseStorageInfo GetElvalorStorageInfo(string elvalorDb, string elvalorUser, string elvalorPass)
        {
            string db = string.IsNullOrWhiteSpace(elvalorDb) ? "elvalor" : elvalorDb;
            try
            {
                // The server always comes from settings, not from a parameter; two connection
                // strings are built for the same server and login, one to master and one to the
                // database itself, because QueryDatabaseStorage takes both.
                string server = ReadElvalorServer();
                return DatabaseStorageHelper.QueryDatabaseStorage(db,
                    MqttBroadcastManager.BuildElvalorConnectionString(server, "master", elvalorUser, elvalorPass),
                    MqttBroadcastManager.BuildElvalorConnectionString(server, db, elvalorUser, elvalorPass));
            }
            catch (Exception ex)
            {
                // The failure result still carries the database name, so a report can show which
                // database could not be measured.
                return new DatabaseStorageInfo { DatabaseName = db, IsConnected = false, StatusMessage = ex.Message };
            }
        }

        /// <summary>Size of the local database and its drive; never throws.</summary>
        public DatabaseStorageInfo GetElvazoStorageInfo()
        {
            try
            {
                // Same server and login as the local connection, with only the catalog swapped to
                // master for the server-level query.
                var builder = new SqlConnectionStringBuilder(_connectionString);
                string dbName = builder.InitialCatalog;
                builder.InitialCatalog = "master";
                return DatabaseStorageHelper.QueryDatabaseStorage(dbName, builder.ConnectionString, _connectionString);
            }
            catch (Exception ex)
            {
                // DatabaseName is left unset here, unlike in the Elvalor version.
                return new DatabaseStorageInfo { IsConnected = false, StatusMessage = ex.Message };
            }
        }

        /// <summary>
        /// Measures both databases and the drive, deletes Elvalor ProcessingJobs older than
        /// elvalorRetentionDays and local print history, bare-wire and energy rows older than
        /// elvazoRetentionDays, shrinks both databases, measures again and appends the audit block
        /// to the cleanup log. A retention below one day is refused before any database is touched.
        /// A failed step is recorded and the others still run; never throws.
        /// </summary>
        public CleanupExecutionReport ExecuteDetailedCleanup(int elvalorRetentionDays, int elvazoRetentionDays = 90, string elvalorDbName = "", string elvalorUser = "", string elvalorPass = "", string triggerSource = "Manual")
        {
            // RetentionDays in the report holds only the Elvalor retention; the local retention
            // appears only in the log steps.
            var report = new CleanupExecutionReport
            {
                ExecutionTime = DateTime.Now,
                TriggerSource = triggerSource ?? "Manual",
                RetentionDays = elvalorRetentionDays
            };
            var errors = new List<string>();
            // The counters are set inside the step lambdas, so they hold whatever was deleted
            // before a later failure, though the message shows them only on success.
            long elvalorDeleted = 0, elvazoDeleted = 0;
            try
            {
                // A blank name falls back to "elvalor", the same default that
                // GetElvalorProductionStats uses.
                string elvalorDb = string.IsNullOrWhiteSpace(elvalorDbName) ? "elvalor" : elvalorDbName;
                if (elvalorRetentionDays < 1 || elvazoRetentionDays < 1)
                {
                    // A retention of 0 days would delete every row, so the run stops before
                    // touching either database.
                    errors.Add($"Retention must be at least 1 day (Elvalor: {elvalorRetentionDays}, ELVAZO-Print: {elvazoRetentionDays}); nothing was deleted");
                    // errors[0] is the message just added, because the list was empty before it.
                    report.LogSteps.Add("Cleanup refused: " + errors[0]);
                }
                else
                {
                    // 1. Measure
                    report.BeforeElvalor = GetElvalorStorageInfo(elvalorDb, elvalorUser, elvalorPass);
                    report.BeforeElvazo = GetElvazoStorageInfo();
                    // Until measured again, so an interrupted run reports nothing reclaimed.
                    report.AfterElvalor = report.BeforeElvalor;
                    report.AfterElvazo = report.BeforeElvazo;
                    // TotalSizeMB and StatusMessage can be read even when measuring failed,
                    // because the storage methods return an info object instead of throwing.
                    report.LogSteps.Add($"1. Measure: Elvalor {report.BeforeElvalor.TotalSizeMB:F2} MB ({report.BeforeElvalor.StatusMessage}), ELVAZO-Print {report.BeforeElvazo.TotalSizeMB:F2} MB ({report.BeforeElvazo.StatusMessage})");

                    // The server comes from settings with a "localhost" fallback, the same lookup
                    // the measure step used.
                    string server = ReadElvalorServer();
                    string elvalorConnStr = MqttBroadcastManager.BuildElvalorConnectionString(server, elvalorDb, elvalorUser, elvalorPass);
                    // Each name is checked once and the result reused, so every delete or shrink
                    // that puts that name into SQL text is skipped when it fails; the local
                    // deletes use fixed table names instead.
                    bool elvalorNameOk = SafeSqlIdent.IsMatch(elvalorDb);
                    string localDb = new SqlConnectionStringBuilder(_connectionString).InitialCatalog;
                    bool localNameOk = SafeSqlIdent.IsMatch(localDb);
                    report.LogSteps.Add($"2. Retention: Elvalor {elvalorRetentionDays} days, ELVAZO-Print {elvazoRetentionDays} days");

                    // 2. Delete aged rows
                    if (!elvalorNameOk)
                    {
                        errors.Add("Invalid Elvalor DB name: '" + elvalorDb + "'");
                        report.LogSteps.Add("2. Elvalor delete: SKIPPED - invalid DB name '" + elvalorDb + "'");
                    }
                    else
                    {
                        // The cutoff counts back from the run's own start time; with a retention
                        // of 30 days, jobs processed more than 30 days before that moment are
                        // removed.
                        DateTime cutoff = report.ExecutionTime.AddDays(-elvalorRetentionDays);
                        RunStep(report, errors, "2. Elvalor delete", () =>
                        {
                            // The assignment inside the lambda is what carries the count to the
                            // final message; a timeout or error becomes a FAILED step and leaves
                            // the count at 0.
                            elvalorDeleted = RunMaintenance(elvalorConnStr,
                                $"DELETE FROM [{elvalorDb}].[dbo].[ProcessingJobs] WHERE ProcessedAt < @Cutoff",
                                Time("@Cutoff", cutoff, SqlDbType.DateTime));
                            return $"deleted {elvalorDeleted} ProcessingJobs rows processed before {cutoff:yyyy-MM-dd HH:mm}";
                        });
                    }

                    DateTime localCutoff = report.ExecutionTime.AddDays(-elvazoRetentionDays);
                    // Each table is a separate step and statement, so a failure on one table still
                    // lets the others run; the names come from this fixed array, which is why they
                    // can go into the SQL text.
                    foreach (string table in new[] { "PrintHistory", "BareWireLog", "EnergyLog" })
                    {
                        RunStep(report, errors, "2. ELVAZO-Print delete", () =>
                        {
                            // Each DELETE commits on its own, so rows removed from earlier tables
                            // stay removed if a later table fails.
                            int n = RunMaintenance(_connectionString, $"DELETE FROM dbo.{table} WHERE [Timestamp] < @Cutoff", Time("@Cutoff", localCutoff));
                            elvazoDeleted += n;
                            return $"deleted {n} {table} rows before {localCutoff:yyyy-MM-dd HH:mm}";
                        });
                    }

                    // 3. Shrink data and log files
                    if (elvalorNameOk)
                    {
                        // Skipped without a log line when the name failed, because the delete step
                        // already recorded that error.
                        RunStep(report, errors, "3. Elvalor shrink", () =>
                        {
                            // The value returned for DBCC is ignored; the shrink runs even when
                            // nothing was deleted.
                            RunMaintenance(elvalorConnStr, $"DBCC SHRINKDATABASE ([{elvalorDb}])");
                            return "shrank " + elvalorDb;
                        });
                    }
                    if (!localNameOk)
                    {
                        errors.Add("Invalid local database name: '" + localDb + "'");
                        report.LogSteps.Add("3. ELVAZO-Print shrink: SKIPPED - invalid DB name '" + localDb + "'");
                    }
                    else
                    {
                        RunStep(report, errors, "3. ELVAZO-Print shrink", () =>
                        {
                            RunMaintenance(_connectionString, $"DBCC SHRINKDATABASE ([{localDb}])");
                            return "shrank " + localDb;
                        });
                    }

                    // 4. Measure again
                    report.AfterElvalor = GetElvalorStorageInfo(elvalorDb, elvalorUser, elvalorPass);
                    report.AfterElvazo = GetElvazoStorageInfo();
                    report.LogSteps.Add($"4. Measure: Elvalor {report.AfterElvalor.TotalSizeMB:F2} MB, ELVAZO-Print {report.AfterElvazo.TotalSizeMB:F2} MB");
                }
            }
            catch (Exception ex)
            {
                // An exception outside a step ends the remaining steps; when it comes after
                // measuring, the After values still equal the Before values set earlier.
                errors.Add("Unexpected error: " + ex.Message);
            }

            // Success needs an empty error list, so a refused retention, an invalid name or any
            // failed step marks the whole run as failed.
            report.Success = errors.Count == 0;
            report.Message = report.Success
                ? $"Deleted {elvalorDeleted} Elvalor and {elvazoDeleted} ELVAZO-Print rows; both databases shrunk"
                : string.Join("; ", errors);
            // The log is appended on every path, refused and failed runs included.
            DatabaseStorageHelper.AppendCleanupLog(report);
            return report;
        }

        /// <summary>
        /// Filled by GetElvalorProductionStats: TotalSpools, TotalYield, BareWireAlarms and Spools
        /// come from Elvalor, and the other members come from the local database.
        /// </summary>
        public class ElvalorReportStats
        {
            public int TotalSpools { get; set; }
            public double TotalYield { get; set; }
            public int TotalLabelsPrinted { get; set; }
            public int BareWireAlarms { get; set; }
            public int LocalBareWireFaults { get; set; }
            /// <summary>Failed prints: Item1 the time (text), Item2 the spool id.</summary>
            public List<Tuple<string, string>> PrinterErrors { get; set; } = new List<Tuple<string, string>>();
            /// <summary>
            /// One entry per returned jxx row, in sxsj order.
            /// </summary>
            public List<SpoolRecord> Spools { get; set; } = new List<SpoolRecord>();
        }

        /// <summary>
        /// One Elvalor row as read: its time, its trimmed spool id, and whether its BareALM value
        /// was non-zero.
        /// </summary>
        public class SpoolRecord
        {
            public DateTime Timestamp { get; set; }
            public string SpoolId { get; set; } = "";
            public bool IsBareWire { get; set; }
        }

        // =====================================================================
        // Helpers
        // =====================================================================

        private static string Flag(bool value) => value.ToString();

        /// <summary>
        /// Invariant culture keeps the stored text independent of the station's locale, so -5 is
        /// always stored as "-5".
        /// </summary>
        private static string Number(int value) => value.ToString(CultureInfo.InvariantCulture);

        /// <summary>A text parameter; null becomes NULL, and a size of -1 means NVARCHAR(MAX).</summary>
        private static SqlParameter Text(string name, string value, int size) =>
            new SqlParameter(name, SqlDbType.NVarChar, size) { Value = (object)value ?? DBNull.Value };

        /// <summary>A date parameter, DATETIME2 by default so that 23:59:59.9999999 does not round up to the next day.</summary>
        private static SqlParameter Time(string name, DateTime value, SqlDbType type = SqlDbType.DateTime2) =>
            new SqlParameter(name, type) { Value = value };

        /// <summary>
        /// Blank or whitespace values count as unset, so an ElvalorDbServer stored as "  " gives
        /// the fallback.
        /// </summary>
        private static string ReadSetting(Dictionary<string, string> config, string key, string fallback) =>
            config.TryGetValue(key, out var v) && !string.IsNullOrWhiteSpace(v) ? v : fallback;

        /// <summary>ElvalorDbServer, or "localhost" when it is unset or the settings cannot be read.</summary>
        private string ReadElvalorServer()
        {
            try
            {
                return ReadSetting(GetGlobalConfig(), "ElvalorDbServer", "localhost");
            }
            catch (Exception)
            {
                return "localhost";
            }
        }

        /// <summary>
        /// Opens its own connection from the given string, so it can target either database; the
        /// long timeout replaces the default 30-second command timeout. Callers use the return
        /// value only for the deletes.
        /// </summary>
        private static int RunMaintenance(string connectionString, string sql, params SqlParameter[] parameters)
        {
            using (var conn = new SqlConnection(connectionString))
            {
                conn.Open();
                using (var cmd = new SqlCommand(sql, conn))
                {
                    cmd.CommandTimeout = MaintenanceTimeoutSeconds;
                    // Each SqlParameter passed in is created fresh by the calling lambda, because
                    // one parameter cannot belong to two commands.
                    cmd.Parameters.AddRange(parameters);
                    return cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>Runs one cleanup step and logs its outcome; a failure is recorded, not thrown.</summary>
        private static void RunStep(CleanupExecutionReport report, List<string> errors, string step, Func<string> action)
        {
            // action runs inside the interpolation, so its text reaches an OK line only when it
            // finishes without throwing.
            try
            {
                report.LogSteps.Add($"{step}: OK - {action()}");
            }
            catch (Exception ex)
            {
                // Substring(3) drops the number prefix, so "2. Elvalor delete" becomes "Elvalor
                // delete"; step names must therefore start with a digit, a dot and a space.
                errors.Add($"{step.Substring(3)} failed: {ex.Message}");
                report.LogSteps.Add($"{step}: FAILED - {ex.Message}");
            }
        }

        /// <summary>
        /// The converter's day-first formats are tried before invariant parsing, so a cell of 3/4
        /// followed by a year is read as day 3 of month 4; invariant parsing alone would read it as
        /// month 3, day 4. The machine culture is the last resort.
        /// </summary>
        private static bool TryParseCsvDate(string text, out DateTime value) =>
            DateTime.TryParseExact(text, CsvDateFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out value)
            || DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out value)
            || DateTime.TryParse(text, CultureInfo.CurrentCulture, DateTimeStyles.None, out value);

        /// <summary>A numeric or bit cell as a number; NULL or text that is not a number gives 0.</summary>
        private static double ToNumber(object value)
        {
            // A bit column arrives as bool, which Convert.ToString would turn into "True" rather
            // than a number, so it is handled first.
            if (value is bool b) return b ? 1 : 0;
            // NumberStyles.Any accepts signs, thousands separators and currency symbols in
            // invariant form, so "1,250.5" becomes 1250.5; DBNull converts to "", which fails
            // parsing and gives 0.
            return double.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), NumberStyles.Any, CultureInfo.InvariantCulture, out double d) ? d : 0;
        }
    }
}
