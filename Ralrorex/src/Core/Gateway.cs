/*
 * Models one gateway device and its nodes: it keeps connection settings, timeouts and backups,
 * packs node state into bitmaps to send to the device, and unpacks device replies (PDATA) back
 * into node state. The outgoing methods read Nodes and set bits at positions derived from each
 * node's Number. The incoming readers check that the reply is 56 bytes long, mark the gateway
 * connected, and push values into matching nodes through LoadFromHAL. The On… methods are called
 * from outside when an operation completes; most only raise the matching event, a few first change
 * Nodes or Connected. Most property setters raise an event only when the value really changes.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Collections;
using System.Collections.Generic;
using System.Threading;

using Newtonsoft.Json;
using Microsoft.Extensions.Configuration;
using NLog;

namespace Ralrorex.Core
{
    public class Gateway
    {
        /// <summary>
        /// Shared by Name, Type, IPAddress, ConnectionTimeout and RefreshTimeout; it names no
        /// property, so handlers must re-read whatever they show. Channel and ErrorTimeout do not
        /// raise it.
        /// </summary>
        public event EventHandler PropertyChanged;
        public event EventHandler BackupLoadedFromDevice;
        public event EventHandler BackupLoadedFromDB;
        public event EventHandler BackupSavedToDevice;
        public event EventHandler BackupSavedToDB;
        public event Action<Gateway, string> BackupFailed;
        public event EventHandler RestoreFailed;
        public event EventHandler BondedNodesLoaded;
        /// <summary>
        /// Handlers receive the new state first and the gateway second.
        /// </summary>
        public event Action<bool, Gateway> ConnectedChanged;
        public event EventHandler NodeAdded;
        public event EventHandler NodeRemoved;
        public event EventHandler GatewaySavedToDB;
        public event EventHandler GetValuesFromHALSucceeded;
        public event EventHandler PingFinished;
        public event Action<bool, Node> NodeUnbonded;
        public event Action<bool, int, Gateway> AddressUnbonded;
        public event Action<bool, Node, string> NodeBonded;
        public event Action<bool> DiscoveryFinished;
        public event Action<bool, string, Gateway> ChannelChanged;
        public event Action<bool, Gateway> PushButtonStateLoaded;

        /// <summary>
        /// A fixed value of 2; none of the timeout setters here check against it.
        /// </summary>
        public int MinTimeout
        {
            get
            {
                return 2;
            }
        }

        // Unique Id 
        public int Id { get; internal set; }

        // Name
        private string name;
        public string Name
        {
            get
            {
                return name;
            }
            set
            {
                if (name != value)
                {
                    name = value;
                    PropertyChanged?.Invoke(this, new EventArgs());
                }
            }
        }

        // Type
        private GatewayType type;
        public GatewayType Type
        {
            get
            {
                return type;
            }
            set
            {
                if (type != value)
                {
                    type = value;
                    PropertyChanged?.Invoke(this, new EventArgs());
                }
            }
        }

        // DALI channel
        public int Channel { get; set; }

        // IP address
        IPAddress iPAddress;
        public IPAddress IPAddress
        {
            get
            {
                return iPAddress;
            }
            set
            {
                // Compares the string forms, so assigning a different IPAddress object for the
                // same address keeps the old object and raises nothing.
                if (iPAddress.ToString() != value.ToString())
                {
                    iPAddress = value;
                    PropertyChanged?.Invoke(this, new EventArgs());
                }
            }
        }

        // Timeout between server connections
        int connectionTimeout;
        public int ConnectionTimeout
        {
            get
            {
                return connectionTimeout;
            }
            set
            {
                if (connectionTimeout != value)
                {
                    connectionTimeout = value;
                    PropertyChanged?.Invoke(this, new EventArgs());
                }
            }
        }

        // Timeout for refresh 
        int refreshTimeout;
        // The refresh timeout as set, also while disconnected; this is what the database keeps.
        internal int StoredRefreshTimeout => refreshTimeout;
        public int RefreshTimeout
        {
            get
            {
                // While disconnected the getter reports a fixed 30 instead of the stored value.
                // Setting still updates the stored field, which StoredRefreshTimeout exposes and
                // the getter returns again once connected: stored 300 reads 30 offline, 300 after
                // reconnecting.
                if (!connected)
                {
                    return 30;
                }
                else
                {
                    return refreshTimeout;
                }
            }
            set
            {
                // Compares against the stored field, not the getter, so setting 30 while offline
                // with 300 stored does change the value and raise PropertyChanged.
                if (refreshTimeout != value)
                {
                    refreshTimeout = value;
                    PropertyChanged?.Invoke(this, new EventArgs());
                }
            }
        }

        // Timeout if error accured between server connections
        public int ErrorTimeout { get; set; }

        // Nodes assigned to the Gateway
        public List<Node> Nodes { get; set; }

        // Backup parameters
        public byte[] DataBackup { get; set; }
        public byte[] TrModuleBackup { get; set; }

        // Connected
        bool connected;
        public bool Connected
        {
            get
            {
                return connected;
            }
            set
            {
                if (value != connected)
                {
                    connected = value;

                    // Going offline marks every node disconnected before the event fires; going
                    // online leaves the node flags as they are.
                    if (!connected)
                    {
                        foreach(Node node in Nodes)
                        {
                            node.Connected = false;
                        }
                    }

                    ConnectedChanged?.Invoke(connected, this);
                }
            }
        }

        // Pinging in progress
        bool pingInProgress;
        public bool PingInProgress
        {
            get
            {
                return pingInProgress;
            }
            set
            {
                if (pingInProgress != value)
                {
                    pingInProgress = value;

                    // PingFinished fires only on the change from true to false; starting a ping
                    // raises nothing.
                    if (!pingInProgress)
                    {
                        PingFinished?.Invoke(this, new EventArgs());
                    }
                }
            }
        }

        // Has any nodes
        public bool HasNodes
        {
            get
            {
                return Nodes.Count > 0;
            }
        }

        // NODE PING LIST
        public List<Node> PingChangeBuffer { get; set; } = new List<Node>();

        // BONDED NODES BITMAP
        public BitArray BondBitmap { get; set; }

        // DISCOVERED NODES BITMAP
        public BitArray DiscoveryBitmap { get; set; }

        // Logger
        private Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Defaults: connection timeout 60, error timeout 1, refresh timeout 300. Id stays 0
        /// because only the other constructor sets it.
        /// </summary>
        public Gateway(string name, GatewayType type, int channel, IPAddress iPAddress)
        {
            this.name = name;
            this.type = type;
            this.Channel = channel;
            this.iPAddress = iPAddress;

            Nodes = new List<Node>();

            connectionTimeout = 60;
            ErrorTimeout = 1;
            refreshTimeout = 300;
        }

        /// <summary>
        /// Takes every value as given, without range checks.
        /// </summary>
        public Gateway(int id, string name, GatewayType type, int channel, IPAddress iPAddress, int connectionTimeout, int errorTimeout, int refreshTimeout)
        {
            Id = id;
            this.name = name;
            this.type = type;
            this.Channel = channel;
            this.iPAddress = iPAddress;

            Nodes = new List<Node>();

            this.connectionTimeout = connectionTimeout;
            ErrorTimeout = errorTimeout;
            this.refreshTimeout = refreshTimeout;
        }

        /// <summary>
        /// Points the node at this gateway when it has none or one with a different Id. A node
        /// already tied to a gateway with the same Id keeps that reference.
        /// </summary>
        public void AddNode(Node node)
        {
            if (node.Gateway == null)
            {
                node.Gateway = this;
            }
            else
            {
                if (node.Gateway.Id != Id)
                {
                    node.Gateway = this;
                }
            }

            Nodes.Add(node);
            // The sender is the node, not the gateway.
            NodeAdded?.Invoke(node, new EventArgs());
        }

        /// <summary>
        /// Sets state WaitingResponse for all nodes belonging to gateway
        /// </summary>
        public void SetWaitingAll()
        {
            foreach (Node n in Nodes)
            {
                // Sets the flag on every node; nothing in this class clears it.
                n.WaitingResponse = true;
            }
        }

        /// <summary>
        /// Sets state WaitingResponse for all nodes of specific type
        /// </summary>
        public void SetWaitingAll(NodeType nodeType)
        {
            foreach (Node n in Nodes.FindAll(n => n.Type == nodeType))
            {
                n.WaitingResponse = true;
            }
        }

        /// <summary>
        /// Returns Power Switch bitmap
        /// </summary>
        public BitArray GetPowerSwitchBitmap()
        {
            // 28 bytes hold 224 bits, one per address. BitArray maps bit i to byte i/8, bit i%8
            // from the least significant bit, so a switch with Number 10 that is ON sets byte 1,
            // bit 2. Switches in any other state leave their bit clear.
            BitArray bitmap = new BitArray(new byte[28]);

            foreach (Node n in Nodes.FindAll(n => n.Type == NodeType.Ralrorex_PowerSwitch))
            {
                bitmap[n.Number] = n.Power == PowerState.ON ? true : false;
            }

            return bitmap;
        }

        /// <summary>
        /// Returns Dali Bridge bitmap
        /// </summary>
        public Dictionary<int, BitArray> GetDaliBridgeBitmaps()
        {
            Dictionary<int, BitArray> bitmaps = new Dictionary<int, BitArray>();

            // Bridges split into two banks of 56. Numbers 0–55 go under key 0; numbers from 56 up
            // go under key 1, rebased by 56. A key is added only when its bank has at least one
            // bridge.
            List<Node> daliBridgesFirst = Nodes.FindAll(n => n.Type == NodeType.Ralrorex_DaliBridge && n.Number < 56);
            List<Node> daliBridgesSecond = Nodes.FindAll(n => n.Type == NodeType.Ralrorex_DaliBridge && n.Number > 55);

            if (daliBridgesFirst.Count > 0)
            {
                // Four bits per bridge: 56 × 4 = 224 bits, which fill the 28 bytes.
                BitArray bitmap = new BitArray(new byte[28]);
                foreach (Node n in daliBridgesFirst)
                {
                    // The level is in tens: OFF gives 0, otherwise Value / 10 with integer
                    // division, and only its low four bits are copied. For example, Number 3 with
                    // Value 75 gives 7 (0111), so bits 12, 13 and 14 are set and bit 15 stays
                    // clear.
                    int value = n.Power == PowerState.OFF ? 0 : n.Value / 10;
                    BitArray valueBits = new BitArray(new byte[] { Convert.ToByte(value) });

                    bitmap[n.Number * 4 + 0] = valueBits[0];
                    bitmap[n.Number * 4 + 1] = valueBits[1];
                    bitmap[n.Number * 4 + 2] = valueBits[2];
                    bitmap[n.Number * 4 + 3] = valueBits[3];
                }
                bitmaps.Add(0, bitmap);
            }

            if (daliBridgesSecond.Count > 0)
            {
                BitArray bitmap = new BitArray(new byte[28]);
                foreach (Node n in daliBridgesSecond)
                {
                    int value = n.Power == PowerState.OFF ? 0 : n.Value / 10;
                    BitArray valueBits = new BitArray(new byte[] { Convert.ToByte(value) });

                    // Rebased for the second bank, so Number 60 fills bits 16–19.
                    bitmap[(n.Number - 56) * 4 + 0] = valueBits[0];
                    bitmap[(n.Number - 56) * 4 + 1] = valueBits[1];
                    bitmap[(n.Number - 56) * 4 + 2] = valueBits[2];
                    bitmap[(n.Number - 56) * 4 + 3] = valueBits[3];
                }
                bitmaps.Add(1, bitmap);
            }

            return bitmaps;
        }

        /// <summary>
        /// Returns Dali Bridge fade value bitmap
        /// </summary>
        public Dictionary<int, BitArray> GetDaliBridgeFadeBitmaps()
        {
            Dictionary<int, BitArray> bitmaps = new Dictionary<int, BitArray>();

            List<Node> daliBridgesFirst = Nodes.FindAll(n => n.Type == NodeType.Ralrorex_DaliBridge && n.Number < 56);
            List<Node> daliBridgesSecond = Nodes.FindAll(n => n.Type == NodeType.Ralrorex_DaliBridge && n.Number > 55);

            if (daliBridgesFirst.Count > 0)
            {
                BitArray bitmap = new BitArray(new byte[28]);
                foreach (Node n in daliBridgesFirst)
                {
                    // Clamped to 0–15 so the fade time fits the four bits exactly; the level map
                    // above has no such clamp.
                    int value = Math.Max(0, Math.Min(15, n.FadeTime));
                    BitArray valueBits = new BitArray(new byte[] { Convert.ToByte(value) });
                    bitmap[n.Number * 4 + 0] = valueBits[0];
                    bitmap[n.Number * 4 + 1] = valueBits[1];
                    bitmap[n.Number * 4 + 2] = valueBits[2];
                    bitmap[n.Number * 4 + 3] = valueBits[3];
                }
                bitmaps.Add(0, bitmap);
            }

            if (daliBridgesSecond.Count > 0)
            {
                BitArray bitmap = new BitArray(new byte[28]);
                foreach (Node n in daliBridgesSecond)
                {
                    int value = Math.Max(0, Math.Min(15, n.FadeTime));
                    BitArray valueBits = new BitArray(new byte[] { Convert.ToByte(value) });
                    bitmap[(n.Number - 56) * 4 + 0] = valueBits[0];
                    bitmap[(n.Number - 56) * 4 + 1] = valueBits[1];
                    bitmap[(n.Number - 56) * 4 + 2] = valueBits[2];
                    bitmap[(n.Number - 56) * 4 + 3] = valueBits[3];
                }
                bitmaps.Add(1, bitmap);
            }

            return bitmaps;
        }

        /// <summary>
        /// Returns DALI commands bitmaps
        /// </summary>
        /// <param name="group">Group to be turned on</param>
        /// <returns>DALI commands bitmaps</returns>
        public List<BitArray> GetDaliBitmap(Group group)
        {
            // Only Microrisc DALI bridges that also belong to the group, matched by Id, set a bit,
            // at index Number in a 240-bit map (30 bytes). If none match, the list is empty.
            List<BitArray> bitmaps = new List<BitArray>();

            int bridgeCount = 0;
            foreach (Node n in Nodes.FindAll(n => n.Type == NodeType.Microrisc_DaliBridge))
            {
                if (group.Nodes.FindIndex(n2 => n2.Id == n.Id) >= 0)
                {
                    // Opens a fresh bitmap at the 1st, 27th, 53rd … matching bridge, so each holds
                    // at most 26 set bits. For example, 27 matching bridges produce two bitmaps
                    // with 26 bits and 1 bit set.
                    if (bridgeCount % 26 == 0)
                    {
                        bitmaps.Add(new BitArray(new byte[30]));
                    }

                    bitmaps.Last()[n.Number] = true;

                    bridgeCount++;
                }
            }

            return bitmaps;
        }

        /// <summary>
        /// Returns DALI commands bitmaps
        /// </summary>
        /// <param name="nodes">Nodes to be turned on</param>
        /// <returns>DALI commands bitmaps</returns>
        public List<BitArray> GetDaliBitmap(List<Node> nodes)
        {
            // Same packing as the group overload, but membership comes from the given list,
            // matched by Id.
            List<BitArray> bitmaps = new List<BitArray>();

            int bridgeCount = 0;
            foreach (Node n in Nodes.FindAll(n => n.Type == NodeType.Microrisc_DaliBridge))
            {
                if (nodes.FindIndex(n2 => n2.Id == n.Id) >= 0)
                {
                    if (bridgeCount % 26 == 0)
                    {
                        bitmaps.Add(new BitArray(new byte[30]));
                    }

                    bitmaps.Last()[n.Number] = true;

                    bridgeCount++;
                }
            }

            return bitmaps;
        }

        /// <summary>
        /// Gets bonded nodes from bitmap
        /// </summary>
        public List<int> LoadBondedNodesForUnbond(byte[] PDATA)
        {
            // Reads PDATA as one bit per address of devices bonded on the gateway. Every node is
            // first marked unbonded; then each set bit either marks the node with that Number
            // bonded or, if no node has that Number, adds the address to the result. Bit 0 is
            // never read, and the scan stops at 238 or at the end of the bitmap.
            List<int> result = new List<int>();

            BitArray nodeBitmap = new BitArray(PDATA);
            // Kept as its own BitArray in BondBitmap for later use outside this method.
            BondBitmap = (new BitArray(PDATA));

            foreach (Node node in Nodes)
            {
                node.Bonded = false;
            }
            for (int i = 1; i < Math.Min(nodeBitmap.Length, 239); i++)
            {
                if (nodeBitmap[i])
                {
                    Node node = Nodes.Find(n => n.Number == i);
                    if (node == null)
                    {
                        result.Add(i);
                    }
                    else
                    {
                        node.Bonded = true;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Loads discovered nodes from bitmap
        /// </summary>
        public void LoadDiscoveredNodes(byte[] PDATA)
        {
            BitArray nodeBitmap = new BitArray(PDATA);
            DiscoveryBitmap = (new BitArray(PDATA));

            // Unlike the bonded scan, no node is reset first: nodes whose Number lies outside
            // 1–238 or past the bitmap keep their old Discovered value. Set bits with no matching
            // node are ignored.
            for (int i = 1; i < Math.Min(nodeBitmap.Length, 239); i++)
            {
                Node node = Nodes.Find(n => n.Number == i);
                if (node != null)
                {
                    node.Discovered = nodeBitmap[i];
                }
            }
        }

        /// <summary>
        /// Parses luxmeter values from HALModule answer and writes them into nodes
        /// </summary>
        /// <param name="PDATA">Data from HAL</param>
        public void ReadLuxmeterValues(byte[] PDATA)
        {
            // Expects exactly 56 bytes, with each luxmeter's status at index Number + 1. A wrong
            // length marks every node disconnected and returns, leaving the gateway's own
            // Connected flag as it was.
            if (Type == GatewayType.Luxmeter)
            {
                if (PDATA.Length != 28 * 2)
                {
                    foreach (Node node in Nodes)
                    {
                        node.Connected = false;
                    }
                    return;
                }

                Connected = true;

                foreach (Node node in Nodes)
                {
                    if (node.Type == NodeType.Ralrorex_Luxmeter)
                    {
                        // 0 means off and 1 means booting, and both keep the node's previous
                        // Value. Any other byte is a reading multiplied by 8, so 25 loads 200 with
                        // power ON.
                        if (PDATA[node.Number + 1] == 0)
                        {
                            node.LoadFromHAL(false, PowerState.OFF, node.Value);
                        }
                        else if (PDATA[node.Number + 1] == 1)
                        {
                            node.LoadFromHAL(false, PowerState.BOOT, node.Value);
                        }
                        else
                        {
                            node.LoadFromHAL(true, PowerState.ON, Convert.ToInt32(PDATA[node.Number + 1]) * 8);
                        }
                    }
                }
            }
            else
            {
                logger.Warn("Tried read luxmeter values from non luxmeter gateway (" + Name + ")");
            }
        }

        /// <summary>
        /// Parses power switches and dali bridge values from HALModule answer and writes them into nodes
        /// </summary>
        /// <param name="PDATA">Data from HAL</param>
        public void ReadPowerSwitchValues(byte[] PDATA)
        {
            // Same 56-byte rule as the luxmeter reply, with the same effect on a wrong length.
            if (PDATA.Length != 28 * 2)
            {
                foreach (Node node in Nodes)
                {
                    node.Connected = false;
                }
                return;
            }

            Connected = true;

            byte[] psBytes = new byte[30];
            // Bytes 1–30 become a 240-bit map indexed by Number; Number 9, for example, reads
            // PDATA byte 2, bit 1.
            for (int i = 1; i < 31; i++)
            {
                psBytes[i - 1] = PDATA[i];
            }
            BitArray psBits = new BitArray(psBytes);

            List<Node> psNodes = Nodes.FindAll(n => n.Type == NodeType.Ralrorex_PowerSwitch);

            byte[] dbBytes = new byte[23];
            for (int i = 33; i < 56; i++)
            {
                dbBytes[i - 33] = PDATA[i];
            }

            // Load power switch data
            foreach (Node node in psNodes)
            {
                // Power switches take their bit and raise RaisePowerLoaded. The Microrisc DALI
                // bridges below read the same map but raise nothing.
                node.LoadFromHAL(psBits[node.Number]);
                node.RaisePowerLoaded();
            }

            List<Node> daliBridgeNodes = Nodes.FindAll(n => n.Type == NodeType.Microrisc_DaliBridge);

            foreach (Node node in daliBridgeNodes)
            {
                node.LoadFromHAL(psBits[node.Number]);
            }
        }

        /// <summary>
        /// Parses values from DALI bridges from HALModule answer and writes them into nodes
        /// </summary>
        /// <param name="PDATA">Data from HAL</param>
        public void ReadDaliBridgesValues(byte[] PDATA)
        {
            // Same 56-byte check as the other readers; a wrong length marks every node
            // disconnected and returns.
            if (PDATA.Length != 28 * 2)
            {
                foreach (Node node in Nodes)
                {
                    node.Connected = false;
                }
                return;
            }

            Connected = true;

            byte[] psBytes = new byte[30];
            // Ralrorex DALI bridges take only their on/off bit here, from the same bytes 1 to 30
            // layout used for power switches.
            for (int i = 1; i < 31; i++)
            {
                psBytes[i - 1] = PDATA[i];
            }
            BitArray psBits = new BitArray(psBytes);

            // Only Ralrorex DALI bridges are updated here; other node types are left untouched.
            List<Node> psNodes = Nodes.FindAll(n => n.Type == NodeType.Ralrorex_DaliBridge);

            byte[] dbBytes = new byte[23];
            for (int i = 33; i < 56; i++)
            {
                dbBytes[i - 33] = PDATA[i];
            }

            // Load bridge data
            foreach (Node node in psNodes)
            {
                // Each bridge takes its bit and raises RaisePowerLoaded, as power switches do in
                // ReadPowerSwitchValues.
                node.LoadFromHAL(psBits[node.Number]);
                node.RaisePowerLoaded();
            }
        }

        /// <summary>
        /// Returns first free lowest address
        /// </summary>
        public int GetLowestFreeAddress()
        {
            // Scans 1–252 for the first Number no node uses, so nodes 1, 2 and 4 give 3. If every
            // number is taken, it returns 1.
            for (int i = 1; i < 253; i++)
            {
                if (Nodes.FindIndex(n => n.Number == i) < 0)
                {
                    return i;
                }
            }

            return 1;
        }

        /// <summary>
        /// Returns Gateway as a JSON object
        /// </summary>
        public string ToJson(int level)
        {
            // Builds the JSON text by hand, indenting two spaces per level. It writes only a Type
            // tag, Name, Channel, IPAddress and the node array; each node's text comes from
            // Node.ToJson at level + 2.
            string levelString = new string(' ', level * 2);
            string obj = levelString + "{\r\n";
            obj += levelString + "  \"Type\": \"Gateway\",\r\n";
            obj += levelString + "  \"Name\": \"" + Name + "\",\r\n";
            obj += levelString + string.Format("  \"Channel\": {0},", Channel) + "\r\n";
            obj += levelString + string.Format("  \"IPAddress\": \"{0}\",", IPAddress) + "\r\n";
            obj += levelString + "  \"Nodes\": [\r\n";
            List<string> nodesObj = new List<string>();
            foreach (Node node in Nodes)
            {
                nodesObj.Add(node.ToJson(level + 2));
            }
            // string.Join puts a comma line only between nodes, so there is no trailing comma, and
            // an empty Nodes list gives an empty array.
            obj += string.Join(levelString + "    ,\r\n", nodesObj);
            obj += levelString + "  ]\r\n";
            obj += levelString + "}\r\n";
            return obj;
        }

        /// <summary>
        /// Events can be raised only from inside their own class in C#, so outside code uses these
        /// On… methods to raise them.
        /// </summary>
        public void OnBondedNodesLoaded()
        {
            BondedNodesLoaded?.Invoke(this, new EventArgs());
        }

        public void OnBackupLoadedFromDevice()
        {
            BackupLoadedFromDevice?.Invoke(this, new EventArgs());
        }

        public void OnBackupLoadedFromDB()
        {
            BackupLoadedFromDB?.Invoke(this, new EventArgs());
        }

        public void OnBackupSavedToDevice()
        {
            BackupSavedToDevice?.Invoke(this, new EventArgs());
        }

        public void OnBackupSavedToDB()
        {
            BackupSavedToDB?.Invoke(this, new EventArgs());
        }

        public void OnGatewaySavedToDB()
        {
            GatewaySavedToDB?.Invoke(this, new EventArgs());
        }

        public void OnBackupFailed(string message)
        {
            // Handlers receive the gateway first and the message second.
            BackupFailed?.Invoke(this, message);
        }

        public void OnRestoreFailed()
        {
            RestoreFailed?.Invoke(this, new EventArgs());
        }

        public void OnGetValuesFromHALSucceeded()
        {
            // Connected is set before the event, so ConnectedChanged, if the state changed,
            // reaches handlers before GetValuesFromHALSucceeded.
            Connected = true;
            GetValuesFromHALSucceeded?.Invoke(this, new EventArgs());
        }

        public void OnNodeRemoved(Node node)
        {
            // Only raises the event, with the node as sender; Nodes is not changed here.
            NodeRemoved?.Invoke(node, new EventArgs());
        }

        public void OnNodeUnbonded(bool success, Node node)
        {
            NodeUnbonded?.Invoke(success, node);
        }

        public void OnAddressUnbonded(bool success, int address)
        {
            // Passes the raw address, because an unbonded address may have no matching node.
            AddressUnbonded?.Invoke(success, address, this);
        }

        public void OnNodeBonded(bool success, Node node, string message)
        {
            // The node is added before NodeBonded fires, so handlers already find it in Nodes; on
            // failure the list is left as it was.
            if (success)
            {
                AddNode(node);
            }

            NodeBonded?.Invoke(success, node, message);
        }

        public void OnDiscoveryFinished(bool success)
        {
            DiscoveryFinished?.Invoke(success);
        }

        public void OnChannelChanged(bool success, string message)
        {
            ChannelChanged?.Invoke(success, message, this);
        }

        public void OnGetPushButtonState(bool success, byte[] PDATA)
        {
            // Same 56-byte layout as the luxmeter reply, with each button's byte at Number + 1,
            // but read only on push-button gateways.
            if (Type == GatewayType.PushButton)
            {
                if (PDATA.Length != 28 * 2)
                {
                    foreach (Node node in Nodes)
                    {
                        node.Connected = false;
                    }
                    return;
                }
                else
                {
                    foreach (Node node in Nodes)
                    {
                        if (node.Type == NodeType.Ralrorex_PushButton)
                        {
                            // 0 loads OFF with value 0. Any other byte loads ON with that byte as
                            // the value, and sets SendACK when the byte is above 1: 1 gives ON
                            // without ack, 3 gives ON with SendACK.
                            if (PDATA[node.Number + 1] == 0)
                            {
                                node.LoadFromHAL(false, PowerState.OFF, Convert.ToInt32(PDATA[node.Number + 1]));
                            }
                            else
                            {
                                int byteValue = Convert.ToInt32(PDATA[node.Number + 1]);
                                node.SendACK = byteValue > 1;
                                node.LoadFromHAL(true, PowerState.ON, byteValue);
                            }
                        }
                    }

                    // Raised only after a reply of the right length, passing the caller's success
                    // flag through. This path does not change Connected.
                    PushButtonStateLoaded?.Invoke(success, this);
                }
            }
            else
            {
                logger.Warn("Tried read luxmeter values from non luxmeter gateway (" + Name + ")");
            }
        }

    }

    /// <summary>
    /// Carries the Gateway alongside the message when built with the two-argument constructor; the
    /// other constructors leave it null.
    /// </summary>
    public class GatewayConnectionException : Exception
    {
        public Gateway Gateway { get; set; }

        public GatewayConnectionException() : base() { }

        public GatewayConnectionException(string message) : base(message) { }

        public GatewayConnectionException(Gateway gateway, string message) : base(message)
        {
            Gateway = gateway;
        }
    }
}
