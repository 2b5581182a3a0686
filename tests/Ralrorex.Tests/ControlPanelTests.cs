using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Threading;
using GatewayStandIn;
using JBlazor;
using Microsoft.Data.Sqlite;
using NLog;
using NLog.Targets;
using Ralrorex.Core;
using Ralrorex.Data;
using Ralrorex.HAL;
using Ralrorex.SCADA;
using ScadaStandIn;
using Xunit;

namespace Ralrorex.Tests
{
    /// <summary>
    /// A ControlPanel on a fresh SQLite file in a temp root, with a gateway stand-in per seeded
    /// gateway (its nodes stored before the start and bonded in the stand-in).
    /// </summary>
    internal sealed class Rig : IDisposable
    {
        public readonly string Root = Path.Combine(Path.GetTempPath(), "ralrorex-cp-" + Guid.NewGuid().ToString("N"));
        public readonly PathConfig Paths;
        public readonly DbManager Db;
        public readonly List<GatewayServer> Devices = new List<GatewayServer>();
        public ControlPanel Panel;
        private static int addresses;

        /// <summary>
        /// Each seeded gateway gets a loopback address no other rig uses: an earlier test's panel
        /// may still finish queued commands, and must not reach this test's stand-in.
        /// </summary>
        public Rig(params (GatewayType Type, NodeType[] Nodes)[] gateways)
        {
            Paths = new PathConfig(Root, Path.Combine(Root, "wwwroot"));
            Db = new DbManager(Path.Combine(Paths.DatabaseFolder, "database.sqlite"));
            foreach (var seed in gateways)
            {
                int n = Interlocked.Increment(ref addresses);
                string ip = $"127.0.{8 + n / 250}.{1 + n % 250}";
                Gateway gateway = new Gateway(seed.Type.ToString(), seed.Type, 52, IPAddress.Parse(ip));
                Db.SaveGateway(gateway);
                GatewayServer device = new GatewayServer(ip, Enum.Parse<GatewayKind>(seed.Type.ToString()));
                device.Start();
                Devices.Add(device);
                for (int number = 1; number <= seed.Nodes.Length; number++)
                {
                    Db.SaveNode(new Node("node" + number, seed.Nodes[number - 1], number, gateway));
                    device.Bond(number);
                }
            }
            Panel = Start();
        }

        public ControlPanel Start() => new ControlPanel(new HalManager(), Db, Paths, null, null);

        public Gateway Gateway(int index) => Panel.Gateways[index];

        public Node Node(int gateway, int number) => Gateway(gateway).Nodes.Find(n => n.Number == number);

        /// <summary>
        /// Polls for up to 10 s, then asserts the condition; the tests' one wait for background work.
        /// </summary>
        public static void Wait(Func<bool> condition)
        {
            for (int i = 0; i < 500 && !condition(); i++)
                Thread.Sleep(20);
            Assert.True(condition());
        }

        /// <summary>
        /// Stops the panel's traffic and SCADA link, the stand-ins, and removes the root.
        /// </summary>
        public void Dispose()
        {
            Panel.Settings.BlockGatewaysCommunication = true;
            Panel.Settings.ScadaON = false;
            Panel.SaveSettings();
            Devices.ForEach(d => d.Dispose());
            SqliteConnection.ClearAllPools();
            try { Directory.Delete(Root, true); } catch (IOException) { }
        }

        public static Core.Action NewAction(ActionType type, params string[] nameValues)
        {
            Core.Action action = new Core.Action(type);
            for (int i = 0; i < nameValues.Length; i += 2)
                action.Parameters.Add(new ActionParameter(nameValues[i], nameValues[i + 1], action));
            return action;
        }
    }

    public class GatewayJobsTests
    {
        private static readonly NodeType[] OneSwitch = { NodeType.Ralrorex_PowerSwitch };

