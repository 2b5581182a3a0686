// Stand-in for the SCADA server, started from the command line:
//   dotnet run --project stubs/ScadaStandIn -- <ip> <port> [registers]
// Commands on stdin: "set <register> <value>", "get <register> [count]", "quit".
using System;
using System.Linq;
using System.Threading;

namespace ScadaStandIn
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            using ScadaServer server = new ScadaServer(args[0], int.Parse(args[1]), args.Length > 2 ? int.Parse(args[2]) : 10000);
            server.Log = Console.Out;
            server.Start();
            Console.WriteLine($"SCADA stand-in listening on {args[0]}:{server.Port}");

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
                    if (words[0] == "set")
                        server.SetRegister(int.Parse(words[1]), ushort.Parse(words[2]));
                    else if (words[0] == "get")
                    {
                        int start = int.Parse(words[1]);
                        int count = words.Length > 2 ? int.Parse(words[2]) : 1;
                        Console.WriteLine(string.Join(" ", Enumerable.Range(start, count).Select(a => $"{a}={server.GetRegister(a)}")));
                    }
                    else
                        Console.WriteLine("commands: set <register> <value> | get <register> [count] | quit");
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                }
            }
        }
    }
}
