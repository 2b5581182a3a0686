// Stand-in for the SCADA server: a Modbus TCP server holding 16-bit holding registers.
// It answers function 3 (read), 6 (write one) and 16 (write several), echoing the
// transaction id and unit, with exception 2 outside its registers and exception 1 for any
// other function. Tests start it in-process; Program.Main starts it from the command line.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace ScadaStandIn
{
    public class ScadaServer : IDisposable
    {
        private readonly TcpListener listener;
        private readonly ushort[] registers;

        /// <summary>
        /// When set, every write a client makes is logged here.
        /// </summary>
        public TextWriter Log { get; set; }

        /// <summary>
        /// The port listened on; with port 0 the system picks one at Start.
        /// </summary>
        public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

        public ScadaServer(string ip, int port, int registerCount = 10000)
        {
            listener = new TcpListener(IPAddress.Parse(ip), port);
            registers = new ushort[registerCount];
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

        public ushort GetRegister(int address)
        {
            lock (registers)
                return registers[address];
        }

        public void SetRegister(int address, ushort value)
        {
            lock (registers)
                registers[address] = value;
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
                NetworkStream stream = client.GetStream();
                byte[] header = new byte[7];
                try
                {
                    while (true)
                    {
                        await stream.ReadExactlyAsync(header);
                        byte[] pdu = new byte[((header[4] << 8) | header[5]) - 1];
                        await stream.ReadExactlyAsync(pdu);
                        byte[] answer = Answer(pdu);
                        byte[] frame = new byte[7 + answer.Length];
                        Array.Copy(header, frame, 4);
                        frame[4] = (byte)((answer.Length + 1) >> 8);
                        frame[5] = (byte)(answer.Length + 1);
                        frame[6] = header[6];
                        answer.CopyTo(frame, 7);
                        await stream.WriteAsync(frame);
                    }
                }
                catch (Exception)
                {
                    // The client closed the connection.
                }
            }
        }

        private byte[] Answer(byte[] pdu)
        {
            byte function = pdu[0];
            if (function != 3 && function != 6 && function != 16)
                return new byte[] { (byte)(function | 0x80), 1 };
            int start = (pdu[1] << 8) | pdu[2];
            int count = function == 6 ? 1 : (pdu[3] << 8) | pdu[4];
            if (count < 1 || start + count > registers.Length)
                return new byte[] { (byte)(function | 0x80), 2 };

            lock (registers)
            {
                if (function == 3)
                {
                    byte[] answer = new byte[2 + count * 2];
                    answer[0] = 3;
                    answer[1] = (byte)(count * 2);
                    for (int i = 0; i < count; i++)
                    {
                        answer[2 + i * 2] = (byte)(registers[start + i] >> 8);
                        answer[3 + i * 2] = (byte)registers[start + i];
                    }
                    return answer;
                }
                for (int i = 0; i < count; i++)
                {
                    int offset = function == 6 ? 3 : 6 + i * 2;
                    registers[start + i] = (ushort)((pdu[offset] << 8) | pdu[offset + 1]);
                    Log?.WriteLine($"register {start + i} = {registers[start + i]}");
                }
                // Both write answers repeat the first four bytes after the function code.
                return pdu[..5];
            }
        }
    }
}