        [Fact]
        public void BondNodeSavesAndAnnouncesIt()
        {
            using Rig rig = new Rig((GatewayType.PowerSwitch, OneSwitch));
            Gateway gateway = rig.Gateway(0);
            bool changed = false;
            rig.Panel.NodesChanged += () => changed = true;
            Node node = new Node("new", NodeType.Ralrorex_PowerSwitch, 5, gateway);

            rig.Panel.BondNode(node);

            Rig.Wait(() => changed);
            Assert.Contains(node, gateway.Nodes);
            Assert.NotEqual(0, node.Id);
            Assert.True(rig.Devices[0].IsBonded(5));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void UnbondTakesNodeOutOfGatewayGroupsAndFloorplans(bool byAddress)
        {
            using Rig rig = new Rig((GatewayType.PowerSwitch, OneSwitch));
            Node node = rig.Node(0, 1);
            Group group = new Group("g", "", PowerState.OFF, 100);
            rig.Panel.AddGroup(group);
            rig.Panel.AddToGroup(group, node);
            Floorplan floorplan = new Floorplan("f", "", "noimage.png");
            rig.Panel.AddFloorplan(floorplan);
            rig.Panel.AddToFloorplan(floorplan, new NodeLocation(node, new PointF(1, 2)));
            bool changed = false;
            rig.Panel.NodesChanged += () => changed = true;

            if (byAddress)
                rig.Panel.UnbondAddress(rig.Gateway(0), 1);
            else
                rig.Panel.UnbondNode(node);

            Rig.Wait(() => changed);
            Assert.Empty(rig.Panel.GetNodes());
            Assert.Empty(group.Nodes);
            Assert.Empty(floorplan.Nodes);
            Assert.False(rig.Devices[0].IsBonded(1));
            Assert.Empty(rig.Db.LoadGateways()[0].Nodes);
        }

        [Fact]
        public void DiscoveryMarksBondedNodesDiscovered()
        {
            using Rig rig = new Rig((GatewayType.PowerSwitch, OneSwitch));
            bool? result = null;
            rig.Gateway(0).DiscoveryFinished += success => result = success;

            rig.Panel.DiscoveryNetwork(rig.Gateway(0));

            Rig.Wait(() => result != null);
            Assert.True(result);
            Assert.True(rig.Node(0, 1).Discovered);
        }

        [Fact]
        public void BondedNodeCheckUnbondsForeignAddresses()
        {
            using Rig rig = new Rig((GatewayType.PowerSwitch, OneSwitch));
            rig.Devices[0].Bond(9);
            int unbonded = 0;
            rig.Gateway(0).AddressUnbonded += (success, address, gateway) => unbonded = success ? address : -1;
            bool loaded = false;
            rig.Gateway(0).BondedNodesLoaded += (sender, e) => loaded = true;

            rig.Panel.LoadBondedNodes(rig.Gateway(0));

            Rig.Wait(() => unbonded != 0 && loaded);
            Assert.Equal(9, unbonded);
            Assert.True(rig.Gateway(0).BondBitmap[1]);
            Assert.False(rig.Devices[0].IsBonded(9));
            Assert.True(rig.Devices[0].IsBonded(1));
        }

        [Fact]
        public void PingGatewayAndNodesReadTheirState()
        {
            using Rig rig = new Rig((GatewayType.PowerSwitch, OneSwitch));
            Gateway gateway = rig.Gateway(0);
            int pings = 0;
            gateway.PingFinished += (sender, e) => pings++;
            gateway.Channel = 0;

            rig.Panel.PingGateway(gateway);
            Rig.Wait(() => pings == 1);
            rig.Panel.PingNodes(gateway);
            Rig.Wait(() => pings == 2);

            Assert.Equal(52, gateway.Channel);
            Assert.True(gateway.Connected);
            Assert.True(rig.Node(0, 1).Connected);
        }

        [Fact]
        public void SetChannelWritesItIntoTheGateway()
        {
            using Rig rig = new Rig((GatewayType.PowerSwitch, OneSwitch));
            bool? result = null;
            rig.Gateway(0).ChannelChanged += (success, message, gateway) => result = success;

            rig.Panel.SetChannel(rig.Gateway(0), 20);

            Rig.Wait(() => result != null);
            Assert.True(result);
            Assert.Equal(20, rig.Devices[0].Channel);
        }

        [Fact]
        public void LoadHwpidReadsTheNodeType()
        {
            using Rig rig = new Rig((GatewayType.PowerSwitch, OneSwitch));
            Node node = rig.Node(0, 1);
            node.HWPID = new byte[2];
            Assert.Equal(NodeType.UNKNOWN, node.Type);

            rig.Panel.LoadHWPID(rig.Gateway(0));

            Rig.Wait(() => node.Type == NodeType.Ralrorex_PowerSwitch);
        }

        [Fact]
        public void BackupIsStoredAndRestoredIntoTheGateway()
        {
            using Rig rig = new Rig((GatewayType.PowerSwitch, OneSwitch));
            Gateway gateway = rig.Gateway(0);
            bool failed = false, saved = false, restored = false;
            gateway.RestoreFailed += (sender, e) => failed = true;
            gateway.BackupSavedToDB += (sender, e) => saved = true;
            gateway.BackupSavedToDevice += (sender, e) => restored = true;

            rig.Panel.Restore(gateway);
            Assert.True(failed);

            rig.Panel.Backup(gateway);
            Rig.Wait(() => saved);
            rig.Devices[0].Bond(7);
            rig.Panel.Restore(gateway);

            Rig.Wait(() => restored);
            Assert.False(rig.Devices[0].IsBonded(7));
            Assert.True(rig.Devices[0].IsBonded(1));
        }
    }

