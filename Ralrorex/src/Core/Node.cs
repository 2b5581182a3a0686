using NLog;
using Ralrorex.HAL;
using System;
using System.Collections;
using System.Collections.Generic;

namespace Ralrorex.Core
{
    /// <summary>
    /// The device node.
    /// </summary>
    public class Node : IEquatable<Node>
    {
        /// <summary>
        /// Counts consecutive reports of Connected = false. Any true report resets it to 0.
        /// </summary>
        private int disconnectedCount = 0;
        private string name;
        private int number;
        private byte[] hWPID;
        private string description;
        private PowerState power;
        private int value;
        private bool connected;
        private Device connectedDevice;
        private int calibratedMin;
        private int calibratedMax;
        private int powerConsumption;
        private bool discovered;
        private Dictionary<int, NodePushButton> buttons;
        private bool disconnectionReported;
        private int fadeTime;
        private bool wait;

        /// <summary>
        /// Node id in database.
        /// </summary>
        public int Id { get; internal set; }

        /// <summary>
        /// Indicates if changes in properties should not be automatically saved to database.
        /// </summary>
        public bool PreventAutoSave { get; set; }

        /// <summary>
        /// Type of the device on node.
        /// </summary>
        public NodeType Type { get; set; }

        /// <summary>
        /// Device hwpid.
        /// When hwpid is changed HWPIDChanged event is raised.
        /// </summary>
        public byte[] HWPID 
        { 
            get
            {
                return hWPID;
            }
            set
            {
                // This is a reference comparison, so a new array with equal bytes is still
                // processed. The stored value always has exactly two bytes: null or shorter input
                // becomes zeros, and longer input keeps its first two bytes. The bytes then
                // overwrite Type, and the bridge types also set ConnectedDevice to LIGHT.
                if (hWPID != value)
                {
                    if (value == null)
                        hWPID = new byte[2];
                    else if(value.Length < 2)
                        hWPID = new byte[2];
                    else if (value.Length > 2)
                        hWPID = new byte[] { value[0], value[1] };
                    else
                        hWPID = value;
                    
                    if(hWPID[0] == 0 && hWPID[1] == 0)
                        Type = NodeType.UNKNOWN;
                    else if(hWPID[0] == 0x0F && hWPID[1] == 0x6E)
                        Type = NodeType.Ralrorex_PowerSwitch;
                    else if(hWPID[0] == 0x04 && hWPID[1] == 0x08)
                    {
                        Type = NodeType.Microrisc_DaliBridge;
                        ConnectedDevice = Device.LIGHT;
                    }
                    else if (hWPID[0] == 0x1F && hWPID[1] == 0x6E)
                        Type = NodeType.Ralrorex_Luxmeter;
                    else if(hWPID[0] == 0x2F && hWPID[1] == 0x6E)
                    {
                        Type = NodeType.Ralrorex_DaliBridge;
                        ConnectedDevice = Device.LIGHT;
                    }
                    else if(hWPID[0] == 0x3F && hWPID[1] == 0x6E)
                        Type = NodeType.Ralrorex_PushButton;
                    else
                        Type = NodeType.UNKNOWN;

                    // This is raised after Type is updated, so handlers see the type that matches
                    // the new bytes.
                    HWPIDChanged?.Invoke(this);
                }
            }
        }

        /// <summary>
        /// Name of node instance.
        /// When the Name is changed NameChanged event is raised.
        /// </summary>
        public string Name { get => name;
            set
            {
                if(name != value)
                {
                    name = value;
                    NameChanged?.Invoke(this);
                }
            }  
        }

        /// <summary>
        /// Number identifying device in RALROREX system.
        /// </summary>
        public int Number
        {
            get => number;
            set
            {
                if(number != value)
                {
                    number = value;
                    NumberChanged?.Invoke(this);
                }
            }
        }

        /// <summary>
        /// Description text of node instance.
        /// When the description is changed DescriptionChanged event is raised.
        /// </summary>
        public string Description { get => description;
            set
            {
                if(description != value)
                {
                    description = value;
                    DescriptionChanged?.Invoke(this);
                }
            }          
        }

