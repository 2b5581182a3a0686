using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using JBlazor;
using Microsoft.AspNetCore.Identity;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.DependencyInjection;
using Ralrorex.Core;
using Ralrorex.Data;
using Xunit;
using IdentityUser = JBlazor.IdentityUser;

namespace Ralrorex.Tests
{
    /// <summary>
    /// Each entity family saved through DbManager loads back through a new DbManager on the same
    /// database file.
    /// </summary>
    public class DataTests : IDisposable
    {
        private readonly string file = Path.Combine(Path.GetTempPath(), "ralrorex-db-" + Guid.NewGuid().ToString("N") + ".sqlite");
        private readonly DbManager db;
        private readonly ServiceCollection services = new ServiceCollection();

        public DataTests()
        {
            db = new DbManager(file);
        }

        public void Dispose()
        {
            SqliteConnection.ClearAllPools();
            File.Delete(file);
        }

        private static Core.Action NewAction(ActionType type, params string[] nameValues)
        {
            var action = new Core.Action(type) { Order = 1 };
            for (int i = 0; i < nameValues.Length; i += 2)
                action.Parameters.Add(new ActionParameter(nameValues[i], nameValues[i + 1], action));
            return action;
        }

        private static string Text(List<Core.Action> actions) => string.Join("/", actions.Select(a => $"{a.ActionType}:{a.Order}:{a.GetParameters()}"));

        /// <summary>
        /// Identity's tables in the same file, a user "user" in role "User", and the managers on top.
        /// </summary>
        private UserExtensionManager Users()
        {
            services.AddLogging();
            services.AddDbContext<IdentitySqlContext>(o => o.UseSqlite("Data Source=" + file));
            services.AddIdentity<IdentityUser, IdentityUserRole>().AddEntityFrameworkStores<IdentitySqlContext>();
            using (ServiceProvider provider = services.BuildServiceProvider())
            {
                provider.GetRequiredService<IdentitySqlContext>().GetService<IRelationalDatabaseCreator>().CreateTables();
                provider.GetRequiredService<RoleManager<IdentityUserRole>>().CreateAsync(new IdentityUserRole("User")).Wait();
                var userManager = provider.GetRequiredService<UserManager<IdentityUser>>();
                var user = new IdentityUser { UserName = "user" };
                userManager.CreateAsync(user).Wait();
                userManager.AddToRoleAsync(user, "User").Wait();
            }
            return new UserExtensionManager(db, services);
        }

        [Fact]
        public void AFreshFileGetsEveryTableAndTheGuiTexts()
        {
            using (var connection = new SqliteConnection("Data Source=" + file))
            {
                connection.Open();
                var command = connection.CreateCommand();
                command.CommandText = "SELECT name FROM sqlite_master WHERE type = 'table'";
                var tables = new List<string>();
                using (var reader = command.ExecuteReader())
                    while (reader.Read())
                        tables.Add(reader.GetString(0));
                foreach (string table in new[] { "Settings", "GuiTexts", "Gateways", "Nodes", "NodePushButtons", "Groups", "GroupNodes", "Floorplans", "FloorplanNodes", "FloorplanGroups",
                    "PushButtonPanels", "PushButtons", "PushButtonGroups", "CalendarEvents", "Actions", "ActionParameters", "History", "Files", "UserExtensions", "ClientDevices" })
                    Assert.Contains(table, tables);
            }

            int rows;
            using (var tsv = typeof(DbManager).Assembly.GetManifestResourceStream("Ralrorex.Data.GuiTexts.tsv"))
                rows = new StreamReader(tsv).ReadToEnd().Split('\n').Skip(1).Count(l => l.Trim().Length > 0);
            Assert.True(rows > 100);
            var texts = new GuiTextManager(new DbManager(file));
            Assert.Equal(rows, texts.AllTextItems().Count);
            GuiTextItem item = texts.AllTextItems().First(t => t.EN != "");
            Assert.Equal(item.EN, texts.GetText(item.Id, "EN"));
            Assert.Equal(item.CZ, texts.GetText(item.Id, "DE"));
        }