    public class SwitchingTests
    {
        private static Rig NewRig() => new Rig(
            (GatewayType.Mixed, new[] { NodeType.Ralrorex_PowerSwitch, NodeType.Microrisc_DaliBridge }),
            (GatewayType.DaliBridge, new[] { NodeType.Ralrorex_DaliBridge }));

        [Fact]
        public void NodeOnOffAndDaliLevelReachTheHardware()
        {
            using Rig rig = NewRig();
            Node powerSwitch = rig.Node(0, 1), microDali = rig.Node(0, 2), dali = rig.Node(1, 1);

            powerSwitch.Power = PowerState.OFF;
            rig.Panel.SetNodeHAL(powerSwitch);
            microDali.Value = 50;
            rig.Panel.SetNodeHAL(microDali);
            dali.Value = 70;
            rig.Panel.SetNodeHAL(dali);

            Rig.Wait(() => !rig.Devices[0].PowerSwitchOn(1) && rig.Devices[0].DaliLevel(2) == 229 && rig.Devices[1].DaliLevel(1) == 7);
            powerSwitch.Power = PowerState.ON;
            rig.Panel.SetNodeHAL(powerSwitch);
            microDali.Power = PowerState.OFF;
            rig.Panel.SetNodeHAL(microDali);
            Rig.Wait(() => rig.Devices[0].PowerSwitchOn(1) && rig.Devices[0].DaliLevel(2) == 0);
        }

        [Fact]
        public void GroupOnOffSwitchesEveryMember()
        {
            using Rig rig = NewRig();
            Group group = new Group("g", "", PowerState.OFF, 60);
            rig.Panel.AddGroup(group);
            foreach (Node node in rig.Panel.GetNodes())
                rig.Panel.AddToGroup(group, node);

            rig.Panel.SetPowerGroup(group, PowerState.ON);
            Rig.Wait(() => rig.Devices[0].PowerSwitchOn(1) && rig.Devices[0].DaliLevel(2) == 235 && rig.Devices[1].DaliLevel(1) == 6);

            rig.Panel.SetPowerGroup(group, PowerState.OFF);
            Rig.Wait(() => !rig.Devices[0].PowerSwitchOn(1) && rig.Devices[0].DaliLevel(2) == 0 && rig.Devices[1].DaliLevel(1) == 0);
            Assert.Equal(PowerState.OFF, rig.Db.LoadGroups()[0].Power);
        }
    }

    [Collection("NLog configuration")]
    public class AutomationTests
    {
        private const string Scada = "127.0.7.24";
        private static readonly NodeType[] OneSwitch = { NodeType.Ralrorex_PowerSwitch };

        private static Core.Action SwitchOn(Node node) => Rig.NewAction(ActionType.RALROREX_POWERSWITCH_SET, "IdNode", node.Id.ToString(), "PowerState", "1");

        /// <summary>
        /// Waits for the start to restore the node (on), then switches it off in the stand-in.
        /// </summary>
        private static Node SwitchedOff(Rig rig, int gateway)
        {
            Node node = rig.Node(gateway, 1);
            Rig.Wait(() => rig.Devices[gateway].PowerSwitchOn(1));
            node.Power = PowerState.OFF;
            rig.Panel.SetNodeHAL(node);
            Rig.Wait(() => !rig.Devices[gateway].PowerSwitchOn(1));
            return node;
        }