        public int FadeTime
        {
            get => fadeTime;
            set
            {
                if(fadeTime != value)
                {
                    fadeTime = value;
                    FadeTimeChanged?.Invoke(this);
                }
            }
        }

        /// <summary>
        /// Power switch state of the device.
        /// When the status is changed PowerChanged event is raised.
        /// </summary>
        public PowerState Power { get => power;
            set
            {
                if(power != value)
                {
                    power = value;
                    PowerChanged?.Invoke(this);
                }
            }       
        }

        /// <summary>
        /// Value sent from device. When device is luxmeter the value is raw value.
        /// When the value is changed ValueChanged event is raised.
        /// </summary>
        public int Value
        {
            get
            {
                // Reads of a luxmeter return the calibrated lux, while the setter stores the raw
                // reading, so a value read back can differ from the one written.
                if (Type == NodeType.Ralrorex_Luxmeter)
                    return LuxValue();
                else
                    return value;
            }
            set
            {
                if (this.value != value)
                {
                    this.value = value;

                    // For bridges, a value of 0 or less is stored as 10 after the change check.
                    // Setting 0 again therefore differs from the stored 10 and raises ValueChanged
                    // again.
                    if(this.value <= 0)
                    {
                        if (Type == NodeType.Microrisc_DaliBridge || Type == NodeType.Ralrorex_DaliBridge)
                        {
                            this.value = 10;
                        }
                    }
                    ValueChanged?.Invoke(this);
                }
            }
        }