        [Fact]
        public void GatewaysLoadBackWithNodesButtonsActionsAndBackup()
        {
            var gateway = new Gateway("G1", GatewayType.Mixed, 3, IPAddress.Parse("127.0.0.1"));
            db.SaveGateway(gateway);
            Assert.NotEqual(0, gateway.Id);
            var dali = new Node("Lamp", NodeType.Ralrorex_DaliBridge, 4, gateway) { Description = "hall", Power = PowerState.OFF, Value = 40, FadeTime = 3, PowerConsumption = 36, ConnectedDevice = Device.PLUG };
            var buttons = new Node("Wall", NodeType.Ralrorex_PushButton, 5, gateway);
            buttons.Buttons[2].Actions.Add(NewAction(ActionType.GROUP_SET, "IdGroup", "7", "PowerState", "1"));
            db.SaveNode(dali);
            db.SaveNode(buttons);
            gateway.DataBackup = new byte[] { 1, 2, 3 };
            gateway.TrModuleBackup = new byte[] { 4 };
            db.SaveGatewayBackup(gateway);

            Gateway loaded = new DbManager(file).LoadGateways().Single();
            Assert.Equal((gateway.Id, "G1", GatewayType.Mixed, 3, "127.0.0.1"), (loaded.Id, loaded.Name, loaded.Type, loaded.Channel, loaded.IPAddress.ToString()));
            Node node = loaded.Nodes.Single(n => n.Id == dali.Id);
            Assert.Equal(("Lamp", NodeType.Ralrorex_DaliBridge, 4, "hall", PowerState.OFF, 40, 3, 36, Device.PLUG),
                (node.Name, node.Type, node.Number, node.Description, node.Power, node.Value, node.FadeTime, node.PowerConsumption, node.ConnectedDevice));
            Node pushButtons = loaded.Nodes.Single(n => n.Id == buttons.Id);
            Assert.Equal(5, pushButtons.Buttons.Count);
            Assert.Equal(Text(buttons.Buttons[2].Actions), Text(pushButtons.Buttons[2].Actions));
            Assert.Empty(pushButtons.Buttons[0].Actions);

            new DbManager(file).LoadGatewayBackup(loaded);
            Assert.Equal(new byte[] { 1, 2, 3 }, loaded.DataBackup);
            Assert.Equal(new byte[] { 4 }, loaded.TrModuleBackup);
        }

        [Fact]
        public void TwoNewNodesSavedInARowAreBothStoredAndLaterSavesFollow()
        {
            var gateway = new Gateway("G1", GatewayType.PowerSwitch, 0, IPAddress.Parse("127.0.0.1"));
            db.SaveGateway(gateway);
            var first = new Node("A", NodeType.Ralrorex_PowerSwitch, 1, gateway);
            var second = new Node("B", NodeType.Ralrorex_PowerSwitch, 2, gateway);
            db.SaveNode(first);
            db.SaveNode(second);
            Assert.Equal(new[] { "A", "B" }, db.LoadGateways().Single().Nodes.Select(n => n.Name));

            second.Name = "B2";
            db.SaveNode(second);
            Rig.Wait(() => db.LoadGateways().Single().Nodes.Any(n => n.Name == "B2"));
        }

        [Fact]
        public void GroupsLoadBackWithTheirMembers()
        {
            var gateway = new Gateway("G1", GatewayType.Mixed, 0, IPAddress.Parse("127.0.0.1"));
            db.SaveGateway(gateway);
            var nodes = Enumerable.Range(1, 3).Select(i => new Node("N" + i, NodeType.Ralrorex_PowerSwitch, i, gateway)).ToList();
            nodes.ForEach(db.SaveNode);
            var group = new Group(0, "Hall", "first floor", PowerState.ON, 70, 1, 12, 300, 500);
            db.SaveGroup(group);
            nodes.ForEach(n => db.AddToGroup(group, n));
            db.RemoveFromGroup(group, nodes[1]);

            var manager = new DbManager(file);
            Group loaded = manager.LoadGroups().Single();
            Assert.Equal((group.Id, "Hall", "first floor", PowerState.ON, 70, 1, 12, 300, 500),
                (loaded.Id, loaded.Name, loaded.Description, loaded.Power, loaded.Value, loaded.Auto, loaded.ScadaAddress, loaded.HysteresisMin, loaded.HysteresisMax));
            Assert.Equal(new[] { nodes[0].Id, nodes[2].Id }, manager.LoadNodeIds(loaded));
        }