        [Fact]
        public void LuxReadFeedsGroupRegulationUnlessPaused()
        {
            using Rig rig = new Rig((GatewayType.Luxmeter, new[] { NodeType.Ralrorex_Luxmeter }), (GatewayType.PowerSwitch, OneSwitch));
            SwitchedOff(rig, 1);
            Group group = new Group("g", "", PowerState.OFF, 100) { HysteresisMin = 300, HysteresisMax = 600 };
            rig.Panel.AddGroup(group);
            rig.Panel.AddToGroup(group, rig.Node(0, 1));
            rig.Panel.AddToGroup(group, rig.Node(1, 1));
            group.Auto = 1;

            int reads = 0;
            rig.Panel.HalCommandFinished += (sender, e) => reads += ((HalCommand)sender).CommandName == CommandName.GET_LUXMETERS_VALUES ? 1 : 0;

            rig.Panel.Settings.PauseAutoRegulation = true;
            rig.Panel.SaveSettings();
            rig.Devices[0].SetLux(1, 10);
            reads = 0;
            rig.Panel.GetLuxValues(rig.Gateway(0));
            Rig.Wait(() => reads > 0 && group.ActualAutoValue == 80);
            Assert.Equal(PowerState.OFF, group.Power);

            rig.Panel.Settings.PauseAutoRegulation = false;
            rig.Panel.SaveSettings();
            rig.Panel.GetLuxValues(rig.Gateway(0));
            Rig.Wait(() => rig.Devices[1].PowerSwitchOn(1));
            Assert.Equal(PowerState.ON, group.Power);

            rig.Devices[0].SetLux(1, 100);
            rig.Panel.GetLuxValues(rig.Gateway(0));
            Rig.Wait(() => !rig.Devices[1].PowerSwitchOn(1));
        }

        /// <summary>
        /// A group loaded at the start follows a later calibration of its luxmeter: the automatic
        /// upper bound is min + 0.12 × (calibrated max − calibrated min) + 20.
        /// </summary>
        [Fact]
        public void LoadedGroupFollowsItsLuxmetersCalibration()
        {
            using Rig rig = new Rig((GatewayType.Luxmeter, new[] { NodeType.Ralrorex_Luxmeter }));
            Group group = new Group("g", "", PowerState.OFF, 100);
            rig.Panel.AddGroup(group);
            rig.Panel.AddToGroup(group, rig.Node(0, 1));
            rig.Panel.Settings.BlockGatewaysCommunication = true;
            rig.Panel.SaveSettings();
            ControlPanel restarted = rig.Panel = rig.Start();

            Node luxmeter = restarted.GetNodes().Single();
            luxmeter.CalibratedMin = 0;
            luxmeter.CalibratedMax = 1000;

            Assert.Equal(440, restarted.Groups.Single().GetAutoHysteresisMax(300));
        }

        [Fact]
        public void PushButtonPressRunsItsActions()
        {
            using Rig rig = new Rig((GatewayType.PushButton, new[] { NodeType.Ralrorex_PushButton }), (GatewayType.PowerSwitch, OneSwitch));
            Node button = rig.Node(0, 1);
            rig.Gateway(0).RefreshTimeout = 1;
            button.Buttons[2].Actions = new List<Core.Action> { SwitchOn(SwitchedOff(rig, 1)) };
            rig.Panel.SaveNode(button);

            rig.Devices[0].PressButton(1, 2);

            Rig.Wait(() => rig.Devices[1].PowerSwitchOn(1));
        }

        [Fact]
        public void DueCalendarEventRunsItsActions()
        {
            using Rig rig = new Rig((GatewayType.PowerSwitch, OneSwitch));
            Node node = SwitchedOff(rig, 0);
            DateTime due = DateTime.Now.AddSeconds(1);
            CalendarEvent calendarEvent = new CalendarEvent("e", due, due, false, true, "", "") { Actions = new List<Core.Action> { SwitchOn(node) } };

            rig.Panel.AddCalendarEvent(calendarEvent);

            Rig.Wait(() => rig.Devices[0].PowerSwitchOn(1));
            Assert.True(rig.Db.LoadCalendar()[0].lastTimePerformed >= due);
        }

        [Fact]
        public void CalendarEventsOccurByTheirDaysUntilTheirEnd()
        {
            using Rig rig = new Rig();
            DateTime monday = new DateTime(2026, 3, 2, 7, 30, 0);
            rig.Panel.AddCalendarEvent(new CalendarEvent("weekdays", monday, monday.AddDays(14), true, true, "d1|d2|d3|d4|d5", "04.03.2026"));
            rig.Panel.AddCalendarEvent(new CalendarEvent("once", monday, monday, false, true, "", ""));

            string Names(DateTime day, int hour) => string.Join(",", rig.Panel.GetCalendarEvents(day, hour).Select(e => e.Name));

            Assert.Equal("weekdays,once", Names(monday, 7));
            Assert.Equal("", Names(monday, 8));
            Assert.Equal("weekdays", Names(monday.AddDays(1), 7));
            Assert.Equal("", Names(monday.AddDays(2), 7));
            Assert.Equal("", Names(monday.AddDays(5), 7));
            Assert.Equal("weekdays", Names(monday.AddDays(14), 7));
            Assert.Equal("", Names(monday.AddDays(15), 7));
            Assert.Equal("", Names(monday.AddDays(-7), 7));
        }

