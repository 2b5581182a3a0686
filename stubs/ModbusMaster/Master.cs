// Stand-in for the Modbus TCP client class Master that SCADA/ScadaManager uses (no registry
// serves one here): a small client over one TCP connection holding only the members
// ScadaManager calls. Each request is sent and its answer read before the call returns; reads
// hand back the register bytes, write answers come through OnResponseData and Modbus exception
// answers through OnException. Socket errors clear `connected` and are thrown to the caller.
using System;
using System.Net.Sockets;

public class Master
{
    public delegate void ResponseData(ushort id, byte unit, byte function, byte[] data);
    public delegate void ExceptionData(ushort id, byte unit, byte function, byte exception);

    public event ResponseData OnResponseData;
    public event ExceptionData OnException;

    public bool connected;

    private const int Timeout = 3000;
    private readonly TcpClient client;
    private readonly NetworkStream stream;

    /// <summary>
    /// Connects to the Modbus TCP server; throws when it cannot within the timeout.
    /// </summary>
    public Master(string ip, ushort port)
    {
        client = new TcpClient();
        try
        {
            client.ConnectAsync(ip, port).WaitAsync(TimeSpan.FromMilliseconds(Timeout)).GetAwaiter().GetResult();
        }
        catch
        {
            client.Dispose();
            throw;
        }
        client.ReceiveTimeout = Timeout;
        client.SendTimeout = Timeout;
        stream = client.GetStream();
        connected = true;
    }

    /// <summary>
    /// Function 3: values gets the register bytes, two per register, big-endian; null when the
    /// server answers with an exception.
    /// </summary>
    public void ReadHoldingRegister(ushort id, byte unit, ushort startAddress, ushort numInputs, ref byte[] values)
    {
        byte[] data = Exchange(id, unit, 3, new byte[] { 3, (byte)(startAddress >> 8), (byte)startAddress, (byte)(numInputs >> 8), (byte)numInputs });
        values = data == null ? null : data[1..];
    }

    /// <summary>
    /// Function 6: values holds the register's two bytes, big-endian.
    /// </summary>
    public void WriteSingleRegister(ushort id, byte unit, ushort startAddress, byte[] values)
    {
        byte[] data = Exchange(id, unit, 6, new byte[] { 6, (byte)(startAddress >> 8), (byte)startAddress, values[0], values[1] });
        if (data != null)
            OnResponseData?.Invoke(id, unit, 6, data);
    }

    /// <summary>
    /// Function 16: values holds two bytes per register, big-endian.
    /// </summary>
    public void WriteMultipleRegister(ushort id, byte unit, ushort startAddress, byte[] values)
    {
        int count = values.Length / 2;
        byte[] pdu = new byte[6 + count * 2];
        pdu[0] = 16;
        pdu[1] = (byte)(startAddress >> 8);
        pdu[2] = (byte)startAddress;
        pdu[4] = (byte)count;
        pdu[5] = (byte)(count * 2);
        Array.Copy(values, 0, pdu, 6, count * 2);
        byte[] data = Exchange(id, unit, 16, pdu);
        if (data != null)
            OnResponseData?.Invoke(id, unit, 16, data);
    }

    /// <summary>
    /// Sends one request and returns the answer's bytes after the function code, or null after
    /// reporting an exception answer through OnException.
    /// </summary>
    private byte[] Exchange(ushort id, byte unit, byte function, byte[] pdu)
    {
        lock (client)
        {
            try
            {
                byte[] frame = new byte[7 + pdu.Length];
                frame[0] = (byte)(id >> 8);
                frame[1] = (byte)id;
                frame[4] = (byte)((pdu.Length + 1) >> 8);
                frame[5] = (byte)(pdu.Length + 1);
                frame[6] = unit;
                pdu.CopyTo(frame, 7);
                stream.Write(frame, 0, frame.Length);

                byte[] header = ReadExactly(7);
                byte[] answer = ReadExactly(((header[4] << 8) | header[5]) - 1);
                if ((answer[0] & 0x80) != 0)
                {
                    OnException?.Invoke(id, unit, function, answer[1]);
                    return null;
                }
                return answer[1..];
            }
            catch
            {
                connected = false;
                client.Dispose();
                throw;
            }
        }
    }

    private byte[] ReadExactly(int count)
    {
        byte[] buffer = new byte[count];
        stream.ReadExactly(buffer, 0, count);
        return buffer;
    }
}
