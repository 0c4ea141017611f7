/*
 * Plain data holders for the MQTT status display. MqttStatusSnapshot carries the overall state,
 * endpoint, counters, web status and a list of MqttLinePreview rows. Each row holds one line's
 * readings as preformatted text.
 */
using System.Collections.Generic;
using System.Net.Http;
using System.Net.WebSockets;
using System.Text.Json;
using Microsoft.Data.SqlClient;
using MQTTnet;
using MQTTnet.Protocol;
using MQTTnet.Server;
using MQTTnet.Packets;

namespace EltaTo.Services
{
    /// <summary>
    /// Every value is text, so rows can be shown without further formatting. Unset fields default
    /// to empty, OFF or OK.
    /// </summary>
    public sealed class MqttLinePreview
    {
        public string ControllerID { get; set; } = "";
        public string Line { get; set; } = "";
        public string StatusText { get; set; } = "OFF";
        public string SpoolID { get; set; } = "";
        public string Metal { get; set; } = "";
        public string Dia { get; set; } = "";
        public string Speed { get; set; } = "";
        public string Length { get; set; } = "";
        public string PinholeTotal { get; set; } = "";
        public string Alarms { get; set; } = "OK";
        public string Updated { get; set; } = "";
    }

    public sealed class MqttStatusSnapshot
    {
        /// <summary>
        /// The defaults describe a disabled, idle service that has never published and has no
        /// error.
        /// </summary>
        public string StateText { get; set; } = "Disabled";
        public string StateColorHex { get; set; } = "#7F8C8D";
        public string ActiveModeText { get; set; } = "Idle";
        public string EndpointText { get; set; } = "--";
        public string LastPublishText { get; set; } = "Never";
        public string WebStatusText { get; set; } = "Disabled";
        public string WebUrl { get; set; } = "";
        public int LinesCount { get; set; }
        public long MessagesSent { get; set; }
        public long MessagesReceived { get; set; }
        public bool IsListenOnly { get; set; }
        public string LastError { get; set; } = "None";
        /// <summary>
        /// This starts as an empty list, so readers can enumerate it without a null check.
        /// </summary>
        public List<MqttLinePreview> PreviewRows { get; set; } = new List<MqttLinePreview>();
    }
}