        [Fact]
        public void ScadaReadSwitchesGroupAndItIsWrittenBack()
        {
            using ScadaServer scada = new ScadaServer(Scada, 0);
            scada.Start();
            using Rig rig = new Rig((GatewayType.PowerSwitch, OneSwitch));
            Node node = SwitchedOff(rig, 0);
            Group group = new Group("g", "", PowerState.OFF, 100) { ScadaAddress = 10 };
            rig.Panel.AddGroup(group);
            rig.Panel.AddToGroup(group, node);
            scada.SetRegister(10, 1);

            Settings settings = rig.Panel.Settings;
            (settings.ScadaON, settings.ScadaIP, settings.ScadaUnit, settings.ScadaTimeout, settings.ScadaHeartbeatAddress) = (true, Scada + ":" + scada.Port, "1", "1", 20);
            rig.Panel.SaveSettings();

            Rig.Wait(() => rig.Devices[0].PowerSwitchOn(1) && scada.GetRegister(12) == 100 && scada.GetRegister(20) == 1);
            Assert.Equal(PowerState.ON, group.Power);
        }

        [Fact]
        public void ScadaServerDownIsRetriedAboutOnceASecond()
        {
            MemoryTarget log = new MemoryTarget { Layout = "${message}" };
            LogManager.Setup().LoadConfiguration(c => c.ForLogger("Ralrorex.SCADA.*").WriteTo(log));
            ScadaManager scada = new ScadaManager(IPEndPoint.Parse("127.0.7.25:9"), "1", 3);

            Thread.Sleep(1500);
            scada.Cancel();

            Assert.InRange(log.Logs.Count(m => m.StartsWith("ScadaManager.Connection")), 1, 3);
        }

        [Fact]
        public void ConfirmedNodeStatesMakeTheHistoryCsv()
        {
            using Rig rig = new Rig((GatewayType.PowerSwitch, OneSwitch));
            string Stored() => rig.Db.LoadHistory(DateTime.Today, DateTime.Today);
            Node node = SwitchedOff(rig, 0);
            // The device switches before the panel has its answer, and the answer records the
            // state the node holds then: switching on before OFF is stored would leave none.
            Rig.Wait(() => Stored().EndsWith("\"OFF\"\r\n"));
            node.Power = PowerState.ON;
            rig.Panel.SetNodeHAL(node);
            Rig.Wait(() => Stored().EndsWith("\"ON\"\r\n"));
            string csv = null;
            rig.Panel.HistoryLoaded += report => csv = report;

            rig.Panel.LoadHistory(DateTime.Today, DateTime.Today);

            Rig.Wait(() => csv != null);
            Assert.Matches($";{node.Id};\"node1\";\"OFF\"\r\n.*;{node.Id};\"node1\";\"ON\"\r\n$", csv);
        }
    }