        /// <summary>
        /// Indicates if the device is connected to gateway.
        /// When status is changed ConnectedChanged event is raised.
        /// </summary>
        public bool Connected
        {
            get => connected;
            internal set
            {
                // ConnectedChanged fires only while a disconnection is reported. A drop before
                // confirmation raises nothing, and reconnecting after a confirmed drop fires it
                // before the flag is reset below.
                if (Connected != value)
                {
                    connected = value;
                    if(disconnectionReported)
                        ConnectedChanged?.Invoke(this);
                }

                if(value)
                {
                    disconnectedCount = 0;
                    disconnectionReported = false;
                }
                else
                {
                    // The unary plus makes this a plain assignment of the incremented count.
                    disconnectedCount = + System.Math.Min(int.MaxValue, disconnectedCount + 1);
                    // Raised once per outage, when the count reaches Gateway.ErrorTimeout. With
                    // ErrorTimeout 3, the third consecutive false raises it and later ones do not.
                    if (DisconnectionConfirmed)
                    {
                        if (!disconnectionReported)
                        {
                            disconnectionReported = true;
                            DisconnectedConfirmed?.Invoke(this); //raise disconnection report
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Device type.
        /// When device type is changed DeviceChanged event is raised.
        /// </summary>
        public Device ConnectedDevice
        {
            get => connectedDevice;
            set
            {
                if (connectedDevice != value)
                {
                    connectedDevice = value;
                    DeviceChanged?.Invoke(this);
                }

            }
        }

        /// <summary>
        /// Minimum calibrated lux value.
        /// </summary>
        public int CalibratedMin
        {
            get => calibratedMin;
            set
            {
                if(calibratedMin != value)
                {
                    calibratedMin = value;
                    CalibrationChanged?.Invoke(this);
                }

            }
        }

        /// <summary>
        /// Indicates if calibration of luxmeter was performed.
        /// </summary>
        public bool IsCalibrated
        {
            // This is the same range check LuxValue uses, limited to luxmeters. The constructors'
            // -1 defaults fail it until calibration values are set.
            get => (calibratedMin >= 0) && (calibratedMax >= 0) && (RealMin >= 0) && (RealMax >= 0) && (RealMin < RealMax) && (CalibratedMin < calibratedMax) && Type == NodeType.Ralrorex_Luxmeter;
        }

        /// <summary>
        /// Name of device gateway.
        /// </summary>
        public string GatewayName
        {
            // Needs a non-null Gateway; otherwise this throws NullReferenceException.
            get { return Gateway.Name; }
        }

        /// <summary>
        /// Gateway.
        /// </summary>
        public Gateway Gateway { get; set; }

        public bool DisconnectionConfirmed
        {
            // Needs a non-null Gateway, since the threshold comes from Gateway.ErrorTimeout.
            get => disconnectedCount >= Gateway.ErrorTimeout;
        }

        public int DisconnectedCount
        {
            get => disconnectedCount;
        }

        /// <summary>
        /// Indicates whether node is bonded.
        /// </summary>
        public bool Bonded { get; set; } = true;

        /// <summary>
        /// Power consumption of the device.
        /// When the power consumption is changed PowerConsumptionChanged event is raised.
        /// </summary>
        public int PowerConsumption
        {
            get => powerConsumption;
            set
            {
                if (powerConsumption != value)
                {
                    powerConsumption = value;
                    PowerConsumptionChanged?.Invoke(this);
                }
            }
        }

        /// <summary>
        /// Indicates if the device has been discovered by discovery mechanism.
        /// </summary>
        public bool Discovered
        {
            get => discovered;
            set
            {
                if(discovered != value)
                {
                    discovered = value;
                    DiscoveredChanged?.Invoke(this);
                }
            }
        }

        /// <summary>
        /// Indicates if acknowledgement is required during device configuration from RALROREX.
        /// </summary>
        public bool SendACK { get; set; }
        /// <summary>
        /// Indicated whether value of connected device can be set.
        /// </summary>
        public bool CanSetValue { get => Type == NodeType.Microrisc_DaliBridge || Type == NodeType.Ralrorex_DaliBridge; }
        /// <summary>
        /// Indicates whether, power state of connected device can be set.
        /// </summary>
        public bool CanSetPower { get => Type == NodeType.Microrisc_DaliBridge || Type == NodeType.Ralrorex_DaliBridge || Type == NodeType.Ralrorex_PowerSwitch; }

        /// <summary>
        /// Maximum calibrated lux value.
        /// </summary>
        public int CalibratedMax
        {
            get => calibratedMax;
            set
            {
                if (calibratedMax != value)
                {
                    calibratedMax = value;
                    CalibrationChanged?.Invoke(this);
                }

            }
        }

        /// <summary>
        /// Minimum real lux value.
        /// </summary>
        public int RealMin { get; set; }

        /// <summary>
        /// Maximum real lux value.
        /// </summary>
        public int RealMax { get; set; }
        /// <summary>
        /// Time interval after which device is considered to be disconnected.
        /// </summary>
        public int ConnectionTimeout { get; set; }

        /// <summary>
        /// GUID for tracking device messages.
        /// </summary>
        public Guid Guid { get; internal set; }

        /// <summary>
        /// Indicates whether node has sent a message to device and is waiting for response.
        /// </summary>
        public bool WaitingResponse { get; internal set; }

        public bool Wait
        {
            get => wait;
            internal set
            {
                if(wait != value)
                {
                    wait = value;
                    WaitChanged?.Invoke(this);
                }

            }
        }

        public Dictionary<int, NodePushButton> Buttons
        {
            get => buttons;
        }

        /// <summary>
        /// Raised when the name is changed.
        /// </summary>
        public event Action<Node> NameChanged;
        /// <summary>
        /// Raised when the number is changed.
        /// </summary>
        public event Action<Node> NumberChanged;
        /// <summary>
        /// Raised when the device is changed.
        /// </summary>
        public event Action<Node> DeviceChanged;
        /// <summary>
        /// Raised when hwpid is changed.
        /// </summary>
        public event Action<Node> HWPIDChanged;
        /// <summary>
        /// Raised when the description is changed.
        /// </summary>
        public event Action<Node> DescriptionChanged;
        /// <summary>
        /// Raised when running state is changed.
        /// </summary>
        public event Action<Node> PowerChanged;
        /// <summary>
        /// Raised when value is changed.
        /// </summary>
        public event Action<Node> ValueChanged;
        /// <summary>
        /// Raised when the device is connected to gateway or disconnected (after confirmation).
        /// </summary>
        public event Action<Node> ConnectedChanged;
        /// <summary>
        /// Raised when the gateway is changed.
        /// </summary>
        public event Action<Node> GatewayChanged;
        /// <summary>
        /// Raised when the power consumption is changed.
        /// </summary>
        public event Action<Node> PowerConsumptionChanged;
        /// <summary>
        /// Raised when discovered state is changed.
        /// </summary>
        public event Action<Node> DiscoveredChanged;
        /// <summary>
        /// Raised when power has been loaded from hal
        /// </summary>
        public event Action<Node> PowerLoaded;
        /// <summary>
        /// Raised when connected has been loaded from hal
        /// </summary>
        public event Action<Node> ConnectedLoaded;
        /// <summary>
        /// Raised when value has been loaded from hal
        /// </summary>
        public event Action<Node> ValueLoaded;
        /// <summary>
        /// Raised when hwpid has been loaded from hal
        /// </summary>
        public event Action<Node> HWPIDLoaded;
        /// <summary>
        /// Raised when calibration has been changed after confirmation
        /// </summary>
        public event Action<Node> CalibrationChanged;
        /// <summary>
        /// Raised when an action of a push button is triggered.
        /// </summary>
        public event Action<NodePushButton> ButtonActionRaised;

        /// <summary>
        /// Raised when fade time is changed.
        /// </summary>
        public event Action<Node> FadeTimeChanged;
        public event Action<Node> WaitChanged;
        public event Action<Node> DisconnectedConfirmed;

        private Logger logger = LogManager.GetCurrentClassLogger();



        /// <summary>
        /// Initializes a new instance of <see cref="Node"/> class.
        /// </summary>
        /// <param name="name">Name of node.</param>
        /// <param name="type">Type of device.</param>
        /// <param name="number">Number of device.</param>
        public Node(string name, NodeType type, int number, Gateway gateway)
        {
            // Only push-button nodes get entries in buttons; every other type keeps it empty.
            buttons = new Dictionary<int, NodePushButton>();
            Type = type;
            switch (type)
            {
                case NodeType.UNKNOWN:
                    hWPID = new byte[2];
                    
                    break;
                case NodeType.Ralrorex_Luxmeter:
                    hWPID = new byte[] { 0x1F, 0x6E };
                    
                    break;
                case NodeType.Ralrorex_PowerSwitch:
                    hWPID = new byte[] { 0x0F, 0x6E };
                   
                    break;
                case NodeType.Ralrorex_DaliBridge:
                    hWPID = new byte[] { 0x2F, 0x6E };
                   
                    break;
                case NodeType.Ralrorex_PushButton:
                    hWPID = new byte[] { 0x3F, 0x6E };
                    // Indices 0 to 4 correspond to bits 1 to 5 of the value in RaiseActions.
                    for(int i = 0; i < 5; i++)
                    {
                        var nextAction = new NodePushButton(this, i);
                        buttons.Add(i, nextAction);
                    }
                    break;
                case NodeType.Microrisc_DaliBridge:
                    hWPID = new byte[] { 0x04, 0x08 };
                   
                    break;
            }

            this.name = name;
            this.number = number;

            // A new node starts ON at 100. Calibration of -1 leaves LuxValue returning the raw
            // reading.
            power = PowerState.ON;
            value = 100;
            this.Description = "";

            this.Gateway = gateway;
            ConnectionTimeout = 20;
            ConnectedDevice = Device.UNKNOWN;

            calibratedMin = -1;
            calibratedMax = -1;
            
        }

        /// <summary>
        /// Initializes a new instance of <see cref="Node"/> class.
        /// </summary>
        /// <param name="id">Node id in database.</param>
        /// <param name="name">Name of node.</param>
        /// <param name="type">Type of device.</param>
        /// <param name="number">Number of device.</param>
        public Node(int id, NodeType type, string name, int number, Gateway gateway)
        {
            buttons = new Dictionary<int, NodePushButton>();
            Id = id;
            Type = type;
            switch (type)
            {
                case NodeType.UNKNOWN:
                    hWPID = new byte[2];                  
                    break;
                case NodeType.Ralrorex_Luxmeter:
                    hWPID = new byte[] { 0x1F, 0x6E };                  
                    break;
                case NodeType.Ralrorex_PowerSwitch:
                    hWPID = new byte[] { 0x0F, 0x6E };                   
                    break;
                case NodeType.Ralrorex_DaliBridge:
                    hWPID = new byte[] { 0x2F, 0x6E };                   
                    break;
                case NodeType.Ralrorex_PushButton:
                    hWPID = new byte[] { 0x3F, 0x6E };
                    for (int i = 0; i < 5; i++)
                    {
                        var nextAction = new NodePushButton(this, i);
                        buttons.Add(i, nextAction);
                    }
                    break;
                case NodeType.Microrisc_DaliBridge:
                    hWPID = new byte[] { 0x04, 0x08 };                    
                    break;
            }

            this.name = name;
            this.number = number;

            power = PowerState.ON;
            value = 100;

            description = "";
            this.Gateway = gateway;
            ConnectionTimeout = 20;
            ConnectedDevice = Device.UNKNOWN;

            calibratedMin = -1;
            calibratedMax = -1; 
            
        }

        /// <summary>
        /// Initializes a new instance of <see cref="Node"/> class loaded from database.
        /// </summary>
        /// <param name="id">Node id in database.</param>
        /// <param name="hwpid">Hardware package identification.</param>
        /// <param name="type">Type of device.</param>
        /// <param name="name">Name of node.</param>
        /// <param name="number">Number of node.</param>
        /// <param name="gateway">Gateway of node.</param>
        public Node(int id, string hwpid, NodeType type, string name, int number, Gateway gateway, string description, int connectionTimeout, Device connectedDevice, int value)
        {
            buttons = new Dictionary<int, NodePushButton>();
            Id = id;
            Type = type;

            // A dotted hwpid such as "AB.CD" becomes "ABCD". Only the first four hex characters
            // are used, and a shorter non-empty string makes Substring throw
            // ArgumentOutOfRangeException.
            if (hwpid != null && hwpid.Contains('.'))
            {
                hwpid = hwpid.Replace(".", "");
            }

            if(string.IsNullOrEmpty(hwpid))
            {
                // The HWPID setter re-derives Type from the bytes, overriding the type argument.
                // The check below therefore tests the derived Type.
                HWPID = new byte[2];
            }
            else
            {
                HWPID = HexConverter.HexStringToByteArray(hwpid.Substring(0, 4));
            }

            if (Type == NodeType.Microrisc_DaliBridge || Type == NodeType.Ralrorex_DaliBridge)
            {
                ConnectedDevice = Device.LIGHT;
            }

            this.name = name;
            this.number = number;
            power = PowerState.ON;
            this.value = value;

            this.description = description;

            this.Gateway = gateway;
            ConnectionTimeout = 20;
            // Assigned last and to the field, so the stored device wins over the LIGHT set above
            // and DeviceChanged is not raised. Calibration stays 0 rather than -1 here; with min
            // not below max, IsCalibrated is false.
            this.connectedDevice = connectedDevice;

        }

        /// <summary>
        /// Maps the raw reading linearly from RealMin..RealMax onto calibratedMin..calibratedMax,
        /// then clamps the result to 0..2001. For example, Real 0–1000 and calibrated 0–2000 turn
        /// raw 250 into 500, and raw 1200 gives 2400, which clamps to 2001.
        /// </summary>
        private int LuxValue()
        {
            //checks if device is luxmeter and calibration values are set (-1 means uninitialized)
            if (calibratedMin >= 0 && calibratedMax >= 0 && RealMin >= 0 && RealMax >= 0 && RealMin < RealMax && CalibratedMin < calibratedMax)
            {
                int calibratedValue = Convert.ToInt32((double)(calibratedMax - calibratedMin) / (RealMax - RealMin) * (value - RealMin) + calibratedMin);

                if (calibratedValue >= 0)
                {
                    if(calibratedValue > 2001)
                    {
                        return 2001;
                    }
                    return calibratedValue;
                }
                else
                    return 0;
            }
            return value;
        }

        /// <summary>
        /// Loads data from hal.
        /// </summary>
        /// <param name="connected">Node connected to gateway.</param>
        public void LoadFromHAL(bool connected)
        {
            // Unlike the other overloads, this one is not gated by WaitingResponse; it always
            // applies the state and clears the flag.
            Connected = connected;
            WaitingResponse = false;
            ConnectedLoaded?.Invoke(this);
        }

        /// <summary>
        /// Loads data from hal.
        /// </summary>
        /// <param name="hwpid">Hwpid of device.</param>
        public void LoadFromHAL(byte[] hwpid)
        {
            // A reply is ignored unless a request is outstanding. Each accepted reply gets a fresh
            // Guid.
            if(WaitingResponse)
            {
                HWPID = hwpid;
                WaitingResponse = false;

                Guid = Guid.NewGuid();

                Connected = true;
                ConnectedLoaded?.Invoke(this);
            }
            
        }

        /// <summary>
        /// Loads data from hal.
        /// </summary>
        /// <param name="connected">Node connected to gateway.</param>
        /// <param name="power">Power state of device.</param>
        public void LoadFromHAL(bool connected, PowerState power)
        {
            if (WaitingResponse)
            {
                Connected = connected;
                Power = power;
                WaitingResponse = false;

                Guid = Guid.NewGuid();

                ConnectedLoaded?.Invoke(this);
                PowerLoaded?.Invoke(this);
            }           
        }

        /// <summary>
        /// Loads data from hal.
        /// </summary>
        /// <param name="connected">Node connected to gateway.</param>
        /// <param name="power">Power state of device.</param>
        /// <param name="value">Value of device.</param>
        public void LoadFromHAL(bool connected, PowerState power, int value)
        {
            if (WaitingResponse)
            {
                Connected = connected;

                this.Power = power;

                // ValueLoaded is raised last, so a group averaging luxmeters sees both the new
                // connection state and the new value.
                this.Value = value;

                WaitingResponse = false;
                Guid = Guid.NewGuid();

                ConnectedLoaded?.Invoke(this);
                PowerLoaded?.Invoke(this);
                ValueLoaded?.Invoke(this);
            }
        }

        public void RaisePowerLoaded()
        {
            PowerLoaded?.Invoke(this);
        }

        /// <summary>
        /// Raises actions registered on buttons based on node's binary value.
        /// </summary>
        public void RaiseActions()
        {
            // The raw value is read as a bit mask. Bit 0 is ignored and bits 1 to 5 trigger
            // buttons 0 to 4; for example, 6 triggers buttons 0 and 1. Values above 255 make
            // Convert.ToByte throw OverflowException.
            if (value > 1)
            {
                BitArray bits = new BitArray(new byte[] { Convert.ToByte(value) });
                for (int i = 0; i < 5; i++)
                {
                    if(bits[i + 1])
                    {
                        if(buttons.ContainsKey(i))
                        {
                            ButtonActionRaised?.Invoke(buttons[i]);
                        }
                    }
                }


            }
        }

        /// <summary>
        /// Returns json string with node data.
        /// </summary>
        /// <param name="level">Indentation level.</param>
        public string ToJson(int level)
        {
            return "";
        }

        /// <summary>
        /// Implements <see cref="IEquatable"/> interface.
        /// </summary>
        /// <param name="other">Node for comparison.</param>
        public bool Equals(Node other)
        {
            if (other == null)
                return false;

            // Nodes with equal Id are equal whatever their other fields, and List.IndexOf and
            // List.Contains rely on this.
            return other.Id == Id;
        }
    }
}
