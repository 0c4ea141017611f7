using System.Net;
using System.Net.Sockets;
using EltaTo;
using MQTTnet.Formatter;
using MQTTnet.Protocol;
using MQTTnet.Server;

namespace Program.Tests;

public class MqttClientTests
{
    [Fact]
    public async Task Client_test_reports_a_refused_password_and_speaks_mqtt_311()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();

        // A broker that speaks only MQTT 3.1.1 and checks user and password.
        using var server = new MqttServerFactory().CreateMqttServer(new MqttServerOptionsBuilder().WithDefaultEndpoint().WithDefaultEndpointPort(port).Build());
        server.ValidatingConnectionAsync += e =>
        {
            if (e.ProtocolVersion != MqttProtocolVersion.V311) e.ReasonCode = MqttConnectReasonCode.UnsupportedProtocolVersion;
            else if (e.UserName != "u" || e.Password != "p") e.ReasonCode = MqttConnectReasonCode.BadUserNameOrPassword;
            return Task.CompletedTask;
        };
        await server.StartAsync();

        var manager = new MqttBroadcastManager(null!);
        var refused = await manager.TestConnectionAsync("LabViewMqtt", "Client", "127.0.0.1", port, "u", "wrong");
        Assert.False(refused.Success, refused.Message);
        Assert.Contains("BadUserNameOrPassword", refused.Message);

        var accepted = await manager.TestConnectionAsync("LabViewMqtt", "Client", "127.0.0.1", port, "u", "p");
        Assert.True(accepted.Success, accepted.Message);
        await server.StopAsync();
    }
}