    public class StorageTests
    {
        [Fact]
        public void ChangesSurviveARestart()
        {
            using Rig rig = new Rig((GatewayType.PowerSwitch, new[] { NodeType.Ralrorex_PowerSwitch }));
            ControlPanel panel = rig.Panel;
            Node node = rig.Node(0, 1);
            node.Power = PowerState.OFF;
            panel.SetNodeHAL(node);
            Group kept = new Group("kept", "", PowerState.ON, 40), removed = new Group("removed", "", PowerState.OFF, 100);
            panel.AddGroup(kept);
            panel.AddGroup(removed);
            panel.AddToGroup(kept, node);
            panel.RemoveGroup(removed);
            Floorplan floorplan = new Floorplan("plan", "", "noimage.png");
            panel.AddFloorplan(floorplan);
            panel.AddToFloorplan(floorplan, new NodeLocation(node, new PointF(1, 1)));
            panel.AddToFloorplan(floorplan, new GroupLocation(kept, new PointF(2, 2)));
            floorplan.Nodes[0].Location = new PointF(5, 6);
            panel.SaveFloorplan(floorplan);
            PushButtonPanel buttonPanel = new PushButtonPanel("panel", 2, "");
            panel.AddButtonPanel(buttonPanel);
            PushButton upper = new PushButton(buttonPanel, "up", 0, 0, "", true, ""), lower = new PushButton(buttonPanel, "down", 0, 1, "", true, "");
            upper.Actions.Add(Rig.NewAction(ActionType.GROUP_SET, "IdGroup", kept.Id.ToString(), "PowerState", "1"));
            buttonPanel.AddButtonGroup(new PushButtonGroup(Guid.NewGuid(), buttonPanel, upper, lower, 0));
            panel.SaveButtonPanel(buttonPanel);
            panel.AddCalendarEvent(new CalendarEvent("event", DateTime.Today, DateTime.Today, false, true, "", ""));
            panel.AddFile(new RalrorexFile(Guid.NewGuid().ToString(), "png", "picture", ""));
            panel.Settings.Language = "EN";
            panel.SaveSettings();
            Rig.Wait(() => rig.Db.LoadGateways()[0].Nodes[0].Power == PowerState.OFF);

            panel.Settings.BlockGatewaysCommunication = true;
            panel.SaveSettings();
            ControlPanel restarted = rig.Panel = rig.Start();

            Assert.Equal(PowerState.OFF, restarted.GetNodes().Single().Power);
            Assert.Equal("kept", restarted.Groups.Single().Name);
            Assert.Equal(node.Id, restarted.Groups.Single().Nodes.Single().Id);
            Floorplan loadedPlan = restarted.Floorplans.Single();
            Assert.Equal((new PointF(5, 6), "kept"), (loadedPlan.Nodes.Single().Location, loadedPlan.Groups.Single().Group.Name));
            PushButtonGroup loadedButtons = restarted.ButtonPanels.Single().ButtonGroups.Values.Single();
            Assert.Equal(("up", "down"), (loadedButtons.UpperButton.Name, loadedButtons.LowerButton.Name));
            Assert.Equal("kept", loadedButtons.UpperButton.Actions.Single().GetName(restarted));
            Assert.Equal("event", restarted.GetCalendarEvents(DateTime.Today, 0).Single().Name);
            Assert.Equal("picture", restarted.Files.Single().Name);
            Assert.Equal("EN", restarted.Settings.Language);
        }

        [Fact]
        public void RefreshTimeoutSetWhileDisconnectedSurvivesARestart()
        {
            using Rig rig = new Rig();
            Gateway gateway = new Gateway("offline", GatewayType.PowerSwitch, 52, IPAddress.Parse("127.0.7.32")) { RefreshTimeout = 120 };

            rig.Panel.AddGateway(gateway);

            Gateway loaded = rig.Db.LoadGateways().Single();
            loaded.Connected = true;
            Assert.Equal(120, loaded.RefreshTimeout);
        }

        [Fact]
        public void UploadedFilesArePublishedToTheWebRoot()
        {
            using Rig rig = new Rig();
            RalrorexFile file = new RalrorexFile(Guid.NewGuid().ToString(), "png", "picture", "");
            File.WriteAllText(Path.Combine(rig.Paths.FilesFolder, file.FileName), "image");
            File.WriteAllText(Path.Combine(rig.Paths.FilesFolder, "plan.png"), "plan");

            rig.Panel.InitializeFile(file);
            rig.Panel.AddFloorplan(new Floorplan("plan", "", "plan.png"));

            Assert.Equal("image", File.ReadAllText(Path.Combine(rig.Paths.WebRootFolder, "files", file.FileName)));
            Assert.Equal("plan", File.ReadAllText(Path.Combine(rig.Paths.WebRootFolder, "data", "plans", "plan.png")));
        }

        [Fact]
        public void DataBackupZipsConfigDataAndLog()
        {
            using Rig rig = new Rig();
            File.WriteAllText(Path.Combine(rig.Paths.ConfigFolder, "CoreConfig.cfg"), "Port: 80");
            File.WriteAllText(Path.Combine(rig.Paths.LogFolder, "app.log"), "log");
            string zip = Path.Combine(rig.Root, "backup.zip");
            int events = 0;
            rig.Panel.BackupStarted += (sender, e) => events++;
            rig.Panel.BackupFinished += (sender, e) => events++;

            rig.Panel.Backup(zip);

            Rig.Wait(() => events == 2);
            using ZipArchive archive = ZipFile.OpenRead(zip);
            List<string> entries = archive.Entries.Select(e => e.FullName.Replace('\\', '/')).ToList();
            Assert.Contains("config/CoreConfig.cfg", entries);
            Assert.Contains("data/database/database.sqlite", entries);
            Assert.Contains("log/app.log", entries);
        }
    }
}
