// Stand-in for the radio gateway device. One GatewayServer is one gateway: a websocket server
// on <ip>:1338 that takes one JSON request frame per connection ({"mType":"iqrfRaw","data":
// {"msgId":..,"req":{"rData":"NN.NN.PP.CC.HH.HH.<pdata>"}}}), sends one reply frame whose
// data.rsp.rData is "NN.NN.PP.CC|80.HH.HH.ERR.DPA.<pdata>" and answers the client's close.
// It keeps the state the requests imply: the coordinator's bonded nodes and their HWPIDs (also
// the data backup image), discovered nodes, the radio config, the luxmeter values and
// push-button states its nodes report, and the last power-switch and DALI states it was sent.
// A request it does not know gets ERR 1; a node that is not bonded does not answer (no rsp,
// as on a timeout).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace GatewayStandIn
{
    public enum GatewayKind { Mixed, Luxmeter, PowerSwitch, DaliBridge, PushButton }

    public class GatewayServer : IDisposable
    {
        // The HWPID a bonded node gets, by gateway kind; a Mixed gateway hands them out in turn.
        private static readonly Dictionary<GatewayKind, ushort[]> bondHwpids = new Dictionary<GatewayKind, ushort[]>
        {
            [GatewayKind.Mixed] = new ushort[] { 0x2F6E, 0x0F6E, 0x0408 },
            [GatewayKind.Luxmeter] = new ushort[] { 0x1F6E },
            [GatewayKind.PowerSwitch] = new ushort[] { 0x0F6E },
            [GatewayKind.DaliBridge] = new ushort[] { 0x2F6E },
            [GatewayKind.PushButton] = new ushort[] { 0x3F6E },
        };

        // The coordinator's database and data backup image: bytes 0-31 the bonded bitmap (bit n =
        // address n), then two HWPID bytes per address from byte 32. A backup fetches it in
        // chunks of 48 bytes plus one byte telling how many chunks are left.
        private const int Chunks = 11;
        private readonly byte[] database = new byte[Chunks * 48];
        private readonly byte[] discovered = new byte[32];
        private readonly byte[] config = new byte[34];
        // Per address: a luxmeter's raw value (lux / 8; 0 off, 1 booting) or a push button's
        // state (1 idle, bits 1-5 = buttons 0-4 pressed, until acknowledged).
        private readonly byte[] readings = new byte[240];
        private readonly bool[] powerSwitches = new bool[240];
        private readonly byte[] daliLevels = new byte[240];
        private readonly byte[] daliFades = new byte[240];
        private int bondCount;
        private readonly TcpListener listener;

        public string IP { get; }
        public GatewayKind Kind { get; }

        /// <summary>
        /// When set, every request and its reply are logged here.
        /// </summary>
        public TextWriter Log { get; set; }

        public GatewayServer(string ip, GatewayKind kind)
        {
            IP = ip;
            Kind = kind;
            listener = new TcpListener(IPAddress.Parse(ip), 1338);
            config[17] = 52;
        }

        public void Start()
        {
            listener.Start();
            Task.Run(AcceptLoop);
        }

        public void Stop()
        {
            listener.Stop();
        }

        public void Dispose()
        {
            Stop();
        }

        /// <summary>
        /// Radio channel, byte 17 of the radio config.
        /// </summary>
        public int Channel { get { lock (database) return config[17]; } }

        /// <summary>
        /// Bonds a node at the address, as when its bond button is pressed during a bond request.
        /// </summary>
        public void Bond(int address) { lock (database) BondNode(address); }

        public bool IsBonded(int address) { lock (database) return Bit(database, 0, address); }

        /// <summary>
        /// Sets the raw value a luxmeter node reports (lux = raw * 8), bonding the node if needed.
        /// </summary>
        public void SetLux(int address, byte raw)
        {
            lock (database)
            {
                if (!Bit(database, 0, address))
                    BondNode(address);
                readings[address] = raw;
            }
        }

        /// <summary>
        /// Presses button 0-4 of a push-button node, bonding the node if needed. The press is
        /// reported until a poll acknowledges it.
        /// </summary>
        public void PressButton(int address, int button)
        {
            lock (database)
            {
                if (!Bit(database, 0, address))
                    BondNode(address);
                readings[address] |= (byte)(2 << button);
            }
        }

        public bool PowerSwitchOn(int address) { lock (database) return powerSwitches[address]; }

        /// <summary>
        /// The last DALI level sent to the node: 0-10 from a gateway-wide set, the DALI arc
        /// level 0-254 from a switch of single bridges.
        /// </summary>
        public byte DaliLevel(int address) { lock (database) return daliLevels[address]; }

        public override string ToString()
        {
            lock (database)
            {
                IEnumerable<string> nodes = Enumerable.Range(1, 239).Where(n => Bit(database, 0, n)).Select(n =>
                    $"\n  {n}: HWPID {database[32 + 2 * n]:X2}.{database[33 + 2 * n]:X2} reading {readings[n]} switch {(powerSwitches[n] ? "on" : "off")} dali {daliLevels[n]} fade {daliFades[n]}");
                return $"{IP} {Kind} channel {config[17]}" + string.Concat(nodes);
            }
        }

        private static bool Bit(byte[] bytes, int offset, int n)
        {
            return (bytes[offset + n / 8] >> (n % 8) & 1) != 0;
        }

        private static void SetBit(byte[] bytes, int offset, int n, bool value)
        {
            if (value)
                bytes[offset + n / 8] |= (byte)(1 << (n % 8));
            else
                bytes[offset + n / 8] &= (byte)~(1 << (n % 8));
        }

        private void BondNode(int address)
        {
            ushort[] hwpids = bondHwpids[Kind];
            ushort hwpid = hwpids[bondCount++ % hwpids.Length];
            SetBit(database, 0, address, true);
            database[32 + 2 * address] = (byte)(hwpid >> 8);
            database[33 + 2 * address] = (byte)hwpid;
            readings[address] = 1;
        }

        private void UnbondNode(int address)
        {
            SetBit(database, 0, address, false);
            SetBit(discovered, 0, address, false);
            database[32 + 2 * address] = 0;
            database[33 + 2 * address] = 0;
            readings[address] = 0;
        }

        // FRC answer: byte n + 1 for node n, either its reading or, as bits 0-239 of bytes 1-30,
        // the nodes that answered.
        private byte[] FrcReply(bool readingsReply)
        {
            byte[] reply = new byte[56];
            if (readingsReply)
            {
                for (int n = 0; n < 55; n++)
                    reply[n + 1] = Bit(database, 0, n) ? readings[n] : (byte)0;
            }
            else
                Array.Copy(database, 0, reply, 1, 30);
            return reply;
        }

        // Stores four bits per node from bytes 2-29, for nodes 0-55 of group 0 or 56-111 of group 1.
        private static void ReadNibbles(byte[] pdata, byte[] target)
        {
            for (int i = 0; i < 56; i++)
                target[pdata[1] * 56 + i] = (byte)(pdata[2 + i / 2] >> (i % 2 * 4) & 0x0F);
        }

        private byte[] Answer(byte pnum, byte pcmd, byte[] pdata, ref byte err)
        {
            switch ((pnum << 8) | pcmd)
            {
                case 0x0001:
                    return discovered.ToArray();
                case 0x0002:
                    return database[..32];
                case 0x0004:
                    if (Bit(database, 0, pdata[0]))
                        break;
                    BondNode(pdata[0]);
                    return new byte[] { pdata[0], (byte)Enumerable.Range(1, 239).Count(n => Bit(database, 0, n)) };
                case 0x0005:
                    UnbondNode(pdata[0]);
                    return new byte[0];
                case 0x0007:
                    for (int n = 1; n < 240; n++)
                        SetBit(discovered, 0, n, Bit(database, 0, n));
                    return new byte[] { (byte)Enumerable.Range(1, 239).Count(n => Bit(discovered, 0, n)) };
                case 0x000B:
                    if (pdata[0] >= Chunks)
                        break;
                    return database.Skip(pdata[0] * 48).Take(48).Append((byte)(Chunks - 1 - pdata[0])).ToArray();
                case 0x000C:
                    if (pdata.Length != 49 || pdata[48] >= Chunks)
                        break;
                    Array.Copy(pdata, 0, database, (Chunks - 1 - pdata[48]) * 48, 48);
                    return new byte[0];
                case 0x0101:
                case 0x013F:
                case 0x0206:
                case 0x0208:
                    // Node-side unbond (the coordinator keeps its bond until 00/05), HWPID read
                    // (answered in the HWPID field), password and restart.
                    return new byte[0];
                case 0x0202:
                    return config.ToArray();
                case 0x020F:
                    Array.Copy(pdata, config, Math.Min(pdata.Length, config.Length));
                    return new byte[0];
                case 0x0D00:
                    switch (pdata[0])
                    {
                        case 0xC2:
                            for (int n = 0; n < 11; n++)
                                if (pdata[n + 2] != 0 && readings[n] > 1)
                                    readings[n] = 1;
                            return FrcReply(true);
                        case 0xC0:
                            return FrcReply(true);
                        case 0x41:
                            for (int n = 0; n < 224; n++)
                                powerSwitches[n] = Bit(pdata, 2, n);
                            return FrcReply(false);
                        case 0x45:
                            ReadNibbles(pdata, daliLevels);
                            return FrcReply(false);
                        case 0x46:
                            ReadNibbles(pdata, daliFades);
                            return FrcReply(false);
                        case 0x40:
                        case 0x44:
                            return FrcReply(false);
                    }
                    break;
                case 0x0D02:
                    if (pdata[0] != 0xE0)
                        break;
                    byte[] answer = new byte[56];
                    for (int n = 1; n < 240; n++)
                    {
                        if (Bit(pdata, 1, n) && Bit(database, 0, n))
                        {
                            daliLevels[n] = pdata[0x21];
                            answer[0]++;
                        }
                    }
                    return answer;
            }
            err = 1;
            return new byte[0];
        }

        private string Reply(string request)
        {
            JsonElement data = JsonDocument.Parse(request).RootElement.GetProperty("data");
            string msgId = data.GetProperty("msgId").GetString();
            string rData = data.GetProperty("req").GetProperty("rData").GetString();
            byte[] bytes = rData.Split('.', StringSplitOptions.RemoveEmptyEntries).Select(h => Convert.ToByte(h, 16)).ToArray();
            int nadr = bytes[0];
            byte err = 0;
            object rsp = null;
            lock (database)
            {
                if (nadr == 0 || Bit(database, 0, nadr))
                {
                    byte[] pdata = Answer(bytes[2], bytes[3], bytes[6..], ref err);
                    int hwpid = nadr == 0 ? 0 : database[32 + 2 * nadr] << 8 | database[33 + 2 * nadr];
                    rsp = new { rData = $"{nadr:X2}.00.{bytes[2]:X2}.{bytes[3] | 0x80:X2}.{hwpid >> 8:X2}.{hwpid & 0xFF:X2}.{err:X2}.00."
                        + string.Join(".", pdata.Select(b => b.ToString("X2"))) };
                }
            }
            string reply = JsonSerializer.Serialize(new { mType = "iqrfRaw", data = new { msgId, rsp, status = rsp == null ? -1 : err, statusStr = rsp == null ? "timeout" : err == 0 ? "ok" : "error" } });
            Log?.WriteLine($"{IP} {rData} -> {reply}");
            return reply;
        }

        private async Task AcceptLoop()
        {
            while (true)
            {
                TcpClient client;
                try { client = await listener.AcceptTcpClientAsync(); }
                catch { return; }
                _ = Task.Run(() => Serve(client));
            }
        }

        private async Task Serve(TcpClient client)
        {
            using (client)
            {
                try
                {
                    // The websocket handshake: read the request head, answer 101 with the key's hash.
                    NetworkStream stream = client.GetStream();
                    string head = "";
                    byte[] one = new byte[1];
                    while (!head.EndsWith("\r\n\r\n"))
                    {
                        await stream.ReadExactlyAsync(one);
                        head += (char)one[0];
                    }
                    string key = Regex.Match(head, @"Sec-WebSocket-Key:\s*(\S+)", RegexOptions.IgnoreCase).Groups[1].Value;
                    string accept = Convert.ToBase64String(SHA1.HashData(Encoding.ASCII.GetBytes(key + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
                    await stream.WriteAsync(Encoding.ASCII.GetBytes($"HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: {accept}\r\n\r\n"));

                    using WebSocket socket = WebSocket.CreateFromStream(stream, new WebSocketCreationOptions { IsServer = true });
                    MemoryStream request = new MemoryStream();
                    byte[] buffer = new byte[4096];
                    WebSocketReceiveResult received;
                    do
                    {
                        received = await socket.ReceiveAsync(buffer, default);
                        request.Write(buffer, 0, received.Count);
                    }
                    while (!received.EndOfMessage);

                    await socket.SendAsync(Encoding.UTF8.GetBytes(Reply(Encoding.UTF8.GetString(request.ToArray()))), WebSocketMessageType.Text, true, default);
                    received = await socket.ReceiveAsync(buffer, default);
                    if (socket.State == WebSocketState.CloseReceived)
                        await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", default);
                }
                catch (Exception ex)
                {
                    Log?.WriteLine($"{IP} connection ended: {ex.Message}");
                }
            }
        }
    }
}
