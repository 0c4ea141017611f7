/*
 * Publishes the rows of a SQL Server status table over MQTT, or in listen-only mode collects line
 * status messages sent by other publishers, and shows both on a small built-in web dashboard.
 * Start launches one background loop that reads the config once, chooses either an in-process
 * MQTTnet broker or a client connection to an external broker, and then repeats on an interval:
 * reconnect if needed, read or rebuild line data, publish changed lines and metadata, and raise
 * StatusUpdated. Incoming messages from either transport pass through HandleIncomingTopic into
 * three concurrent caches, which the HTTP listener serializes on request. The status fields are
 * plain instance fields. The loop writes them and GetCurrentSnapshot reads them without locks.
 * Stop, or a second Start, cancels the loop, waits briefly, and then tears down the listener, the
 * client and the broker.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient; // Core SqlClient
using MQTTnet;
using MQTTnet.Server;
using EltaTo.Services;

namespace EltaTo;

public sealed partial class MqttBroadcastManager
{
    /// <summary>
    /// Supplies the global config dictionary. RunLoopAsync reads it only once per Start, so config
    /// changes take effect only after the next Start or restart.
    /// </summary>
    private readonly DatabaseManager _dbManager;
    /// <summary>
    /// Serializes Start and Stop so two callers cannot create overlapping loops. StopInternal is
    /// only ever called while this lock is held.
    /// </summary>
    private readonly object _lifecycleLock = new();
    /// <summary>
    /// Has a maximum count of one. The loop waits on it with the interval as the timeout, so a
    /// Release ends the wait early. Several triggers between two waits collapse into a single early
    /// cycle.
    /// </summary>
    private readonly SemaphoreSlim _triggerNow = new SemaphoreSlim(0, 1);
    /// <summary>
    /// Belongs to the currently running loop. Start replaces it and StopInternal disposes it and
    /// clears it.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Holds the running loop so StopInternal can wait for it to finish, including its finally
    /// block that publishes the offline health message.
    /// </summary>
    private Task? _workerTask;
    /// <summary>
    /// Set only after a fully successful connect, subscribe and online publish. The loop treats
    /// null or disconnected as the signal to reconnect.
    /// </summary>
    private IMqttClient? _mqttClient;
    /// <summary>
    /// PublishMessageAsync checks this before the client, so while a broker is running every
    /// outgoing message is injected into it.
    /// </summary>
    private MqttServer? _mqttServer;
    private HttpListener? _httpListener;

    // Statistics & Cache
    private long _messagesSent = 0;
    /// <summary>
    /// Incremented only for line messages handled in listen-only mode. Like the sent counter, it is
    /// updated with Interlocked and read with Interlocked.Read so the 64-bit value is never torn.
    /// </summary>
    private long _messagesReceived = 0;
    /// <summary>
    /// Keys have the form controller id, then "::", then line; each value is the latest payload
    /// object for that line. The cache is cleared at the start of each run and filled by
    /// HandleIncomingTopic. BuildPreviewsFromLiveCache and the web endpoint read it.
    /// </summary>
    private readonly ConcurrentDictionary<string, JsonObject> _liveCache = new();
    /// <summary>
    /// Keyed by the controller segment of a health topic. Only payloads that parse as an object are
    /// stored, and entries are never removed.
    /// </summary>
    private readonly ConcurrentDictionary<string, JsonObject> _healthCache = new();
    /// <summary>
    /// Keyed by the controller segment of a meta topic, and filled under the same rules as the
    /// health cache.
    /// </summary>
    private readonly ConcurrentDictionary<string, JsonObject> _metaCache = new();
    /// <summary>
    /// Every SetState call overwrites this value as well, so a success state resets it to "None".
    /// </summary>
    private string _lastError = "None";
    private string _lastPublish = "Never";
    private bool _isListenOnly = false;
    private int _linesCount = 0;
    private string _activeMode = "Idle";
    private string _endpointText = "--";
    private string _stateText = "Disabled";
    /// <summary>
    /// A hex color string passed straight into snapshots for display.
    /// </summary>
    private string _stateColor = "#7F8C8D";
    /// <summary>
    /// StartWebViewer sets this text, or an error text if the listener fails to start.
    /// </summary>
    private string _webStatus = "Disabled";
    private string _webUrl = "";
    /// <summary>
    /// The loop replaces this list with a new one each cycle instead of changing it in place.
    /// </summary>
    private List<MqttLinePreview> _latestPreviews = new();

    /// <summary>
    /// Raised from EmitStatus on the loop's thread-pool thread, so handlers do not run on the
    /// thread that called Start.
    /// </summary>
    public event Action<MqttStatusSnapshot>? StatusUpdated;

    public MqttBroadcastManager(DatabaseManager dbManager)
    {
        _dbManager = dbManager;
    }

    /// <summary>
    /// Always tears down any previous loop first, so calling Start again is a restart with freshly
    /// read config.
    /// </summary>
    public void Start()
    {
        lock (_lifecycleLock)
        {
            StopInternal();
            _cts = new CancellationTokenSource();
            var token = _cts.Token;
            // The token is also passed to Task.Run, so a cancel that arrives before the task is
            // scheduled keeps the loop from running at all.
            _workerTask = Task.Run(() => RunLoopAsync(token), token);
        }
    }

    public void Stop()
    {
        lock (_lifecycleLock)
        {
            StopInternal();
        }
    }

    /// <summary>
    /// Calling Release on a semaphore that is already at its maximum of one throws
    /// SemaphoreFullException. The count check skips the release while a trigger is already
    /// pending.
    /// </summary>
    public void TriggerImmediatePublish()
    {
        if (_triggerNow.CurrentCount == 0)
        {
            _triggerNow.Release();
        }
    }

    /// <summary>
    /// Copies the current field values into a new object. ToList gives the caller its own list of
    /// previews.
    /// </summary>
    public MqttStatusSnapshot GetCurrentSnapshot()
    {
        return new MqttStatusSnapshot
        {
            StateText = _stateText,
            StateColorHex = _stateColor,
            ActiveModeText = _activeMode,
            EndpointText = _endpointText,
            LinesCount = _linesCount,
            MessagesSent = Interlocked.Read(ref _messagesSent),
            MessagesReceived = Interlocked.Read(ref _messagesReceived),
            IsListenOnly = _isListenOnly,
            LastPublishText = _lastPublish,
            WebStatusText = _webStatus,
            WebUrl = _webUrl,
            LastError = _lastError,
            PreviewRows = _latestPreviews.ToList()
        };
    }

    /// <summary>
    /// Runs two stages and returns the first failure. The SQL check runs unless the data source is
    /// the listen-only one, and an SQL error returns before the broker is tested. The broker check
    /// then follows the mode: for BuiltInBroker it checks whether the port is free, and for any
    /// other mode it makes a real client connection.
    /// </summary>
    public async Task<(bool Success, string Message)> TestConnectionAsync(
        string dataSource,
        string mode,
        string brokerHost,
        int brokerPort,
        string username,
        string password)
    {
        // The listen-only data source reads no SQL, so the database test is skipped for it.
        bool isLabViewListen = dataSource.Equals("LabViewMqtt", StringComparison.OrdinalIgnoreCase);
        int sqlRows = 0;

        if (!isLabViewListen)
        {
            // 1) Test SQL connection with Elvalor SQL credentials
            var cfg = _dbManager.GetGlobalConfig();
            // A blank server or database name falls back to a default. User and password fall back
            // only when their keys are missing, and a blank user leads to integrated security in
            // BuildElvalorConnectionString.
            string elvalorServer = cfg.TryGetValue("ElvalorDbServer", out var s) && !string.IsNullOrWhiteSpace(s) ? s : "localhost";
            string elvalorDb = cfg.TryGetValue("ElvalorDbName", out var d) && !string.IsNullOrWhiteSpace(d) ? d : "elvalor";
            string elvalorUser = cfg.TryGetValue("ElvalorDbUser", out var u) ? u : "";
            string elvalorPass = cfg.TryGetValue("ElvalorDbPass", out var p) ? p : "";

            try
            {
                // The database name is placed inside brackets in the SQL text rather than passed
                // as a parameter, so it must match the letters, digits and underscore pattern.
                // Otherwise the test stops before any connection is made.
                if (!SafeSqlIdent().IsMatch(elvalorDb))
                    return (false, "Invalid Elvalor DB name: " + elvalorDb);

                string connStr = BuildElvalorConnectionString(elvalorServer, elvalorDb, elvalorUser, elvalorPass);
                await using var conn = new SqlConnection(connStr);
                await conn.OpenAsync();
                await using var cmd = new SqlCommand($"SELECT COUNT(*) FROM [{elvalorDb}].[dbo].[status] WITH (NOLOCK)", conn);
                // The row count only feeds the success message, for example "SQL OK (12 lines
                // found)".
                sqlRows = Convert.ToInt32(await cmd.ExecuteScalarAsync());
            }
            catch (Exception ex)
            {
                return (false, $"SQL Server error ({elvalorServer}/{elvalorDb}): {ex.Message}");
            }
        }

        // This prefix starts every message from the broker stage, so one result reports both
        // stages.
        string prefixMsg = isLabViewListen ? "LabVIEW Listen-Only mode" : $"SQL OK ({sqlRows} lines found)";

        // 2) Test MQTT Broker
        if (mode.Equals("BuiltInBroker", StringComparison.OrdinalIgnoreCase))
        {
            // A port held by this same process counts as success, because the built-in broker is
            // already running there. A port held by another process is reported with that
            // process's name and PID.
            var owner = GetPortOwner(brokerPort);
            if (owner.IsOccupied)
            {
                if (owner.IsSelf)
                    return (true, $"{prefixMsg}. Port {brokerPort} is already active and owned by THIS software (ELVAZO-Print Built-in Broker).");
                return (false, $"{prefixMsg}, but Built-in Broker CANNOT bind port {brokerPort}: already in use by '{owner.Name}' (PID {owner.Pid}).\n\nSwitch Mode to 'Auto' or 'Client' to share it, or free port {brokerPort} for ELVAZO-Print.");
            }
            // Even when the table lookup finds no other owner, a successful loopback TCP connect
            // on the port is still treated as the port being in use.
            if (await IsTcpReachableAsync("127.0.0.1", brokerPort))
                return (false, $"{prefixMsg}, but Port {brokerPort} is already in use by another application.");
            return (true, $"{prefixMsg}. Port {brokerPort} is free for Built-in Broker.");
        }
        else
        {
            try
            {
                var factory = new MqttClientFactory();
                using var testClient = factory.CreateMqttClient();
                var options = new MqttClientOptionsBuilder()
                    .WithTcpServer(brokerHost, brokerPort, AddressFamily.Unspecified)
                    .WithProtocolVersion(MQTTnet.Formatter.MqttProtocolVersion.V311)
                    .WithClientId($"elvazo_print_test_{Guid.NewGuid():N}".Substring(0, 24));

                if (!string.IsNullOrWhiteSpace(username))
                {
                    options.WithCredentials(username, password);
                }

                // When the four seconds run out, ConnectAsync throws. The catch below then reports
                // a failure, or a success with a fallback note in Auto mode.
                using var timeoutCts = new CancellationTokenSource(TimeSpan.FromSeconds(4));
                var result = await testClient.ConnectAsync(options.Build(), timeoutCts.Token);
                if (result.ResultCode != MqttClientConnectResultCode.Success)
                    throw new InvalidOperationException($"Broker refused the connection: {result.ResultCode} {result.ReasonString}".TrimEnd());
                // Uses CancellationToken.None so the disconnect is not cancelled by a timeout
                // token that may already be close to expiring.
                await testClient.DisconnectAsync(cancellationToken: CancellationToken.None);
                return (true, $"{prefixMsg} & MQTT Broker reachable at {brokerHost}:{brokerPort}!");
            }
            catch (Exception ex)
            {
                // In Auto mode any client failure, including refused credentials, is reported as
                // success, because the run loop starts the built-in broker whenever the TCP probe
                // fails.
                if (mode.Equals("Auto", StringComparison.OrdinalIgnoreCase))
                    return (true, $"{prefixMsg}. External broker not reachable at {brokerHost}:{brokerPort} — Auto mode will start Built-in Broker.");
                return (false, $"{prefixMsg}, but MQTT Broker failed ({brokerHost}:{brokerPort}): {ex.Message}");
            }
        }
    }

    /// <summary>
    /// Cancels the loop and waits up to two seconds for it to finish, swallowing any exception the
    /// wait raises. It then calls StopTransports directly, so the transports are torn down even if
    /// the loop has not yet reached its own cleanup.
    /// </summary>
    private void StopInternal()
    {
        try { _cts?.Cancel(); } catch { }
        try { _workerTask?.Wait(TimeSpan.FromSeconds(2)); } catch { }
        // Disposed only after the wait, so the loop no longer needs the token source by then.
        _cts?.Dispose();
        _cts = null;
        _workerTask = null;
        StopTransports();
    }

    // ----------------------------------------------------
    // Core Broadcast Loop
    // ----------------------------------------------------
    private async Task RunLoopAsync(CancellationToken ct)
    {
        // The config is read once for the whole run. Later edits are ignored until Start is called
        // again.
        var cfg = _dbManager.GetGlobalConfig();
        // When MQTT is disabled, the method returns before the try/finally, so no transport starts
        // and no offline message is published.
        if (!ReadBool(cfg, "MqttEnabled", false))
        {
            SetState("Disabled", "#7F8C8D", "Off", "--", "None");
            _webStatus = "Disabled"; _webUrl = "";
            EmitStatus();
            return;
        }

        string dataSource = ReadStr(cfg, "MqttDataSource", "SqlServer");
        bool isLabViewListen = dataSource.Equals("LabViewMqtt", StringComparison.OrdinalIgnoreCase);
        // Must be set before StartMqttClientAsync, which uses it to choose the subscription
        // filter. Clearing the live cache drops lines left over from a previous run.
        _isListenOnly = isLabViewListen;
        _liveCache.Clear();

        // Core config
        string mode = ReadStr(cfg, "MqttMode", "Auto");
        string brokerHost = ReadStr(cfg, "MqttBrokerHost", "127.0.0.1");
        int brokerPort = ReadInt(cfg, "MqttBrokerPort", 1883);
        string mqttUser = ReadStr(cfg, "MqttUsername", "");
        string mqttPass = ReadStr(cfg, "MqttPassword", "");
        // Slashes are trimmed so the prefix joins with exactly one separator. For example,
        // "/elvalor/" becomes "elvalor", and the prefix becomes "elvalor/" followed by the
        // controller id.
        string ns = ReadStr(cfg, "MqttNamespace", "elvalor").Trim('/');
        string ctrlId = ReadStr(cfg, "MqttControllerId", Environment.MachineName + "-NI-01").Trim('/');
        string ctrlType = ReadStr(cfg, "MqttControllerType", "NI-LabVIEW");
        // The interval is floored at 250 ms. For example, a configured 100 becomes 250, and an
        // unparsable value becomes the default 1000.
        int intervalMs = Math.Max(250, ReadInt(cfg, "MqttIntervalMs", 1000));
        bool retain = ReadBool(cfg, "MqttRetain", true);
        bool webEnabled = ReadBool(cfg, "MqttWebEnabled", false);
        int webPort = ReadInt(cfg, "MqttWebPort", 8080);

        string elvalorServer = ReadStr(cfg, "ElvalorDbServer", "localhost");
        string elvalorDb = ReadStr(cfg, "ElvalorDbName", "elvalor");
        string elvalorUser = ReadStr(cfg, "ElvalorDbUser", "");
        string elvalorPass = ReadStr(cfg, "ElvalorDbPass", "");

        // The same identifier check as TestConnectionAsync. An unsafe name ends the run before any
        // transport or web listener starts.
        if (!SafeSqlIdent().IsMatch(elvalorDb))
        {
            SetState("Config Error", "#E74C3C", mode, $"{brokerHost}:{brokerPort}", "Unsafe DB name: " + elvalorDb);
            EmitStatus();
            return;
        }

        string prefix = ns + "/" + ctrlId;
        // Started without awaiting it. Its work runs on the thread pool and swallows its own
        // errors, so the loop never waits on firewall changes.
        _ = EnsureFirewallRuleAsync(brokerPort);

        // Start Web Viewer if enabled
        if (webEnabled)
        {
            // The web viewer starts independently of the broker, and its serve loop ends on the
            // same token.
            StartWebViewer(webPort, ct);
        }
        else
        {
            _webStatus = "Disabled"; _webUrl = "";
        }

        // BuiltInBroker mode always uses the local broker. Auto mode uses it only when a 400 ms
        // TCP connect to the configured host and port fails; Client mode never does.
        bool useBuiltIn = mode.Equals("BuiltInBroker", StringComparison.OrdinalIgnoreCase) ||
                          (mode.Equals("Auto", StringComparison.OrdinalIgnoreCase) &&
                           !await IsTcpReachableAsync(brokerHost, brokerPort));

        // A failure here does not end the run. The transport field stays null, so the first loop
        // iteration retries the start.
        try
        {
            if (useBuiltIn)
            {
                await StartBuiltInBrokerAsync(brokerPort, mqttUser, mqttPass, ns);
            }
            else
            {
                await StartMqttClientAsync(brokerHost, brokerPort, mqttUser, mqttPass, ns, prefix, ctrlId, ctrlType, ct);
            }
        }
        catch (Exception ex)
        {
            SetState("Connection Error", "#E74C3C", mode, $"{brokerHost}:{brokerPort}", ex.Message);
            EmitStatus();
        }

        // lastFingerprints maps each line key to the serialized row last published for it.
        // lastActiveLines holds the line list last sent in meta. cycle counts the cycles that
        // reached the end of the loop body and drives the periodic republishing.
        var lastFingerprints = new Dictionary<string, string>();
        var lastActiveLines = new List<string>();
        int cycle = 0;

        try
        {
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    // 1) Reconnect
                    if (useBuiltIn && _mqttServer == null)
                    {
                        // On failure the cycle waits for the interval or a trigger and then
                        // continues. That skips the EmitStatus and the cycle increment at the
                        // bottom of the loop, so the status is emitted here instead.
                        try { await StartBuiltInBrokerAsync(brokerPort, mqttUser, mqttPass, ns); }
                        catch (Exception brokerEx)
                        {
                            SetState($"Port {brokerPort} Busy", "#E74C3C", "Built-in Broker", $"0.0.0.0:{brokerPort}", brokerEx.Message);
                            EmitStatus();
                            await WaitIntervalAsync(intervalMs, ct); continue;
                        }
                    }
                    else if (!useBuiltIn && (_mqttClient == null || !_mqttClient.IsConnected))
                    {
                        // StartMqttClientAsync disposes any old client before creating a new one,
                        // so retries do not pile up client instances.
                        try { await StartMqttClientAsync(brokerHost, brokerPort, mqttUser, mqttPass, ns, prefix, ctrlId, ctrlType, ct); }
                        catch (Exception clientEx)
                        {
                            SetState("Reconnecting...", "#E67E22", "Client", $"{brokerHost}:{brokerPort}", clientEx.Message);
                            EmitStatus();
                            await WaitIntervalAsync(intervalMs, ct); continue;
                        }
                    }

                    if (isLabViewListen)
                    {
                        // Rebuild preview from active LabVIEW Live Cache
                        bool active = useBuiltIn ? _mqttServer != null : _mqttClient?.IsConnected == true;
                        if (active)
                        {
                            var livePreviews = BuildPreviewsFromLiveCache();
                            _linesCount = livePreviews.Count;
                            _latestPreviews = livePreviews;
                            _lastError = "None";
                            // For example, three cached lines give "Receiving ... (3 lines)", and
                            // an empty cache gives the listening text.
                            string statusTxt = livePreviews.Count > 0 ? $"Receiving LabVIEW Live ({livePreviews.Count} lines)" : "Listening for LabVIEW MQTT...";
                            string modeTxt = useBuiltIn ? "Built-in Broker (Listen Only)" : "Client (Listen Only)";
                            string endpointTxt = useBuiltIn ? $"0.0.0.0:{brokerPort}" : $"{brokerHost}:{brokerPort}";
                            SetState(statusTxt, "#27AE60", modeTxt, endpointTxt, "None");
                        }
                    }
                    else
                    {
                        // 2) SQL Read
                        var rows = await ReadElvalorStatusRowsAsync(BuildElvalorConnectionString(elvalorServer, elvalorDb, elvalorUser, elvalorPass), elvalorDb, ct);
                        // A single timestamp, with milliseconds and UTC offset, is shared by every
                        // status and meta message published in this cycle.
                        var ts = DateTimeOffset.Now.ToString("yyyy-MM-ddTHH:mm:ss.fffzzz");
                        var currentLines = new List<string>(rows.Count);
                        var previews = new List<MqttLinePreview>(rows.Count);

                        foreach (var row in rows)
                        {
                            // Uses the Line column when it has a value. Otherwise the key is "ID_"
                            // plus the ID, or 0 when ID is missing. For example, a null Line with
                            // ID 7 gives "ID_7". Blank strings were already turned into null while
                            // reading, so a blank Line falls back too.
                            string rawLine = row.TryGetValue("Line", out object? lineCell) && lineCell != null ? lineCell.ToString()! : $"ID_{(row.TryGetValue("ID", out object? idCell) ? idCell : 0)}";
                            // The sanitized key is used both in the topic and as the fingerprint
                            // key. For example, "L1/A" becomes "L1_A".
                            string lineKey = SanitizeTopicSegment(rawLine);
                            currentLines.Add(lineKey);

                            // Status counts as ON according to IsNonZero. For example, 1 or "ON"
                            // is on, while 0, null or a missing column is off.
                            bool isStatusOn = row.TryGetValue("Status", out object? sObj) && IsNonZero(sObj);
                            string alarmSummary = BuildAlarmSummary(row);

                            previews.Add(new MqttLinePreview
                            {
                                ControllerID = ctrlId,
                                Line = rawLine,
                                StatusText = isStatusOn ? "ON" : "OFF",
                                SpoolID = ReadDictSpool(row),
                                Metal = row.TryGetValue("Metal", out object? mCell) ? mCell?.ToString() ?? "" : "",
                                Dia = row.TryGetValue("Dia", out object? dCell) ? dCell?.ToString() ?? "" : "",
                                Speed = row.TryGetValue("Speed", out object? speedCell) ? speedCell?.ToString() ?? "" : "",
                                Length = row.TryGetValue("Length", out object? lenCell) ? lenCell?.ToString() ?? "" : "",
                                PinholeTotal = row.TryGetValue("PinholeTotal", out object? ptCell) ? ptCell?.ToString() ?? "" : "",
                                Alarms = alarmSummary,
                                Updated = DateTime.Now.ToString("HH:mm:ss")
                            });

                            // The whole row is serialized, so a change in any column marks the
                            // line as changed.
                            string fingerprint = JsonSerializer.Serialize(row);
                            bool hasChanged = !lastFingerprints.TryGetValue(lineKey, out string? oldFp) || oldFp != fingerprint;

                            // Unchanged lines are republished every fifth counted cycle. Cycle 0
                            // publishes every line on the first pass, and with a 1000 ms interval
                            // a steady line goes out about every five seconds.
                            if (hasChanged || (cycle % 5 == 0))
                            {
                                var outputDict = new JsonObject
                                {
                                    ["ControllerID"] = ctrlId,
                                    ["ControllerType"] = ctrlType,
                                    ["Timestamp"] = ts
                                };

                                // Every column is copied after the three header fields. A column
                                // with the same name as a header field overwrites it.
                                foreach (var kvp in row)
                                {
                                    outputDict[kvp.Key] = ToJsonNode(kvp.Value);
                                }

                                // QoS 1 is used only for a row that changed and has an alarm. All
                                // other publishes use QoS 0.
                                var qos = (hasChanged && alarmSummary != "OK") ? MQTTnet.Protocol.MqttQualityOfServiceLevel.AtLeastOnce : MQTTnet.Protocol.MqttQualityOfServiceLevel.AtMostOnce;
                                await PublishMessageAsync(prefix + "/status/" + lineKey, outputDict.ToJsonString(), retain, qos);
                                // The fingerprint is stored only after the publish call returns,
                                // so a line whose publish threw is treated as changed again next
                                // cycle.
                                lastFingerprints[lineKey] = fingerprint;
                            }
                        }

                        // Lines that were published before but are missing from this read get an
                        // empty payload. With the retain flag, that clears the broker's retained
                        // message, and HandleIncomingTopic treats an empty payload as removing the
                        // cached line.
                        var removed = lastFingerprints.Keys.Except(currentLines).ToList();
                        foreach (string rem in removed)
                        {
                            await PublishMessageAsync(prefix + "/status/" + rem, "", retain, MQTTnet.Protocol.MqttQualityOfServiceLevel.AtLeastOnce);
                            lastFingerprints.Remove(rem);
                        }

                        // SequenceEqual compares both content and order. Meta is therefore sent
                        // when the sorted line list changes in any way, and also every tenth
                        // counted cycle.
                        if (!currentLines.SequenceEqual(lastActiveLines) || (cycle % 10 == 0))
                        {
                            var meta = new JsonObject
                            {
                                ["controller_id"] = ctrlId,
                                ["controller_type"] = ctrlType,
                                ["line_count"] = currentLines.Count,
                                ["active_lines"] = new JsonArray(currentLines.Select(l => JsonValue.Create(l)).ToArray()),
                                ["timestamp"] = ts
                            };
                            await PublishMessageAsync(prefix + "/meta", meta.ToJsonString(), retain, MQTTnet.Protocol.MqttQualityOfServiceLevel.AtLeastOnce);
                            // currentLines is a new list each cycle, so keeping the reference does
                            // not share a list that will be changed later.
                            lastActiveLines = currentLines;
                        }

                        // Counts every row read, including rows whose sanitized keys collide.
                        _linesCount = rows.Count;
                        _latestPreviews = previews;
                        _lastPublish = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                        _lastError = "None";

                        // The state is set only when a transport is actually up. Otherwise the
                        // state from the reconnect path remains.
                        if (useBuiltIn && _mqttServer != null)
                        {
                            SetState("Built-in Broker Active", "#27AE60", "Built-in Broker (SQL)", $"0.0.0.0:{brokerPort}", "None");
                        }
                        else if (_mqttClient != null && _mqttClient.IsConnected)
                        {
                            SetState("Connected & Broadcasting", "#27AE60", "Client (SQL)", $"{brokerHost}:{brokerPort}", "None");
                        }
                    }
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    // Cancellation is the normal way to stop. The finally block still runs and
                    // publishes the offline health message.
                    return;
                }
                catch (Exception ex)
                {
                    // SQL and publish errors do not end the loop. The error is shown, and the next
                    // cycle runs after the usual wait.
                    _lastError = ex.Message;
                    if (useBuiltIn && _mqttServer == null)
                    {
                        SetState("Broker Error", "#E74C3C", "Built-in Broker", $"0.0.0.0:{brokerPort}", ex.Message);
                    }
                    else
                    {
                        // Keeps the mode and endpoint from the last state and changes only the
                        // text, color and error.
                        SetState("Error", "#E74C3C", _activeMode, _endpointText, ex.Message);
                    }
                }

                // Emitted once per completed cycle, including cycles that failed, so listeners
                // always see the latest error.
                EmitStatus();
                cycle++;
                // Waits for the interval, or returns early when TriggerImmediatePublish releases
                // the semaphore.
                try { await _triggerNow.WaitAsync(intervalMs, ct); }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { return; }
            }
        }
        finally
        {
            try
            {
                // Published retained, so late subscribers see the controller as offline. It goes
                // through whichever transport is still set, and errors are ignored because the
                // transport may already be gone.
                var offline = new JsonObject { ["controller_id"] = ctrlId, ["controller_type"] = ctrlType, ["status"] = "offline", ["timestamp"] = DateTimeOffset.Now.ToString("yyyy-MM-ddTHH:mm:ss.fffzzz") };
                await PublishMessageAsync(prefix + "/health", offline.ToJsonString(), true, MQTTnet.Protocol.MqttQualityOfServiceLevel.AtLeastOnce);
            }
            catch { }
            // Runs before the final state change, so the Stopped snapshot is emitted only after
            // the transports are closed.
            StopTransports();
            SetState("Stopped", "#7F8C8D", "Stopped", "--", _lastError);
            EmitStatus();
        }
    }

    // ----------------------------------------------------
    // Broker & Connections
    // ----------------------------------------------------
    [DllImport("iphlpapi.dll", SetLastError = true)]
    private static extern uint GetExtendedTcpTable(nint pTcpTable, ref int pdwSize, bool bOrder, int ulAf, int tableClass, uint reserved);

    /// <summary>
    /// Refuses a port held by another process, but allows one held by this process.
    /// </summary>
    private async Task StartBuiltInBrokerAsync(int port, string user, string pass, string ns)
    {
        var preOwner = GetPortOwner(port);
        if (preOwner.IsOccupied && !preOwner.IsSelf)
            throw new InvalidOperationException(
                $"Port {port} is already used by '{preOwner.Name}' (PID {preOwner.Pid}). " +
                $"Free port {port} or switch MQTT Mode to 'Auto' or 'Client'.");

        var factory = new MqttServerFactory();
        // The default endpoint listens on all interfaces at the given port, which is why the state
        // shows 0.0.0.0.
        var serverOptions = new MqttServerOptionsBuilder()
            .WithDefaultEndpoint()
            .WithDefaultEndpointPort(port)
            .Build();

        var server = factory.CreateMqttServer(serverOptions);

        // Authentication applies only when a user name is configured. Without one, every client is
        // accepted. A mismatch sets a reason code that rejects the connection.
        if (!string.IsNullOrWhiteSpace(user))
        {
            server.ValidatingConnectionAsync += e =>
            {
                if (e.UserName != user || e.Password != pass)
                    e.ReasonCode = MQTTnet.Protocol.MqttConnectReasonCode.BadUserNameOrPassword;
                return Task.CompletedTask;
            };
        }

        // Each publish passing through the broker is parsed into the caches, so the broker fills
        // the live, health and meta views itself.
        server.InterceptingPublishAsync += e =>
        {
            var topic = e.ApplicationMessage.Topic;
            var payloadStr = e.ApplicationMessage.ConvertPayloadToString();
            HandleIncomingTopic(ns, topic, payloadStr);
            return Task.CompletedTask;
        };

        // A failed start disposes the server and rethrows, so the field stays null and the loop
        // retries on a later cycle.
        try { await server.StartAsync(); }
        catch { server.Dispose(); throw; }
        _mqttServer = server;
        SetState("Built-in Broker Active", "#27AE60", "Built-in Broker", $"0.0.0.0:{port}", "None");
    }

    private async Task StartMqttClientAsync(string host, int port, string user, string pass, string ns, string prefix, string ctrlId, string ctrlType, CancellationToken ct)
    {
        // Disposed before the replacement is created, so at most one client is attached to this
        // manager at a time.
        if (_mqttClient != null)
        {
            try { _mqttClient.Dispose(); } catch { }
            _mqttClient = null;
        }

        var factory = new MqttClientFactory();
        var client = factory.CreateMqttClient();

        // The handler is attached before connecting so messages retained on the broker, which
        // arrive right after subscribing, are not missed.
        client.ApplicationMessageReceivedAsync += e =>
        {
            var topic = e.ApplicationMessage.Topic;
            var payloadStr = e.ApplicationMessage.ConvertPayloadToString();
            HandleIncomingTopic(ns, topic, payloadStr);
            return Task.CompletedTask;
        };

        // Used as the last-will payload. The broker publishes it, retained, on the health topic if
        // the connection drops without a clean disconnect. Unlike the graceful offline message, it
        // carries no timestamp.
        string offline = new JsonObject { ["controller_id"] = ctrlId, ["controller_type"] = ctrlType, ["status"] = "offline" }.ToJsonString();
        
        var options = new MqttClientOptionsBuilder()
            .WithTcpServer(host, port, AddressFamily.Unspecified)
            .WithProtocolVersion(MQTTnet.Formatter.MqttProtocolVersion.V311)
            .WithClientId("elvazo_print_" + ctrlId)
            .WithWillTopic(prefix + "/health")
            .WithWillPayload(offline)
            .WithWillQualityOfServiceLevel(MQTTnet.Protocol.MqttQualityOfServiceLevel.AtLeastOnce)
            .WithWillRetain(true);

        if (!string.IsNullOrWhiteSpace(user))
        {
            options.WithCredentials(user, pass);
        }

        // A failed attempt disposes its client; the run loop creates a new one on its retry.
        try
        {
            var result = await client.ConnectAsync(options.Build(), ct);
            if (result.ResultCode != MqttClientConnectResultCode.Success)
                throw new InvalidOperationException($"Broker refused the connection: {result.ResultCode} {result.ReasonString}".TrimEnd());

            // Listen-only mode subscribes to every topic because other publishers may post outside
            // the namespace. Otherwise only the namespace is subscribed, which includes this
            // manager's own status topics, so they also flow back into the caches.
            if (_isListenOnly)
            {
                await client.SubscribeAsync("#", MQTTnet.Protocol.MqttQualityOfServiceLevel.AtLeastOnce, ct);
            }
            else
            {
                await client.SubscribeAsync(ns + "/#", MQTTnet.Protocol.MqttQualityOfServiceLevel.AtLeastOnce, ct);
            }

            // Published retained after subscribing. It replaces any earlier offline message on the
            // same health topic.
            var onlinePayload = new JsonObject
            {
                ["controller_id"] = ctrlId,
                ["controller_type"] = ctrlType,
                ["status"] = "online",
                ["timestamp"] = DateTimeOffset.Now.ToString("yyyy-MM-ddTHH:mm:ss.fffzzz")
            }.ToJsonString();

            await client.PublishAsync(new MqttApplicationMessageBuilder()
                .WithTopic(prefix + "/health")
                .WithPayload(onlinePayload)
                .WithQualityOfServiceLevel(MQTTnet.Protocol.MqttQualityOfServiceLevel.AtLeastOnce)
                .WithRetainFlag(true)
                .Build(), ct);
        }
        catch
        {
            client.Dispose();
            throw;
        }

        // Assigned only after every step succeeded, so the loop's null check stays a reliable
        // signal to reconnect.
        _mqttClient = client;
        SetState("Connected & Broadcasting", "#27AE60", "Client", $"{host}:{port}", "None");
    }

    /// <summary>
    /// When neither a broker nor a connected client is present, the message is dropped without
    /// error and is not counted.
    /// </summary>
    private async Task PublishMessageAsync(string topic, string payload, bool retain, MQTTnet.Protocol.MqttQualityOfServiceLevel qos)
    {
        var msg = new MqttApplicationMessageBuilder()
            .WithTopic(topic)
            .WithPayload(Encoding.UTF8.GetBytes(payload))
            .WithQualityOfServiceLevel(qos)
            .WithRetainFlag(retain)
            .Build();

        if (_mqttServer != null)
        {
            // Injected messages enter the broker as if a client with this sender id had published
            // them, so subscribers receive them normally.
            await _mqttServer.InjectApplicationMessage(new InjectedMqttApplicationMessage(msg)
            {
                SenderClientId = "elvazo_print_broadcaster"
            });
            Interlocked.Increment(ref _messagesSent);
        }
        else if (_mqttClient != null && _mqttClient.IsConnected)
        {
            await _mqttClient.PublishAsync(msg);
            Interlocked.Increment(ref _messagesSent);
        }
    }

    /// <summary>
    /// Line messages are stored in the live cache. Health and meta topics under the namespace are
    /// stored in their own caches. Anything else is ignored.
    /// </summary>
    private void HandleIncomingTopic(string ns, string topic, string payloadText)
    {
        // Broker system topics starting with $SYS and empty topics are ignored.
        if (string.IsNullOrWhiteSpace(topic) || topic.StartsWith("$SYS", StringComparison.Ordinal)) return;

        // Health and meta go to their caches below; an empty payload removes a line
        var parts = topic.Split('/');
        // Controller info means namespace/controller/health or namespace/controller/meta. The
        // third segment is matched case-insensitively.
        bool isControllerInfo = parts.Length >= 3 && parts[0].Equals(ns, StringComparison.OrdinalIgnoreCase)
            && (parts[2].Equals("health", StringComparison.OrdinalIgnoreCase) || parts[2].Equals("meta", StringComparison.OrdinalIgnoreCase));
        // The line path accepts any other topic whose payload parses as an object, including
        // through the lenient regex, or whose payload is blank. A blank payload leaves valObj as
        // an empty object, so the payload lookups below find nothing.
        if (!isControllerInfo && (TryParseObject(payloadText, out var valObj) || string.IsNullOrWhiteSpace(payloadText)))
        {
            // The default controller id is used when neither the topic nor the payload names one.
            string ctrlId = "elvazo-ch4";
            string lineId = "";

            // Standard topics supply both ids. For example, "elvalor/C2/status/L3" gives
            // controller "C2" and line "L3".
            if (parts.Length >= 4 && parts[0].Equals(ns, StringComparison.OrdinalIgnoreCase) && parts[2].Equals("status", StringComparison.OrdinalIgnoreCase))
            {
                ctrlId = parts[1];
                lineId = parts[3];
            }
            // Topics published directly by LabVIEW outside the namespace
            else if (parts.Length >= 2)
            {
                // For other topics with two or more segments, the second segment is the controller
                // unless the first segment is "LiveStatus". For example, "plant/C5/data" gives
                // controller "C5".
                if (!parts[0].Equals("LiveStatus", StringComparison.OrdinalIgnoreCase))
                {
                    ctrlId = parts[1];
                }
            }

            // Take the line from the payload; derive the controller from its prefix when still defaulted
            if (valObj.TryGetPropertyValue("Line", out var lineNode) && lineNode != null)
            {
                // The payload's Line overrides the line taken from the topic. If the controller id
                // is still the default, the text before the first L or l becomes the controller.
                // For example, "C4L2" gives "C4", while "L2" has the marker at index 0 and changes
                // nothing.
                lineId = lineNode.ToString();
                if (lineId.Length >= 3)
                {
                    int lineMarker = lineId.IndexOf('L', StringComparison.OrdinalIgnoreCase);
                    if (lineMarker > 0 && ctrlId == "elvazo-ch4")
                    {
                        ctrlId = lineId.Substring(0, lineMarker);
                    }
                }
            }

            // Falls back to the last topic segment. For example, "x/y/L5" gives line "L5".
            if (string.IsNullOrEmpty(lineId)) lineId = parts[parts.Length - 1];
            string lineKey = ctrlId + "::" + lineId;

            // An empty payload comes from a retained-message clear. The topic carries the
            // sanitized line name, so every cache key for this controller whose sanitized line
            // matches is removed. For example, the key for raw line "L1/A" is removed by the topic
            // line "L1_A".
            if (string.IsNullOrWhiteSpace(payloadText))
            {
                // The topic carries the line's sanitized name, the cache key the line from its payload
                foreach (var key in _liveCache.Keys.Where(k => k.StartsWith(ctrlId + "::", StringComparison.Ordinal) && SanitizeTopicSegment(k.Substring(ctrlId.Length + 2)) == lineId))
                    _liveCache.TryRemove(key, out _);
                return;
            }
            
            // Fill in ControllerID and Line from the topic if missing
            if (valObj["ControllerID"] == null)
            {
                valObj["ControllerID"] = ctrlId;
            }

            if (valObj["Line"] == null)
            {
                valObj["Line"] = lineId;
            }

            // The latest payload replaces the previous one for the key. Messages are counted only
            // in listen-only mode.
            _liveCache[lineKey] = valObj;
            if (_isListenOnly)
            {
                Interlocked.Increment(ref _messagesReceived);
                _lastPublish = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            }
        }
        else
        {
            // Health and meta payloads that do not parse are ignored. An empty retained health
            // message therefore leaves the cached entry in place.
            if (parts.Length >= 3 && parts[0].Equals(ns, StringComparison.OrdinalIgnoreCase))
            {
                string ctrlId = parts[1];
                string cat = parts[2];
                if (cat.Equals("health", StringComparison.OrdinalIgnoreCase) && TryParseObject(payloadText, out var h)) _healthCache[ctrlId] = h;
                else if (cat.Equals("meta", StringComparison.OrdinalIgnoreCase) && TryParseObject(payloadText, out var m)) _metaCache[ctrlId] = m;
            }
        }
    }

    // ----------------------------------------------------
    // Web Viewer HTTP Server
    // ----------------------------------------------------
    private void StartWebViewer(int port, CancellationToken ct)
    {
        // First tries the all-hosts prefix for LAN access. If starting it throws, a new listener
        // bound only to localhost is tried. If that also fails, the error ends up in the web
        // status.
        try
        {
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://+:{port}/");
            try
            {
                listener.Start();
                _webStatus = $"LAN Active (:{port})";
                _webUrl = $"http://localhost:{port}/";
            }
            catch
            {
                listener = new HttpListener();
                listener.Prefixes.Add($"http://localhost:{port}/");
                listener.Start();
                _webStatus = $"Local Only (:{port})";
                _webUrl = $"http://localhost:{port}/";
            }

            _httpListener = listener;
            // The serve loop runs on the thread pool and is not awaited. It stops when the
            // listener stops or the token is cancelled.
            _ = Task.Run(() => ServeWebLoopAsync(listener, ct), ct);
        }
        catch (Exception ex)
        {
            // A web failure affects only the web status text. Broker or client startup continues.
            _webStatus = "Web Error: " + ex.Message;
            _webUrl = "";
        }
    }

    private async Task ServeWebLoopAsync(HttpListener listener, CancellationToken ct)
    {
        // GetContextAsync takes no token. When StopTransports stops the listener, the pending wait
        // fails, and the catch then exits the loop on a cancelled token, or the loop condition
        // exits once the listener is no longer listening.
        while (listener.IsListening && !ct.IsCancellationRequested)
        {
            HttpListenerContext ctx = null;
            try
            {
                ctx = await listener.GetContextAsync();
                string path = ctx.Request.Url?.AbsolutePath ?? "/";
                // Only this path returns JSON. Every other path returns the embedded dashboard
                // page.
                if (path.Equals("/api/snapshot", StringComparison.OrdinalIgnoreCase))
                {
                    var payload = new JsonObject
                    {
                        ["lines"] = new JsonObject(),
                        ["health"] = new JsonObject(),
                        ["meta"] = new JsonObject()
                    };

                    var linesObj = (JsonObject)payload["lines"]!;
                    // DeepClone is required because a JsonNode can have only one parent. Attaching
                    // a cached object directly would tie it to this response and make the next
                    // request throw.
                    foreach (var kvp in _liveCache) linesObj[kvp.Key] = kvp.Value.DeepClone();
                    var healthObj = (JsonObject)payload["health"]!;
                    foreach (var kvp in _healthCache) healthObj[kvp.Key] = kvp.Value.DeepClone();
                    var metaObj = (JsonObject)payload["meta"]!;
                    foreach (var kvp in _metaCache) metaObj[kvp.Key] = kvp.Value.DeepClone();

                    byte[] jsonBytes = Encoding.UTF8.GetBytes(payload.ToJsonString());
                    ctx.Response.ContentType = "application/json; charset=utf-8";
                    ctx.Response.ContentLength64 = jsonBytes.Length;
                    // ContentLength64 is set before writing, so the response is sent with an exact
                    // length.
                    await ctx.Response.OutputStream.WriteAsync(jsonBytes, ct);
                }
                else
                {
                    byte[] htmlBytes = Encoding.UTF8.GetBytes(EmbeddedDashboardHtml);
                    ctx.Response.ContentType = "text/html; charset=utf-8";
                    ctx.Response.ContentLength64 = htmlBytes.Length;
                    await ctx.Response.OutputStream.WriteAsync(htmlBytes, ct);
                }
                // Close sends the response and frees it, so each request is finished before the
                // next GetContextAsync.
                ctx.Response.Close();
            }
            catch
            {
                // A response left open by a failed write is aborted, which releases it.
                ctx?.Response.Abort();
                if (ct.IsCancellationRequested) break;
            }
        }
    }

    /// <summary>
    /// The page polls the snapshot endpoint every second, sorts the lines by numeric ID, and
    /// escapes &amp; and &lt; before building the rows. It marks a line ON only when Status equals
    /// 1, and highlights the row when any of the four alarm fields is nonzero.
    /// </summary>
    private const string EmbeddedDashboardHtml = @"<!DOCTYPE html>
<html lang=""en"">
<head>
<meta charset=""UTF-8""/>
<meta name=""viewport"" content=""width=device-width,initial-scale=1.0""/>
<title>ELVAZO-Print Live Quality Control Monitor</title>
<style>
  body{margin:0;font-family:""Segoe UI"",system-ui,sans-serif;background:#0b0f19;color:#f8fafc;padding:12px 16px}
  .top{display:flex;flex-wrap:wrap;justify-content:space-between;align-items:center;gap:10px;margin-bottom:12px}
  .banner{background:linear-gradient(180deg,#3b82f6,#1d4ed8);padding:8px 18px;border-radius:6px;border:1px solid #60a5fa}
  .banner h1{margin:0;font-size:1rem}
  .banner div{font-size:.75rem;color:#dbeafe}
  .pill{background:#151c2c;border:1px solid #334155;padding:5px 12px;border-radius:999px;font-size:.8rem}
  .wrap{overflow-x:auto;border:1px solid #334155;border-radius:8px;background:#111827}
  table{width:100%;border-collapse:collapse;font-size:.8rem;white-space:nowrap}
  th,td{padding:6px 8px;border:1px solid #293548;text-align:center}
  th{background:#0f172a;color:#93c5fd}
  tbody tr:nth-child(odd){background:#1f2937}
  tbody tr:nth-child(even){background:#111827}
  tr.alm{background:rgba(220,38,38,.3)!important}
  .on{background:#16a34a;color:#fff;padding:2px 8px;border-radius:3px;font-weight:700}
  .off{background:#dc2626;color:#fff;padding:2px 8px;border-radius:3px;font-weight:700}
</style>
</head>
<body>
<div class=""top"">
  <div class=""banner""><h1>ENAMELED WIRE QUALITY CONTROL — LIVE MONITOR</h1><div>Served directly by ELVAZO-Print MQTT Broadcaster</div></div>
  <span class=""pill"" id=""stat"">Loading...</span>
</div>
<div class=""wrap"">
  <table>
    <thead><tr>
      <th>Controller</th><th>Status</th><th>Line</th><th>Spool ID</th><th>Metal</th><th>Dia</th><th>Type</th>
      <th>Speed</th><th>V×D</th><th>Length</th><th>ApxWt</th><th>TestV</th>
      <th>PinholeTotal</th><th>PinholeALM</th><th>AvgFault</th><th>BareALM</th>
      <th>Size</th><th>Grade</th><th>OD</th><th>Width</th><th>Thickness</th><th>Updated</th>
    </tr></thead>
    <tbody id=""tb""><tr><td colspan=""22"">Waiting for data...</td></tr></tbody>
  </table>
</div>
<script>
const f=v=>v===null||v===undefined||v===""""?""—"":String(v).replace(/&/g,""&amp;"").replace(/</g,""&lt;"");
const nz=v=>v!==null&&v!==undefined&&Number(v)!==0;
async function poll(){
  try{
    const r=await fetch(""/api/snapshot"");
    const s=await r.json();
    const rows=Object.values(s.lines||{}).sort((a,b)=>(Number(a.ID)||0)-(Number(b.ID)||0));
    document.getElementById(""stat"").textContent=`Lines: ${rows.length} | Refreshed ${new Date().toLocaleTimeString()}`;
    document.getElementById(""tb"").innerHTML=rows.map(d=>{
      const on=Number(d.Status)===1;
      const alm=nz(d.PinholeALM)||nz(d.BareALM)||nz(d.SmallALM)||nz(d.LargeALM);
      return `<tr class=""${alm?""alm"":""""}"">
        <td>${f(d.ControllerID)}</td>
        <td><span class=""${on?""on"":""off""}"">${on?""ON"":""OFF""}</span></td>
        <td><strong>${f(d.Line)}</strong></td><td>${f(d.SpoolID??d.SpoolId??d.Spool)}</td><td>${f(d.Metal)}</td><td>${f(d.Dia)}</td><td>${f(d.Type)}</td>
        <td>${f(d.Speed)}</td><td>${f(d.VD)}</td><td>${f(d.Length)}</td><td>${f(d.ApxWt)}</td><td>${f(d.TestVoltage)}</td>
        <td>${f(d.PinholeTotal)}</td><td>${f(d.PinholeALM)}</td><td>${f(d.AverageFault)}</td><td>${f(d.BareALM)}</td>
        <td>${f(d.size)}</td><td>${f(d.grade)}</td><td>${f(d.OD)}</td><td>${f(d.Width)}</td><td>${f(d.Thickness)}</td>
        <td>${d.Timestamp?String(d.Timestamp).slice(11,19):""—""}</td>
      </tr>`;
    }).join("""") || '<tr><td colspan=""22"">No lines yet.</td></tr>';
  }catch(e){document.getElementById(""stat"").textContent=""Reconnecting..."";}
}
poll(); setInterval(poll,1000);
</script>
</body>
</html>";

    /// <summary>
    /// Each part is best effort. Errors are swallowed and the fields are nulled regardless, so
    /// running it twice, from the loop's finally and from StopInternal, is harmless. The client
    /// disconnect and the broker stop each wait at most one second.
    /// </summary>
    private void StopTransports()
    {
        try { _httpListener?.Stop(); _httpListener?.Close(); } catch { }
        _httpListener = null;

        if (_mqttClient != null)
        {
            try
            {
                if (_mqttClient.IsConnected)
                {
                    // A clean disconnect makes the broker skip the last-will message. That is why
                    // the loop publishes its own offline message before reaching this point.
                    _mqttClient.DisconnectAsync().Wait(1000);
                }
                _mqttClient.Dispose();
            }
            catch { }
            _mqttClient = null;
        }

        if (_mqttServer != null)
        {
            try
            {
                _mqttServer.StopAsync().Wait(1000);
                _mqttServer.Dispose();
            }
            catch { }
            _mqttServer = null;
        }
    }

    // ----------------------------------------------------
    // Database Query
    // ----------------------------------------------------
    private async Task<List<Dictionary<string, object?>>> ReadElvalorStatusRowsAsync(string connStr, string dbName, CancellationToken ct)
    {
        // Reads the whole status table into one dictionary per row and then sorts the rows by ID.
        var result = new List<Dictionary<string, object?>>();
        await using var conn = new SqlConnection(connStr);
        await conn.OpenAsync(ct);

        string sql = $"SELECT * FROM [{dbName}].[dbo].[status] WITH (NOLOCK)";
        await using var cmd = new SqlCommand(sql, conn);
        await using var reader = await cmd.ExecuteReaderAsync(ct);

        while (await reader.ReadAsync(ct))
        {
            // Keys are case-insensitive, so later lookups such as "Line" or "SpoolID" also match
            // columns named "line" or "SpoolId".
            var dict = new Dictionary<string, object?>(reader.FieldCount, StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < reader.FieldCount; i++)
            {
                object? val = reader.IsDBNull(i) ? null : reader.GetValue(i);
                // DBNull becomes null, strings are trimmed, and blank strings become null. A
                // padded or blank value therefore does not change the fingerprint.
                if (val is string s) val = string.IsNullOrWhiteSpace(s) ? null : s.Trim();
                dict[reader.GetName(i)] = val;
            }
            result.Add(dict);
        }

        // Rows are ordered by numeric ID. A missing or unparsable ID is treated as long.MaxValue
        // and sorts last. For example, IDs 3, "x" and 1 come out as 1, 3, x.
        result.Sort((a, b) =>
        {
            long ida = a.TryGetValue("ID", out object? av) && av != null && long.TryParse(av.ToString(), out long pa) ? pa : long.MaxValue;
            long idb = b.TryGetValue("ID", out object? bv) && bv != null && long.TryParse(bv.ToString(), out long pb) ? pb : long.MaxValue;
            return ida.CompareTo(idb);
        });
        return result;
    }

    /// <summary>
    /// Overwrites all five status fields together, including the last error.
    /// </summary>
    private void SetState(string text, string colorHex, string mode, string endpoint, string error)
    {
        _stateText = text;
        _stateColor = colorHex;
        _activeMode = mode;
        _endpointText = endpoint;
        _lastError = error;
    }

    /// <summary>
    /// Builds a fresh snapshot on every call, so handlers never share state objects.
    /// </summary>
    private void EmitStatus()
    {
        StatusUpdated?.Invoke(GetCurrentSnapshot());
    }

    /// <summary>
    /// Uses the same alarm names and ON rule as the SQL path, but applies them to JSON values taken
    /// from other publishers.
    /// </summary>
    private List<MqttLinePreview> BuildPreviewsFromLiveCache()
    {
        var list = new List<MqttLinePreview>();
        foreach (var json in _liveCache.Values)
        {
            bool isStatusOn = IsNonZero(json["Status"]?.ToString());
            var alarms = new List<string>();
            if (IsNonZero(json["PinholeALM"]?.ToString())) alarms.Add("Pinhole");
            if (IsNonZero(json["BareALM"]?.ToString())) alarms.Add("Bare");
            if (IsNonZero(json["SmallALM"]?.ToString())) alarms.Add("Small");
            if (IsNonZero(json["LargeALM"]?.ToString())) alarms.Add("Large");

            // Support SpoolID, SpoolId and Spool from LabVIEW
            string spool = json["SpoolID"]?.ToString() ?? json["SpoolId"]?.ToString() ?? json["Spool"]?.ToString() ?? "";
            
            list.Add(new MqttLinePreview
            {
                ControllerID = json["ControllerID"]?.ToString() ?? "",
                Line = json["Line"]?.ToString() ?? "",
                StatusText = isStatusOn ? "ON" : "OFF",
                SpoolID = spool,
                Metal = json["Metal"]?.ToString() ?? "",
                Dia = json["Dia"]?.ToString() ?? "",
                Speed = json["Speed"]?.ToString() ?? "",
                Length = json["Length"]?.ToString() ?? "",
                PinholeTotal = json["PinholeTotal"]?.ToString() ?? "",
                Alarms = alarms.Count == 0 ? "OK" : string.Join(", ", alarms),
                Updated = (json["Timestamp"]?.ToString() ?? "").Length >= 19 ? (json["Timestamp"]?.ToString() ?? "").Substring(11, 8) : DateTime.Now.ToString("HH:mm:ss")
            });
        }
        
        // Sort by ControllerID then Line
        list.Sort((a, b) => {
            // Sorts by controller, then by line, ignoring case.
            int c = string.Compare(a.ControllerID, b.ControllerID, StringComparison.OrdinalIgnoreCase);
            return c == 0 ? string.Compare(a.Line, b.Line, StringComparison.OrdinalIgnoreCase) : c;
        });
        return list;
    }

    private static string ReadDictSpool(Dictionary<string, object?> row)
    {
        // SpoolID is checked first, then Spool. Because the row dictionary ignores case, a
        // "SpoolId" column also matches the first lookup.
        if (row.TryGetValue("SpoolID", out object? spoolId) && spoolId != null) return spoolId.ToString() ?? "";
        if (row.TryGetValue("Spool", out object? spool) && spool != null) return spool.ToString() ?? "";
        return "";
    }

    /// <summary>
    /// A blank user selects integrated security, and a null server or database name becomes empty.
    /// TestConnectionAsync and the run loop both build their connection strings here.
    /// </summary>
    internal static string BuildElvalorConnectionString(string server, string db, string user, string pass)
    {
        var builder = new SqlConnectionStringBuilder
        {
            DataSource = server ?? "",
            InitialCatalog = db ?? "",
            TrustServerCertificate = true
        };
        if (!string.IsNullOrWhiteSpace(user))
        {
            builder.UserID = user;
            builder.Password = pass ?? "";
        }
        else
        {
            builder.IntegratedSecurity = true;
        }
        return builder.ConnectionString;
    }

    /// <summary>
    /// Any failure, including the 400 ms timeout, a name lookup error or a refused connection,
    /// counts as unreachable.
    /// </summary>
    private static async Task<bool> IsTcpReachableAsync(string host, int port)
    {
        try
        {
            using var tcp = new TcpClient();
            using var cts = new CancellationTokenSource(TimeSpan.FromMilliseconds(400));
            await tcp.ConnectAsync(host, port, cts.Token);
            return tcp.Connected;
        }
        catch { return false; }
    }

    /// <summary>
    /// For example, PinholeALM 1, BareALM 0 and LargeALM 2 give "Pinhole, Large". No nonzero alarm
    /// gives "OK", which the loop also checks when choosing QoS.
    /// </summary>
    private static string BuildAlarmSummary(Dictionary<string, object?> row)
    {
        var list = new List<string>();
        if (row.TryGetValue("PinholeALM", out var p) && IsNonZero(p)) list.Add("Pinhole");
        if (row.TryGetValue("BareALM", out var b) && IsNonZero(b)) list.Add("Bare");
        if (row.TryGetValue("SmallALM", out var s) && IsNonZero(s)) list.Add("Small");
        if (row.TryGetValue("LargeALM", out var l) && IsNonZero(l)) list.Add("Large");
        return list.Count == 0 ? "OK" : string.Join(", ", list);
    }

    /// <summary>
    /// Numbers are parsed with the invariant culture. For example, "0" and "0.0" are false and "2"
    /// is true. A non-numeric, non-blank value such as "False" counts as true, and blank or null
    /// counts as false.
    /// </summary>
    private static bool IsNonZero(object? val)
    {
        if (val == null) return false;
        if (double.TryParse(val.ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out double d)) return d != 0.0;
        return !string.IsNullOrWhiteSpace(val.ToString());
    }

    /// <summary>
    /// Replaces the MQTT level separator and both wildcard characters so the value fits in one
    /// topic segment. For example, " A/B+ " becomes "A_B_".
    /// </summary>
    private static string SanitizeTopicSegment(string s) => s.Trim().Replace('/', '_').Replace('+', '_').Replace('#', '_');

    /// <summary>
    /// Strict JSON is tried first and must be an object. If that fails, the lenient regex extracts
    /// quoted-key pairs and stores every value as a string. For example, {"Line":"L1","Speed":12,}
    /// gives Line "L1" and Speed "12". The output object is never null.
    /// </summary>
    private static bool TryParseObject(string json, out JsonObject obj)
    {
        if (string.IsNullOrWhiteSpace(json)) { obj = new JsonObject(); return false; }
        try
        {
            if (JsonNode.Parse(json) is JsonObject o) { obj = o; return true; }
        }
        catch { }

        try
        {
            var matches = LenientFieldRegex().Matches(json);
            if (matches.Count > 0)
            {
                obj = new JsonObject();
                foreach (Match m in matches)
                {
                    string key = m.Groups["key"].Value.Trim();
                    string val = m.Groups["val"].Value.Trim();
                    // Surrounding quotes are removed and a literal null becomes an empty string.
                    // Other values keep their raw text.
                    if (val.StartsWith('"') && val.EndsWith('"') && val.Length >= 2) val = val[1..^1];
                    else if (val.Equals("null", StringComparison.OrdinalIgnoreCase)) val = "";
                    obj[key] = val;
                }
                return true;
            }
        }
        catch { }
        obj = new JsonObject();
        return false;
    }

    /// <summary>
    /// Integers are widened to long. NaN and infinity become JSON null because JSON cannot hold
    /// them. Dates use the round-trip "O" format. Any other type is sent as its ToString text.
    /// </summary>
    private static JsonNode? ToJsonNode(object? val)
    {
        return val switch
        {
            null => null,
            bool b => JsonValue.Create(b),
            byte or sbyte or short or ushort or int or uint or long or ulong => JsonValue.Create(Convert.ToInt64(val)),
            float f => float.IsNaN(f) || float.IsInfinity(f) ? null : JsonValue.Create(f),
            double d => double.IsNaN(d) || double.IsInfinity(d) ? null : JsonValue.Create(d),
            decimal dec => JsonValue.Create(dec),
            DateTime dt => JsonValue.Create(dt.ToString("O")),
            DateTimeOffset dto => JsonValue.Create(dto.ToString("O")),
            _ => JsonValue.Create(val.ToString())
        };
    }

    /// <summary>
    /// A missing or blank value falls back to the default.
    /// </summary>
    private static string ReadStr(Dictionary<string, string> cfg, string key, string def) => cfg.TryGetValue(key, out var v) && !string.IsNullOrWhiteSpace(v) ? v : def;
    /// <summary>
    /// A missing or unparsable value falls back to the default.
    /// </summary>
    private static int ReadInt(Dictionary<string, string> cfg, string key, int def) => cfg.TryGetValue(key, out var v) && int.TryParse(v, out int d) ? d : def;
    /// <summary>
    /// The default applies only when the key is missing. A present value is true only for "True",
    /// "1" or "true" in any case, so a blank value or "yes" reads as false.
    /// </summary>
    private static bool ReadBool(Dictionary<string, string> cfg, string key, bool def) { if (!cfg.TryGetValue(key, out var v)) return def; return v == "True" || v == "1" || v.Equals("true", StringComparison.OrdinalIgnoreCase); }

    /// <summary>
    /// Works like the loop's own wait, but swallows cancellation so the caller's continue returns
    /// to the while condition, which then exits.
    /// </summary>
    private async Task WaitIntervalAsync(int intervalMs, CancellationToken ct)
    {
        try { await _triggerNow.WaitAsync(intervalMs, ct); }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
    }

    /// <summary>
    /// While this manager's broker runs on the given port, it reports itself as the owner without
    /// scanning. Otherwise it scans the IPv4 table and then the IPv6 table, and returns the first
    /// row whose local port matches.
    /// </summary>
    public (bool IsOccupied, int Pid, string Name, bool IsSelf) GetPortOwner(int port)
    {
        int selfPid = Environment.ProcessId;

        if (_mqttServer != null)
        {
            if (_endpointText.EndsWith($":{port}", StringComparison.Ordinal))
            {
                return (true, selfPid, "ELVAZO-Print", true);
            }
        }

        int[] afFamilies = { 2, 23 }; // IPv4, IPv6
        foreach (int af in afFamilies)
        {
            int bufferSize = 0;
            // The first call with a null buffer only fills in the required size. The second call
            // fills the allocated buffer.
            GetExtendedTcpTable(IntPtr.Zero, ref bufferSize, false, af, 3, 0);
            if (bufferSize == 0) continue;

            IntPtr tablePtr = Marshal.AllocHGlobal(bufferSize);
            try
            {
                if (GetExtendedTcpTable(tablePtr, ref bufferSize, false, af, 3, 0) == 0)
                {
                    // The buffer starts with a 32-bit entry count, followed by fixed-size rows.
                    // The row size and field offsets depend on the address family.
                    int numEntries = Marshal.ReadInt32(tablePtr);
                    IntPtr rowPtr = IntPtr.Add(tablePtr, 4);
                    int rowSize = (af == 2) ? 24 : 56;
                    int localPortOffset = (af == 2) ? 8 : 20;
                    int pidOffset = (af == 2) ? 20 : 52;

                    for (int i = 0; i < numEntries; i++)
                    {
                        int portVal = Marshal.ReadInt32(IntPtr.Add(rowPtr, localPortOffset));
                        // The port sits in the low 16 bits in network byte order, so the two bytes
                        // are swapped. For example, 0x5B07 becomes 0x075B, which is 1883.
                        int listenPort = ((portVal & 0xFF) << 8) | ((portVal >> 8) & 0xFF);
                        if (listenPort == port)
                        {
                            int pid = Marshal.ReadInt32(IntPtr.Add(rowPtr, pidOffset));
                            string name = "Unknown";
                            // If the process has exited or cannot be opened, the name stays
                            // "Unknown".
                            try { using var p = System.Diagnostics.Process.GetProcessById(pid); name = p.ProcessName; } catch { }
                            return (true, pid, name, pid == selfPid);
                        }
                        rowPtr = IntPtr.Add(rowPtr, rowSize);
                    }
                }
            }
            finally { Marshal.FreeHGlobal(tablePtr); }
        }
        return (false, 0, "", false);
    }

    /// <summary>
    /// Tries to free the port in three steps: stop the named service when the owner's process name
    /// matches it, kill the remaining owner's process tree, then poll up to ten times every 250 ms,
    /// about 2.5 seconds, until the port is free or held by this process.
    /// </summary>
    public async Task<(bool Success, string Message)> TryFreePortForBuiltInBrokerAsync(int port)
    {
        var owner = GetPortOwner(port);
        if (!owner.IsOccupied || owner.IsSelf)
            return (true, $"Port {port} is already free for ELVAZO-Print.");
        try
        {
            if (owner.Name.Equals("mosquitto", StringComparison.OrdinalIgnoreCase))
            {
                var psi = new System.Diagnostics.ProcessStartInfo
                {
                    FileName = "sc.exe", Arguments = "stop mosquitto",
                    CreateNoWindow = true, UseShellExecute = false
                };
                using var sc = System.Diagnostics.Process.Start(psi);
                if (sc != null) await sc.WaitForExitAsync();
            }
            // Checked again because stopping the service may already have released the port. Only
            // a process that still holds it is killed.
            var recheck = GetPortOwner(port);
            if (recheck.IsOccupied && !recheck.IsSelf)
            {
                using var proc = System.Diagnostics.Process.GetProcessById(recheck.Pid);
                proc.Kill(entireProcessTree: true);
                proc.WaitForExit(2000);
            }
            for (int i = 0; i < 10; i++)
            {
                await Task.Delay(250);
                var final = GetPortOwner(port);
                if (!final.IsOccupied || final.IsSelf)
                    return (true, $"Stopped '{owner.Name}' (PID {owner.Pid}) and freed port {port} for ELVAZO-Print.");
            }
            return (false, $"'{owner.Name}' (PID {owner.Pid}) is still holding port {port}. " +
                           "If it is a protected Windows service, run ELVAZO-Print as Administrator or stop it manually.");
        }
        catch (Exception ex)
        {
            // Exceptions such as access denied while killing the process, or a process that has
            // vanished, are returned as a failure message instead of being thrown.
            return (false, $"Could not stop '{owner.Name}' (PID {owner.Pid}): {ex.Message}\n\n" +
                           "Try running ELVAZO-Print as Administrator, or switch MQTT Mode to 'Auto' or 'Client'.");
        }
    }

    // ============================================================
    // FIREWALL RULE ENTRY (ELEVATES ONLY IF THE DIRECT CALL FAILS)
    // ============================================================
    public static async Task EnsureFirewallRuleAsync(int port = 1883)
    {
        // Runs on the thread pool and swallows every error, so callers get no result. It returns
        // early when a rule with this name exists and its output contains the port number.
        // Otherwise it tries a direct add, falls back to an elevated cmd through the runas verb,
        // and also adds a rule for port 1883 when another port is used.
        await Task.Run(() =>
        {
            try
            {
                // A zero or negative port falls back to 1883.
                int activePort = port > 0 ? port : 1883;

                // 1) Check if rule exists (Fast, no elevation needed)
                try
                {
                    var checkPsi = new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = "netsh.exe",
                        Arguments = "advfirewall firewall show rule name=\"ELVAZO-MQTT\"",
                        CreateNoWindow = true,
                        UseShellExecute = false,
                        RedirectStandardOutput = true,
                        RedirectStandardError = true,
                        WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden
                    };
                    using var checkProc = System.Diagnostics.Process.Start(checkPsi);
                    if (checkProc != null)
                    {
                        string outStr = checkProc.StandardOutput.ReadToEnd();
                        checkProc.WaitForExit(3000);
                        if (checkProc.ExitCode == 0 && outStr.Contains("ELVAZO-MQTT", StringComparison.OrdinalIgnoreCase))
                        {
                            if (outStr.Contains(activePort.ToString()))
                            {
                                return;
                            }
                        }
                    }
                }
                catch { }

                // 2) Rule is missing or port changed. Prepare command.
                string addRuleCmd = $"netsh advfirewall firewall add rule name=\"ELVAZO-MQTT\" dir=in action=allow protocol=TCP localport={activePort}";
                // These are the same add-rule arguments as the command above, but without the
                // executable name, because netsh.exe is started directly here.
                string netshArgs = $"advfirewall firewall add rule name=\"ELVAZO-MQTT\" dir=in action=allow protocol=TCP localport={activePort}";

                bool hasAdminRights = false;
                try
                {
                    var directPsi = new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = "netsh.exe",
                        Arguments = netshArgs,
                        CreateNoWindow = true,
                        UseShellExecute = false,
                        WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden
                    };
                    using var directProc = System.Diagnostics.Process.Start(directPsi);
                    if (directProc != null)
                    {
                        directProc.WaitForExit(4000);
                        // Exit code 0 from the direct add is the only sign that the rule was
                        // created without elevation.
                        if (directProc.ExitCode == 0) hasAdminRights = true;
                    }
                }
                catch { }

                try
                {
                    var batPaths = new List<string>
                    {
                        AppDomain.CurrentDomain.BaseDirectory,
                        @"D:\ELVAZO-Print"
                    };

                    foreach (var dir in batPaths)
                    {
                        if (System.IO.Directory.Exists(dir))
                        {
                            string batPath = System.IO.Path.Combine(dir, "exec_elevated.bat");
                            // Writes the add-rule command into a batch file in each listed
                            // directory that exists, overwriting any earlier content.
                            System.IO.File.WriteAllText(batPath, addRuleCmd + Environment.NewLine);
                        }
                    }
                }
                catch { }

                if (!hasAdminRights)
                {
                    try
                    {
                        string adminCmd = $"/c {addRuleCmd}";
                        var psiAdmin = new System.Diagnostics.ProcessStartInfo
                        {
                            FileName = "cmd.exe",
                            Arguments = adminCmd,
                            CreateNoWindow = true,
                            UseShellExecute = true,
                            Verb = "runas",
                            WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden
                        };
                        using var pAdmin = System.Diagnostics.Process.Start(psiAdmin);
                        pAdmin?.WaitForExit(5000);
                    }
                    catch { }
                }

                // The extra rule for port 1883 uses the direct netsh call only, without elevation.
                if (activePort != 1883)
                {
                    try
                    {
                        var defaultPortPsi = new System.Diagnostics.ProcessStartInfo
                        {
                            FileName = "netsh.exe",
                            Arguments = "advfirewall firewall add rule name=\"ELVAZO-MQTT\" dir=in action=allow protocol=TCP localport=1883",
                            CreateNoWindow = true,
                            UseShellExecute = false,
                            WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden
                        };
                        using var defaultPortProc = System.Diagnostics.Process.Start(defaultPortPsi);
                        defaultPortProc?.WaitForExit(3000);
                    }
                    catch { }
                }
            }
            catch { }
        });
    }

    /// <summary>
    /// Allows only letters, digits and underscore, and at least one character. For example,
    /// "elvalor_2" passes and "my-db" does not.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"^[A-Za-z0-9_]+$")]
    private static partial System.Text.RegularExpressions.Regex SafeSqlIdent();

    /// <summary>
    /// The key must be quoted and contain no quote characters. The value is matched lazily up to
    /// the first comma or closing brace, with surrounding spaces allowed.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex("\"(?<key>[^\"]+)\"\\s*:\\s*(?<val>.*?(?=\\s*[,}]))")]
    private static partial System.Text.RegularExpressions.Regex LenientFieldRegex();
}
