using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using GatewayStandIn;
using Ralrorex.Core;
using Ralrorex.HAL;
using Xunit;

namespace Ralrorex.Tests
{
    public class HalBranchTests
    {
        [Fact]
        public async Task CommandsAddedFromSeveralThreadsAllRun()
        {
            using GatewayServer device = new GatewayServer("127.0.6.1", GatewayKind.Luxmeter);
            device.Start();
            Gateway gateway = new Gateway(1, "lux", GatewayType.Luxmeter, 52, IPAddress.Parse("127.0.6.1"), 60, 1, 300);
            for (int n = 1; n <= 160; n++)
            {
                gateway.Nodes.Add(new Node(n, NodeType.UNKNOWN, "node" + n, n, gateway));
                device.Bond(n);
            }
            HalBranch branch = new HalBranch(gateway);
            int finished = 0;
            TaskCompletionSource allFinished = new TaskCompletionSource();
            branch.CommandFinished += (sender, e) =>
            {
                if (Interlocked.Increment(ref finished) == gateway.Nodes.Count)
                    allFinished.SetResult();
            };

            await Task.WhenAll(Enumerable.Range(0, 8).Select(t => Task.Run(() =>
            {
                foreach (Node node in gateway.Nodes.Where(n => n.Number % 8 == t))
                    branch.AddCommand(new HalCommand(HalCommandScope.Node, CommandName.GET_HWPID, node));
            })));
            await Task.WhenAny(allFinished.Task, Task.Delay(30000));

            Assert.Equal(gateway.Nodes.Count, finished);
            Assert.All(gateway.Nodes, node => Assert.Equal(NodeType.Ralrorex_Luxmeter, node.Type));
        }
    }
}
