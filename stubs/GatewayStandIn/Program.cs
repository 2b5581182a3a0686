// Stand-in for the radio gateway device, started from the command line with one address per
// gateway and its kind (Mixed, Luxmeter, PowerSwitch, DaliBridge, PushButton):
//   dotnet run --project stubs/GatewayStandIn -- 127.0.0.1=Luxmeter 127.0.0.2=PushButton
// Commands on stdin: "bond <ip> <address>", "lux <ip> <address> <raw value, lux = raw * 8>",
// "press <ip> <address> <button 0-4>", "state <ip>", "quit".
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace GatewayStandIn
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            Dictionary<string, GatewayServer> gateways = new Dictionary<string, GatewayServer>();
            foreach (string arg in args)
            {
                string[] parts = arg.Split('=');
                GatewayServer gateway = new GatewayServer(parts[0], parts.Length > 1 ? Enum.Parse<GatewayKind>(parts[1], true) : GatewayKind.Mixed);
                gateway.Log = Console.Out;
                gateway.Start();
                gateways[parts[0]] = gateway;
                Console.WriteLine($"Gateway stand-in {gateway.Kind} listening on ws://{parts[0]}:1338");
            }

            string line;
            while ((line = Console.ReadLine()) != "quit")
            {
                if (line == null)
                {
                    // No console (started in the background): serve until killed.
                    Thread.Sleep(Timeout.Infinite);
                }
                string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                try
                {
                    GatewayServer gateway = gateways[words[1]];
                    int[] numbers = words.Skip(2).Select(int.Parse).ToArray();
                    if (words[0] == "bond")
                        gateway.Bond(numbers[0]);
                    else if (words[0] == "lux")
                        gateway.SetLux(numbers[0], (byte)numbers[1]);
                    else if (words[0] == "press")
                        gateway.PressButton(numbers[0], numbers[1]);
                    else if (words[0] != "state")
                        throw new ArgumentException(words[0]);
                    Console.WriteLine(gateway);
                }
                catch (Exception)
                {
                    Console.WriteLine("commands: bond <ip> <address> | lux <ip> <address> <raw> | press <ip> <address> <button> | state <ip> | quit");
                }
            }
            foreach (GatewayServer gateway in gateways.Values)
                gateway.Stop();
        }
    }
}
