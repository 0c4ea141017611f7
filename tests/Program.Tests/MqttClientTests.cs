/*
 * Tests the MQTT side of MqttBroadcastManager against an in-process MQTTnet broker on a free port.
 * The first test drives private methods by reflection. It connects the client, starts the web view
 * and publishes retained status and meta messages. It then polls the JSON snapshot endpoint until
 * the broker has delivered them back. The second test checks TestConnectionAsync against a broker
 * that validates protocol version and credentials.
 */
using System.Reflection;
using System.Text.Json.Nodes;
using EltaTo;
using MQTTnet.Formatter;
using MQTTnet.Protocol;
using MQTTnet.Server;

namespace Program.Tests;

public class MqttClientTests
{
    /// <summary>
    /// Finds a private instance method by name and returns its Task for awaiting; a wrong name
    /// makes GetMethod yield null and the call throws.
    /// </summary>
    static Task Call(MqttBroadcastManager manager, string method, params object[] args) =>
        (Task)typeof(MqttBroadcastManager).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(manager, args)!;

    [Fact]
    public async Task Web_view_keeps_health_and_meta_apart_from_the_lines_and_drops_an_emptied_line()
    {
        // The run loop reads its settings from SQL Server, so the test starts the client, web view and publishing itself.
        int brokerPort = LaserSplitterTests.FreePort(), webPort = LaserSplitterTests.FreePort();
        using var server = new MqttServerFactory().CreateMqttServer(new MqttServerOptionsBuilder().WithDefaultEndpoint().WithDefaultEndpointPort(brokerPort).Build());
        await server.StartAsync();
        var manager = new MqttBroadcastManager(null!);
        try
        {
            // The arguments are positional, so their order must match the private method's
            // parameter list; a mismatch fails only at Invoke, not at compile time.
            await Call(manager, "StartMqttClientAsync", "127.0.0.1", brokerPort, "", "", "elvalor", "elvalor/CTRL-C", "CTRL-C", "NI-LabVIEW", CancellationToken.None);
            // StartWebViewer is invoked without awaiting anything, and its return value is
            // discarded.
            typeof(MqttBroadcastManager).GetMethod("StartWebViewer", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(manager, new object[] { webPort, CancellationToken.None });
            var qos = MqttQualityOfServiceLevel.AtLeastOnce;
            // The topic writes line "L/01" as "L_01", while the payload keeps "L/01"; the
            // snapshot's line keys use the payload form, as in "CTRL-C::L/01".
            await Call(manager, "PublishMessageAsync", "elvalor/CTRL-C/status/L_01", "{\"ControllerID\":\"CTRL-C\",\"Line\":\"L/01\"}", true, qos);
            await Call(manager, "PublishMessageAsync", "elvalor/CTRL-C/status/L_03", "{\"ControllerID\":\"CTRL-C\",\"Line\":\"L/03\"}", true, qos);
            await Call(manager, "PublishMessageAsync", "elvalor/CTRL-C/meta", "{\"controller_id\":\"CTRL-C\",\"line_count\":1}", true, qos);
            // An empty retained payload on L_03's topic is what must remove that line from the
            // snapshot's lines.
            await Call(manager, "PublishMessageAsync", "elvalor/CTRL-C/status/L_03", "", true, qos);

            // The broker hands the messages back to the station's own subscription; the meta message comes before the emptied line.
            using var http = new HttpClient();
            JsonNode snapshot = null!;
            // Messages reach the web view asynchronously through the broker. So this polls up to
            // 50 times, 100 ms apart, about five seconds in all; the delay is the loop step and
            // runs only after a check that did not break.
            for (int i = 0; i < 50; i++, await Task.Delay(100))
            {
                snapshot = JsonNode.Parse(await http.GetStringAsync($"http://localhost:{webPort}/api/snapshot"))!;
                // L/03 was published before meta, so once meta is present L/03 has been seen; only
                // then does a missing L/03 prove it was removed rather than not yet received.
                if (snapshot["meta"]!.AsObject().Count > 0 && !snapshot["lines"]!.AsObject().ContainsKey("CTRL-C::L/03")) break;
            }
            // If polling ran out, the last snapshot is still asserted, so a timeout shows up as
            // these assertions failing.
            Assert.Equal(new[] { "CTRL-C::L/01" }, snapshot["lines"]!.AsObject().Select(p => p.Key));
            // The test publishes no health message, so this "online" entry comes from the manager
            // itself and must stay out of lines.
            Assert.Equal("online", (string?)snapshot["health"]!["CTRL-C"]!["status"]);
            Assert.Equal(1, (int?)snapshot["meta"]!["CTRL-C"]!["line_count"]);
        }
        finally { manager.Stop(); await server.StopAsync(); }
    }

    [Fact]
    public async Task Client_test_reports_a_refused_password_and_speaks_mqtt_311()
    {
        int port = LaserSplitterTests.FreePort();

        // A broker that speaks only MQTT 3.1.1 and checks user and password.
        using var server = new MqttServerFactory().CreateMqttServer(new MqttServerOptionsBuilder().WithDefaultEndpoint().WithDefaultEndpointPort(port).Build());
        server.ValidatingConnectionAsync += e =>
        {
            // Version is checked before credentials, so a client speaking any other version is
            // refused even with the right password; this is what makes the accepted case prove
            // MQTT 3.1.1.
            if (e.ProtocolVersion != MqttProtocolVersion.V311) e.ReasonCode = MqttConnectReasonCode.UnsupportedProtocolVersion;
            else if (e.UserName != "u" || e.Password != "p") e.ReasonCode = MqttConnectReasonCode.BadUserNameOrPassword;
            return Task.CompletedTask;
        };
        await server.StartAsync();

        var manager = new MqttBroadcastManager(null!);
        // With the wrong password the broker answers BadUserNameOrPassword, and that reason code's
        // name must reach the returned message.
        var refused = await manager.TestConnectionAsync("LabViewMqtt", "Client", "127.0.0.1", port, "u", "wrong");
        Assert.False(refused.Success, refused.Message);
        Assert.Contains("BadUserNameOrPassword", refused.Message);

        var accepted = await manager.TestConnectionAsync("LabViewMqtt", "Client", "127.0.0.1", port, "u", "p");
        Assert.True(accepted.Success, accepted.Message);
        await server.StopAsync();
    }
}