        [Fact]
        public void FloorplansLoadBackWithPositions()
        {
            var gateway = new Gateway("G1", GatewayType.Mixed, 0, IPAddress.Parse("127.0.0.1"));
            db.SaveGateway(gateway);
            var node = new Node("N", NodeType.Ralrorex_PowerSwitch, 1, gateway);
            db.SaveNode(node);
            var group = new Group("Hall", "", PowerState.OFF, 100);
            db.SaveGroup(group);
            var floorplan = new Floorplan("Ground", "plan", "abc.png");
            db.SaveFloorplan(floorplan);
            var nodeLocation = new NodeLocation(node, new PointF(10, 20));
            floorplan.AddNode(nodeLocation);
            db.AddToFloorplan(floorplan, nodeLocation);
            db.AddToFloorplan(floorplan, new GroupLocation(group, new PointF(5.5f, 6)));
            nodeLocation.Location = new PointF(30, 40);
            db.SaveFloorplan(floorplan);

            var manager = new DbManager(file);
            Floorplan loaded = manager.LoadFloorplans().Single();
            Assert.Equal((floorplan.Id, "Ground", "plan", "abc.png"), (loaded.Id, loaded.Name, loaded.Description, loaded.File));
            Assert.Equal(new PointF(30, 40), manager.LoadNodeIds(loaded)[node.Id]);
            Assert.Equal(new PointF(5.5f, 6), manager.LoadGroupIds(loaded)[group.Id]);
        }

        [Fact]
        public void ButtonPanelsLoadBackWithGroupsButtonsAndActions()
        {
            var panel = new PushButtonPanel("Office", 4, "desk");
            db.SaveButtonPanel(panel);
            var upper = new PushButton(panel, "On", 0, 0, "green", true, "up");
            upper.Actions.Add(NewAction(ActionType.RALROREX_DALIBRIDGE_SET, "IdNode", "3", "Value", "80"));
            var group = new PushButtonGroup(Guid.NewGuid(), panel, upper, new PushButton(panel, "Off", 0, 0, "red", true, ""), 0);
            panel.AddButtonGroup(group);
            var spare = new PushButtonGroup(Guid.NewGuid(), panel, new PushButton(panel, "X", 0, 0, "", true, ""), new PushButton(panel, "Y", 0, 0, "", true, ""), 1);
            db.SaveButtonPanel(panel);
            db.SaveButtonGroup(spare);
            Assert.True(group.Id != 0 && upper.Id != 0 && spare.Id != 0);
            db.DeleteButtonGroup(spare);

            PushButtonPanel loaded = new DbManager(file).LoadButtonPanels().Single();
            Assert.Equal((panel.Id, "Office", 4, "desk"), (loaded.Id, loaded.Name, loaded.RowCount, loaded.Description));
            PushButtonGroup loadedGroup = loaded.ButtonGroups.Values.Single();
            Assert.Equal((group.Id, group.GUID, true, 0), (loadedGroup.Id, loadedGroup.GUID, loadedGroup.IsVisible, loadedGroup.Order));
            Assert.Equal((upper.Id, "On", "green", "up"), (loadedGroup.UpperButton.Id, loadedGroup.UpperButton.Name, loadedGroup.UpperButton.Style, loadedGroup.UpperButton.Description));
            Assert.Equal("Off", loadedGroup.LowerButton.Name);
            Assert.Equal(Text(upper.Actions), Text(loadedGroup.UpperButton.Actions));
            Assert.Empty(loaded.Buttons);
        }

