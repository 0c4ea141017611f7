/*
 * Holds settings and live state for a serial splitter setup: one input port with its serial
 * options, a list of output targets and a list of micrometer nodes, plus a diagnostic report. The
 * settings classes use lowercase property names with defaults, so a new instance is already
 * usable. The two row classes raise PropertyChanged so bound views can refresh. Their setters
 * raise the event only when the value actually changes.
 */
using System;
using System.IO.Ports;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace EltaTo
{
    /// <summary>
    /// A new report means no problem: HasIssue is false, Severity is "OK", and every text field is
    /// empty.
    /// </summary>
    public class SplitterDiagnosticReport
    {
        public bool HasIssue { get; set; } = false;
        public string Severity { get; set; } = "OK";
        public string ProblemTitle { get; set; } = "";
        public string ProblemDetails { get; set; } = "";
        public string SolutionSteps { get; set; } = "";
        public string PhysicalPortsSummary { get; set; } = "";
        public string VirtualPortsSummary { get; set; } = "";
        public string GhostPortsSummary { get; set; } = "";
    }

    /// <summary>
    /// A new output is enabled, of type "COM_SERIAL", targets COM3 at 9600 baud, and has an empty
    /// id until one is assigned.
    /// </summary>
    public class SplitterOutputConfig
    {
        public string id { get; set; } = "";
        public bool enabled { get; set; } = true;
        public string type { get; set; } = "COM_SERIAL";
        public string targetPort { get; set; } = "COM3";
        public string internalPort { get; set; } = "";
        public int baudRate { get; set; } = 9600;
        public string label { get; set; } = "";
    }

    public class SplitterMicrometerNode
    {
        public int slaveId { get; set; } = 1;
        public string name { get; set; } = "Line 1 - Flat Wire";
        public double nominalX { get; set; } = 6.0;
        public double nominalY { get; set; } = 2.5;
        public bool simulated { get; set; } = false;
    }

    /// <summary>
    /// Both lists start empty rather than null, so a fresh config can be iterated without checks.
    /// </summary>
    public class LaserSplitterConfig
    {
        public string inputPort { get; set; } = "COM1";
        public int inputBaudRate { get; set; } = 9600;
        public string inputParity { get; set; } = "N";
        public int slaveId { get; set; } = 1;
        public double divisor { get; set; } = 1000.0;
        public int pollIntervalMs { get; set; } = 100;
        public bool autoStart { get; set; } = true;
        public bool simulationMode { get; set; } = false;
        
        public List<SplitterOutputConfig> outputPorts { get; set; } = new List<SplitterOutputConfig>();
        public List<SplitterMicrometerNode> micrometers { get; set; } = new List<SplitterMicrometerNode>();
    }

    /// <summary>
    /// Each setter compares before assigning, so writing the same value raises no event. X and Y
    /// also announce Area, and IsOnline and IsSimulated announce StatusText, because those two are
    /// computed from them.
    /// </summary>
    public class SplitterLiveReading : INotifyPropertyChanged
    {
        private int _slaveId;
        private string _name = "";
        private int _rawX;
        private int _rawY;
        private double _x;
        private double _y;
        private double _nominalX;
        private double _nominalY;
        private DateTime _lastUpdated;
        private bool _isOnline;
        private bool _isSimulated;

        public int SlaveId { get => _slaveId; set { if (_slaveId != value) { _slaveId = value; OnPropertyChanged(); } } }
        public string Name { get => _name; set { if (_name != value) { _name = value; OnPropertyChanged(); } } }
        public int RawX { get => _rawX; set { if (_rawX != value) { _rawX = value; OnPropertyChanged(); } } }
        public int RawY { get => _rawY; set { if (_rawY != value) { _rawY = value; OnPropertyChanged(); } } }
        
        public double X 
        { 
            get => _x; 
            set 
            { 
                // With doubles, NaN != NaN is true, so assigning NaN again raises the events each
                // time.
                if (_x != value) 
                { 
                    _x = value; 
                    OnPropertyChanged(); 
                    OnPropertyChanged(nameof(Area)); 
                } 
            } 
        }
        
        public double Y 
        { 
            get => _y; 
            set 
            { 
                if (_y != value) 
                { 
                    _y = value; 
                    OnPropertyChanged(); 
                    OnPropertyChanged(nameof(Area)); 
                } 
            } 
        }
        
        public double NominalX { get => _nominalX; set { if (_nominalX != value) { _nominalX = value; OnPropertyChanged(); } } }
        public double NominalY { get => _nominalY; set { if (_nominalY != value) { _nominalY = value; OnPropertyChanged(); } } }
        
        /// <summary>
        /// Rounded to three places on every read, e.g. X 1.2345 and Y 2 give 2.469, and X 6.0 with
        /// Y 2.5 gives 15.
        /// </summary>
        public double Area => Math.Round(X * Y, 3);
        
        public DateTime LastUpdated { get => _lastUpdated; set { if (_lastUpdated != value) { _lastUpdated = value; OnPropertyChanged(); } } }
        
        public bool IsOnline 
        { 
            get => _isOnline; 
            set 
            { 
                if (_isOnline != value) 
                { 
                    _isOnline = value; 
                    OnPropertyChanged(); 
                    OnPropertyChanged(nameof(StatusText)); 
                } 
            } 
        }
        
        public bool IsSimulated 
        { 
            get => _isSimulated; 
            set 
            { 
                if (_isSimulated != value) 
                { 
                    _isSimulated = value; 
                    OnPropertyChanged(); 
                    OnPropertyChanged(nameof(StatusText)); 
                } 
            } 
        }
        
        /// <summary>
        /// Offline always shows "WAITING", whatever IsSimulated holds.
        /// </summary>
        public string StatusText => IsOnline ? (IsSimulated ? "SIMULATED" : "LIVE") : "WAITING";

        public event PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// CallerMemberName fills in the calling property's name when a setter calls this with no
        /// argument.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string? name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }

    /// <summary>
    /// A new row starts with LiveStatus "STOPPED", PairBridge "—" and a RelayedTx count of 0.
    /// </summary>
    public class SplitterOutputRow : INotifyPropertyChanged
    {
        private string _id = "";
        private string _relayType = "";
        private string _outputPort = "";
        private string _pairBridge = "—";
        private string _baudOrProto = "";
        private string _label = "";
        private string _liveStatus = "STOPPED";
        private long _relayedTx;

        public string Id { get => _id; set { if (_id != value) { _id = value; OnPropertyChanged(); } } }
        public string RelayType { get => _relayType; set { if (_relayType != value) { _relayType = value; OnPropertyChanged(); } } }
        public string OutputPort { get => _outputPort; set { if (_outputPort != value) { _outputPort = value; OnPropertyChanged(); } } }
        public string PairBridge { get => _pairBridge; set { if (_pairBridge != value) { _pairBridge = value; OnPropertyChanged(); } } }
        public string BaudOrProto { get => _baudOrProto; set { if (_baudOrProto != value) { _baudOrProto = value; OnPropertyChanged(); } } }
        public string Label { get => _label; set { if (_label != value) { _label = value; OnPropertyChanged(); } } }
        public string LiveStatus { get => _liveStatus; set { if (_liveStatus != value) { _liveStatus = value; OnPropertyChanged(); } } }
        public long RelayedTx { get => _relayedTx; set { if (_relayedTx != value) { _relayedTx = value; OnPropertyChanged(); } } }

        public event PropertyChangedEventHandler? PropertyChanged;
        protected void OnPropertyChanged([CallerMemberName] string? name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