        [Fact]
        public void CalendarEventsLoadBackWithActions()
        {
            var start = new DateTime(2025, 3, 1, 7, 30, 0);
            var e = new CalendarEvent("Morning", start, start.AddMonths(1), true, true, "d1|d2", "03.03.2025") { lastTimePerformed = start.AddDays(1) };
            e.Actions.Add(NewAction(ActionType.GROUP_SET, "IdGroup", "2", "PowerState", "1", "Delay", "00:00:05"));
            db.SaveCalendarEvent(e);

            CalendarEvent loaded = new DbManager(file).LoadCalendar().Single();
            Assert.Equal((e.Id, "Morning", start, start.AddMonths(1), true, true, "d1|d2", "03.03.2025", start.AddDays(1)),
                (loaded.Id, loaded.Name, loaded.StartTime, loaded.EndTime, loaded.IsPeriodic, loaded.IsActive, loaded.Days, loaded.ExceptDays, loaded.lastTimePerformed));
            Assert.Equal(Text(e.Actions), Text(loaded.Actions));
        }

        [Fact]
        public void UserExtensionsAndClientDevicesLoadBack()
        {
            UserExtensionManager users = Users();
            Assert.Equal("User", db.GetUserRole("user"));
            var devices = new ClientDeviceManager(db, users);
            ClientDevice device = devices.GetClientDevice("dev-1", "user");
            device.UserExtension.StartupPage = "Buttons";
            device.UserExtension.ScreenFiles = "1:c";
            db.SaveUserExtension(device.UserExtension);
            db.SaveClientDevice(device);
            Assert.Equal("Guest", devices.GetClientDevice("dev-2").UserName);
            Rig.Wait(() => db.LoadUserExtensions().Any(u => u.UserName == "user" && u.StartupPage == "Buttons"));

            var manager = new DbManager(file);
            UserExtension loaded = manager.LoadUserExtensions().Single(u => u.UserName == "user");
            Assert.Equal((device.UserExtension.Id, "User", "Buttons", "1:c", 6), (loaded.Id, loaded.UserRole, loaded.StartupPage, loaded.ScreenFiles, loaded.PushButtonColumnsCount));
            var loadedDevices = new ClientDeviceManager(manager, new UserExtensionManager(manager, services));
            int changed = 0;
            ClientDevice known = loadedDevices.GetClientDevice("dev-1");
            known.UserExtensionChanged += () => changed++;
            Assert.Equal("user", known.UserName);
            Assert.Same(known, loadedDevices.GetClientDevice("dev-1", "Guest"));
            Assert.Equal(("Guest", 1), (known.UserName, changed));
        }

        [Fact]
        public void SettingsFilesAndHistoryLoadBack()
        {
            Settings settings = db.LoadSettings();
            settings.Language = "EN";
            settings.GuestAllowed = false;
            settings.ScadaHeartbeatAddress = 17;
            settings.ScadaIP = "127.0.0.1:502";
            settings.ServiceMode = true;
            db.SaveSettings(settings);
            var file1 = new RalrorexFile(Guid.NewGuid().ToString(), "png", "logo", "");
            var file2 = new RalrorexFile(Guid.NewGuid().ToString(), "jpg", "old", "");
            db.SaveFile(file1);
            db.SaveFile(file2);
            file1.Name = "logo2";
            db.SaveFile(file1);
            db.DeleteFile(file2);
            db.SaveHistoryInfo(9, "Power \"ON\"");

            var manager = new DbManager(file);
            Settings loaded = manager.LoadSettings();
            Assert.Equal(("EN", false, 17, "127.0.0.1:502", true), (loaded.Language, loaded.GuestAllowed, loaded.ScadaHeartbeatAddress, loaded.ScadaIP, loaded.ServiceMode));
            RalrorexFile loadedFile = manager.LoadFiles().Single();
            Assert.Equal((file1.Id, file1.GUID, "png", "logo2"), (loadedFile.Id, loadedFile.GUID, loadedFile.Type, loadedFile.Name));
            string[] today = manager.LoadHistory(DateTime.Today, DateTime.Today).Trim().Split("\r\n");
            Assert.Equal(2, today.Length);
            Assert.EndsWith(";9;\"\";\"Power \"\"ON\"\"\"", today[1]);
            Assert.Single(manager.LoadHistory(DateTime.Today.AddDays(-3), DateTime.Today.AddDays(-1)).Trim().Split("\r\n"));
        }
    }
}
