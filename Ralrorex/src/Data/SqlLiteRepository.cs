using Microsoft.Data.Sqlite;
using NLog;
using Ralrorex.Core;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using Action = Ralrorex.Core.Action;

namespace Ralrorex.Data
{
    /// <summary>
    /// SQL for the application data in the SQLite file that ASP.NET Identity shares. Each public
    /// call opens its own connection and runs in one transaction; a call made inside another
    /// joins it. Foreign keys are on, so deleting a row deletes what belongs to it. Saving an
    /// object with Id 0 inserts it and writes the new Id back onto it; saving one whose row is
    /// gone leaves its Id 0.
    /// </summary>
    public class SqlLiteRepository
    {
        private static Logger logger = LogManager.GetCurrentClassLogger();

        private const string GatewayColumns = "Name, Type, Channel, IPAddress, ConnectionTimeout, ErrorTimeout, RefreshTimeout";
        private const string NodeColumns = "GatewayId, HWPID, Type, Name, Number, Description, ConnectionTimeout, ConnectedDevice, Value, Power, CalibratedMin, CalibratedMax, RealMin, RealMax, PowerConsumption, FadeTime";
        private const string GroupColumns = "Name, Description, Power, Value, Auto, ScadaAddress, HysteresisMin, HysteresisMax";
        private const string PanelColumns = "Name, RowCount, Description";
        private const string ButtonColumns = "PanelId, Name, Value, SortOrder, Style, IsActive, Description";
        private const string ButtonGroupColumns = "PanelId, GUID, UpperButtonId, LowerButtonId, IsVisible, SortOrder";
        private const string CalendarColumns = "Name, StartTime, EndTime, IsPeriodic, IsActive, Days, ExceptDays, LastTimePerformed";
        private const string FileColumns = "GUID, Type, Name, Description";
        private const string UserExtensionColumns = "Id, UserName, UserRole, StartupPage, StartupObj, DefaultTimeout, ScreenTimeout, ScreenImageTimeout, ScreenON, ScreenFiles, Language, PushButtonColumnsCount, PushButtonVerticalCenter, PushButtonHorizontalCenter";

        private const string Schema = @"
CREATE TABLE IF NOT EXISTS Settings (Name TEXT PRIMARY KEY, Value TEXT);
CREATE TABLE IF NOT EXISTS GuiTexts (Id INTEGER PRIMARY KEY, GUID TEXT, CZ TEXT, EN TEXT, DE TEXT, PL TEXT);
CREATE TABLE IF NOT EXISTS Gateways (Id INTEGER PRIMARY KEY, Name TEXT, Type INTEGER, Channel INTEGER, IPAddress TEXT, ConnectionTimeout INTEGER, ErrorTimeout INTEGER, RefreshTimeout INTEGER, DataBackup BLOB, TrModuleBackup BLOB);
CREATE TABLE IF NOT EXISTS Nodes (Id INTEGER PRIMARY KEY, GatewayId INTEGER REFERENCES Gateways(Id) ON DELETE CASCADE, HWPID TEXT, Type INTEGER, Name TEXT, Number INTEGER, Description TEXT, ConnectionTimeout INTEGER, ConnectedDevice INTEGER, Value INTEGER, Power INTEGER, CalibratedMin INTEGER, CalibratedMax INTEGER, RealMin INTEGER, RealMax INTEGER, PowerConsumption INTEGER, FadeTime INTEGER);
CREATE TABLE IF NOT EXISTS NodePushButtons (Id INTEGER PRIMARY KEY, NodeId INTEGER REFERENCES Nodes(Id) ON DELETE CASCADE, ButtonIndex INTEGER);
CREATE TABLE IF NOT EXISTS Groups (Id INTEGER PRIMARY KEY, Name TEXT, Description TEXT, Power INTEGER, Value INTEGER, Auto INTEGER, ScadaAddress INTEGER, HysteresisMin INTEGER, HysteresisMax INTEGER);
CREATE TABLE IF NOT EXISTS GroupNodes (GroupId INTEGER REFERENCES Groups(Id) ON DELETE CASCADE, NodeId INTEGER REFERENCES Nodes(Id) ON DELETE CASCADE, PRIMARY KEY (GroupId, NodeId));
CREATE TABLE IF NOT EXISTS Floorplans (Id INTEGER PRIMARY KEY, Name TEXT, Description TEXT, File TEXT);
CREATE TABLE IF NOT EXISTS FloorplanNodes (FloorplanId INTEGER REFERENCES Floorplans(Id) ON DELETE CASCADE, NodeId INTEGER REFERENCES Nodes(Id) ON DELETE CASCADE, X REAL, Y REAL, PRIMARY KEY (FloorplanId, NodeId));
CREATE TABLE IF NOT EXISTS FloorplanGroups (FloorplanId INTEGER REFERENCES Floorplans(Id) ON DELETE CASCADE, GroupId INTEGER REFERENCES Groups(Id) ON DELETE CASCADE, X REAL, Y REAL, PRIMARY KEY (FloorplanId, GroupId));
CREATE TABLE IF NOT EXISTS PushButtonPanels (Id INTEGER PRIMARY KEY, Name TEXT, RowCount INTEGER, Description TEXT);
CREATE TABLE IF NOT EXISTS PushButtons (Id INTEGER PRIMARY KEY, PanelId INTEGER REFERENCES PushButtonPanels(Id) ON DELETE CASCADE, Name TEXT, Value INTEGER, SortOrder INTEGER, Style TEXT, IsActive INTEGER, Description TEXT);
CREATE TABLE IF NOT EXISTS PushButtonGroups (Id INTEGER PRIMARY KEY, PanelId INTEGER REFERENCES PushButtonPanels(Id) ON DELETE CASCADE, GUID TEXT, UpperButtonId INTEGER REFERENCES PushButtons(Id) ON DELETE SET NULL, LowerButtonId INTEGER REFERENCES PushButtons(Id) ON DELETE SET NULL, IsVisible INTEGER, SortOrder INTEGER);
CREATE TABLE IF NOT EXISTS CalendarEvents (Id INTEGER PRIMARY KEY, Name TEXT, StartTime TEXT, EndTime TEXT, IsPeriodic INTEGER, IsActive INTEGER, Days TEXT, ExceptDays TEXT, LastTimePerformed TEXT);
CREATE TABLE IF NOT EXISTS Actions (Id INTEGER PRIMARY KEY, ActionType INTEGER, SortOrder INTEGER,
    PushButtonId INTEGER REFERENCES PushButtons(Id) ON DELETE CASCADE,
    NodePushButtonId INTEGER REFERENCES NodePushButtons(Id) ON DELETE CASCADE,
    CalendarEventId INTEGER REFERENCES CalendarEvents(Id) ON DELETE CASCADE);
CREATE TABLE IF NOT EXISTS ActionParameters (ActionId INTEGER REFERENCES Actions(Id) ON DELETE CASCADE, Name TEXT, Value TEXT);
CREATE TABLE IF NOT EXISTS History (Id INTEGER PRIMARY KEY, NodeId INTEGER, Info TEXT, Timestamp TEXT);
CREATE TABLE IF NOT EXISTS Files (Id INTEGER PRIMARY KEY, GUID TEXT, Type TEXT, Name TEXT, Description TEXT);
CREATE TABLE IF NOT EXISTS UserExtensions (Id INTEGER PRIMARY KEY, UserName TEXT, UserRole TEXT, StartupPage TEXT, StartupObj TEXT, DefaultTimeout INTEGER, ScreenTimeout INTEGER, ScreenImageTimeout INTEGER, ScreenON INTEGER, ScreenFiles TEXT, Language TEXT, PushButtonColumnsCount INTEGER, PushButtonVerticalCenter INTEGER, PushButtonHorizontalCenter INTEGER);
CREATE TABLE IF NOT EXISTS ClientDevices (DeviceId TEXT PRIMARY KEY, UserName TEXT);";

        private string connectionString;
        private SqliteConnection connection;
        private SqliteTransaction transaction;

        public SqlLiteRepository(string dbFile)
        {
            connectionString = new SqliteConnectionStringBuilder { DataSource = dbFile, ForeignKeys = true }.ToString();
        }

        /// <summary>
        /// Creates the missing application tables and, while GuiTexts is empty, fills it from the
        /// embedded Data/GuiTexts.tsv (Id, CZ, EN, DE, PL; tab-separated, one header line).
        /// </summary>
        public void DatabaseCheck()
        {
            Run(() =>
            {
                Exec(Schema);
                if (Query("SELECT COUNT(*) FROM GuiTexts", r => r.GetInt32(0))[0] > 0)
                    return;

                using (Stream stream = typeof(SqlLiteRepository).Assembly.GetManifestResourceStream("Ralrorex.Data.GuiTexts.tsv"))
                using (StreamReader reader = new StreamReader(stream, Encoding.UTF8))
                {
                    foreach (string line in reader.ReadToEnd().Split('\n').Skip(1).Where(l => l.Trim().Length > 0))
                    {
                        string[] f = line.TrimEnd('\r').Split('\t');
                        Exec("INSERT INTO GuiTexts (Id, GUID, CZ, EN, DE, PL) VALUES (@p0, @p1, @p2, @p3, @p4, @p5)",
                            int.Parse(f[0]), Guid.NewGuid().ToString(), f.ElementAtOrDefault(1) ?? "", f.ElementAtOrDefault(2) ?? "", f.ElementAtOrDefault(3) ?? "", f.ElementAtOrDefault(4) ?? "");
                    }
                }
            });
        }

        public void UpdateDatabase(string query) => Run(() => { Exec(query); });

        /// <summary>
        /// Settings are rows of property name and invariant text; a property without a row keeps
        /// its default.
        /// </summary>
        public Settings LoadSettings()
        {
            Settings settings = new Settings();
            foreach ((string name, string value) in Run(() => Query("SELECT Name, Value FROM Settings", r => (r.GetString(0), r[1] as string))))
            {
                PropertyInfo property = typeof(Settings).GetProperty(name);
                if (property != null && property.CanWrite)
                    property.SetValue(settings, Convert.ChangeType(value, property.PropertyType, CultureInfo.InvariantCulture));
            }
            return settings;
        }

        public void SaveSettings(Settings settings)
        {
            Run(() =>
            {
                foreach (PropertyInfo property in typeof(Settings).GetProperties().Where(p => p.CanWrite))
                    Exec("INSERT OR REPLACE INTO Settings (Name, Value) VALUES (@p0, @p1)", property.Name, Convert.ToString(property.GetValue(settings), CultureInfo.InvariantCulture));
            });
        }

        public List<GuiTextItem> LoadGuiTexts()
        {
            return Run(() => Query("SELECT Id, GUID, CZ, EN, DE, PL FROM GuiTexts ORDER BY Id",
                r => new GuiTextItem { Id = r.GetInt32(0), GUID = r[1] as string, CZ = r[2] as string ?? "", EN = r[3] as string ?? "", DE = r[4] as string ?? "", PL = r[5] as string ?? "" }));
        }

        /// <summary>
        /// Panels with their button groups; buttons that belong to no group go to Buttons.
        /// </summary>
        public List<PushButtonPanel> GetButtonPanels()
        {
            return Run(() =>
            {
                List<PushButtonPanel> panels = Query($"SELECT Id, {PanelColumns} FROM PushButtonPanels ORDER BY Id",
                    r => new PushButtonPanel(r.GetInt32(0), r[1] as string, r.GetInt32(2), r[3] as string));
                foreach (PushButtonPanel panel in panels)
                {
                    Dictionary<int, PushButton> buttons = Query($"SELECT Id, {ButtonColumns} FROM PushButtons WHERE PanelId = @p0 ORDER BY SortOrder, Id",
                        r => new PushButton(r.GetInt32(0), panel, r[2] as string, r.GetInt32(3), r.GetInt32(4), r[5] as string, r.GetBoolean(6), r[7] as string), panel.Id)
                        .ToDictionary(b => b.Id);
                    foreach (PushButton button in buttons.Values)
                        button.Actions = LoadActions("PushButtonId", button.Id);

                    List<PushButtonGroup> groups = Query($"SELECT Id, {ButtonGroupColumns} FROM PushButtonGroups WHERE PanelId = @p0 ORDER BY SortOrder, Id",
                        r => new PushButtonGroup(r.GetInt32(0), Guid.Parse(r.GetString(2)), panel, r.IsDBNull(3) ? null : buttons.GetValueOrDefault(r.GetInt32(3)),
                            r.IsDBNull(4) ? null : buttons.GetValueOrDefault(r.GetInt32(4)), r.GetBoolean(5), r.GetInt32(6)), panel.Id);
                    foreach (PushButtonGroup group in groups)
                        panel.AddButtonGroup(group);
                    panel.Buttons.AddRange(buttons.Values.Where(b => !groups.Any(g => g.UpperButton == b || g.LowerButton == b)));
                }
                return panels;
            });
        }

        /// <summary>
        /// Saves the panel, its ungrouped buttons and its button groups with their buttons and
        /// actions, writing new Ids back before it returns.
        /// </summary>
        public void SaveButtonPanel(PushButtonPanel panel)
        {
            Run(() =>
            {
                panel.Id = Save("PushButtonPanels", panel.Id, PanelColumns, panel.Name, panel.RowCount, panel.Description);
                foreach (PushButton button in panel.Buttons)
                    SaveButton(button);
                foreach (PushButtonGroup group in panel.ButtonGroups.Values)
                    SaveButtonGroup(group);
            });
        }

        public void DeleteButtonPanel(PushButtonPanel panel) => Run(() => { Exec("DELETE FROM PushButtonPanels WHERE Id = @p0", panel.Id); });

        public void SaveButton(PushButton button)
        {
            Run(() =>
            {
                button.Id = Save("PushButtons", button.Id, ButtonColumns, button.Panel.Id, button.Name, button.Value, button.Order, button.Style, button.IsActive, button.Description);
                SaveActions("PushButtonId", button.Id, button.Actions);
            });
        }

        public void SaveButton(NodePushButton button)
        {
            Run(() =>
            {
                button.Id = Save("NodePushButtons", button.Id, "NodeId, ButtonIndex", button.Node.Id, button.Index);
                SaveActions("NodePushButtonId", button.Id, button.Actions);
            });
        }

        public void SaveButtonGroup(PushButtonGroup group)
        {
            Run(() =>
            {
                foreach (PushButton button in new[] { group.UpperButton, group.LowerButton }.Where(b => b != null))
                    SaveButton(button);
                group.Id = Save("PushButtonGroups", group.Id, ButtonGroupColumns, group.PushButtonPanel.Id, group.GUID.ToString(),
                    group.UpperButton?.Id, group.LowerButton?.Id, group.IsVisible, group.Order);
            });
        }

        public void DeleteButton(PushButton button) => Run(() => { Exec("DELETE FROM PushButtons WHERE Id = @p0", button.Id); });

        /// <summary>
        /// Deletes the group and its two buttons.
        /// </summary>
        public void DeleteButtonGroup(PushButtonGroup group)
        {
            Run(() =>
            {
                Exec("DELETE FROM PushButtonGroups WHERE Id = @p0", group.Id);
                Exec("DELETE FROM PushButtons WHERE Id IN (@p0, @p1)", group.UpperButton?.Id, group.LowerButton?.Id);
            });
        }

        /// <summary>
        /// Replaces the actions that belong to the button.
        /// </summary>
        public void SaveAction(PushButton button) => Run(() => SaveActions("PushButtonId", button.Id, button.Actions));

        public List<CalendarEvent> GetCalendar()
        {
            return Run(() =>
            {
                List<CalendarEvent> events = Query($"SELECT Id, {CalendarColumns} FROM CalendarEvents ORDER BY Id",
                    r => new CalendarEvent(r[1] as string, r.GetDateTime(2), r.GetDateTime(3), r.GetBoolean(4), r.GetBoolean(5), r[6] as string, r[7] as string)
                    {
                        Id = r.GetInt32(0),
                        lastTimePerformed = r.GetDateTime(8)
                    });
                foreach (CalendarEvent calendarEvent in events)
                    calendarEvent.Actions = LoadActions("CalendarEventId", calendarEvent.Id);
                return events;
            });
        }

        public void SaveCalendarEvent(CalendarEvent e)
        {
            Run(() =>
            {
                e.Id = Save("CalendarEvents", e.Id, CalendarColumns, e.Name, e.StartTime, e.EndTime, e.IsPeriodic, e.IsActive, e.Days, e.ExceptDays, e.lastTimePerformed);
                SaveActions("CalendarEventId", e.Id, e.Actions);
            });
        }

        public void DeleteCalendarEvent(CalendarEvent e) => Run(() => { Exec("DELETE FROM CalendarEvents WHERE Id = @p0", e.Id); });

        /// <summary>
        /// Gateways with their Nodes filled; push-button nodes get their buttons (0 to 4) with
        /// their actions. The backups stay unloaded (see RestoreGateway).
        /// </summary>
        public List<Gateway> GetGateways()
        {
            return Run(() =>
            {
                List<Gateway> gateways = Query($"SELECT Id, {GatewayColumns} FROM Gateways ORDER BY Id",
                    r => new Gateway(r.GetInt32(0), r[1] as string, (GatewayType)r.GetInt32(2), r.GetInt32(3), IPAddress.Parse(r.GetString(4)), r.GetInt32(5), r.GetInt32(6), r.GetInt32(7)));
                foreach (Gateway gateway in gateways)
                {
                    gateway.Nodes.AddRange(Query($"SELECT Id, {NodeColumns} FROM Nodes WHERE GatewayId = @p0 ORDER BY Id",
                        r => new Node(r.GetInt32(0), r[2] as string, (NodeType)r.GetInt32(3), r[4] as string, r.GetInt32(5), gateway, r[6] as string, r.GetInt32(7), (Device)r.GetInt32(8), r.GetInt32(9))
                        {
                            ConnectionTimeout = r.GetInt32(7),
                            Power = (PowerState)r.GetInt32(10),
                            CalibratedMin = r.GetInt32(11),
                            CalibratedMax = r.GetInt32(12),
                            RealMin = r.GetInt32(13),
                            RealMax = r.GetInt32(14),
                            PowerConsumption = r.GetInt32(15),
                            FadeTime = r.GetInt32(16)
                        }, gateway.Id));
                    foreach (Node node in gateway.Nodes)
                    {
                        foreach (NodePushButton button in Query("SELECT Id, ButtonIndex FROM NodePushButtons WHERE NodeId = @p0", r => new NodePushButton(r.GetInt32(0), node, r.GetInt32(1)), node.Id))
                        {
                            button.Actions = LoadActions("NodePushButtonId", button.Id);
                            node.Buttons[button.Index] = button;
                        }
                        // A push-button node has its five buttons, as a new one gets them.
                        for (int i = 0; i < 5 && node.Type == NodeType.Ralrorex_PushButton; i++)
                            node.Buttons.TryAdd(i, new NodePushButton(node, i));
                    }
                }
                return gateways;
            });
        }

        public void BackupGateway(Gateway gateway)
        {
            Run(() => { Exec("UPDATE Gateways SET DataBackup = @p0, TrModuleBackup = @p1 WHERE Id = @p2", gateway.DataBackup, gateway.TrModuleBackup, gateway.Id); });
        }

        /// <summary>
        /// Puts the stored backup onto the gateway; both stay null when there is none.
        /// </summary>
        public void RestoreGateway(Gateway gateway)
        {
            Run(() =>
            {
                byte[][] backup = Query("SELECT DataBackup, TrModuleBackup FROM Gateways WHERE Id = @p0", r => new[] { r[0] as byte[], r[1] as byte[] }, gateway.Id).FirstOrDefault() ?? new byte[2][];
                gateway.DataBackup = backup[0];
                gateway.TrModuleBackup = backup[1];
            });
        }

        public void SaveGateway(Gateway g)
        {
            Run(() => { g.Id = Save("Gateways", g.Id, GatewayColumns, g.Name, (int)g.Type, g.Channel, g.IPAddress?.ToString(), g.ConnectionTimeout, g.ErrorTimeout, g.StoredRefreshTimeout); });
        }

        /// <summary>
        /// Deletes the gateway with its nodes.
        /// </summary>
        public void DeleteGateway(Gateway gateway) => Run(() => { Exec("DELETE FROM Gateways WHERE Id = @p0", gateway.Id); });

        public void SaveHistoryInfo(int nodeId, string changeInfo)
        {
            Run(() => { Exec("INSERT INTO History (NodeId, Info, Timestamp) VALUES (@p0, @p1, @p2)", nodeId, changeInfo, DateTime.Now); });
        }

        /// <summary>
        /// CSV (";", text quoted) of the history from startTime to the end of endTime's day, in
        /// time order, with a header line.
        /// </summary>
        public string LoadHistory(DateTime startTime, DateTime endTime)
        {
            List<string> lines = Run(() => Query("SELECT h.Timestamp, h.NodeId, n.Name, h.Info FROM History h LEFT JOIN Nodes n ON n.Id = h.NodeId WHERE h.Timestamp >= @p0 AND h.Timestamp < @p1 ORDER BY h.Timestamp, h.Id",
                r => $"{r.GetDateTime(0):yyyy-MM-dd HH:mm:ss};{r.GetInt32(1)};{Csv(r[2] as string)};{Csv(r[3] as string)}", startTime, endTime.Date.AddDays(1)));
            lines.Insert(0, "Time;NodeId;Node;Info");
            return string.Join("\r\n", lines) + "\r\n";
        }

        public void DeleteHistory() => Run(() => { Exec("DELETE FROM History"); });

        /// <summary>
        /// Saves the node and its push buttons with their actions. A node whose row was deleted
        /// meanwhile is not written again and its Id becomes 0.
        /// </summary>
        public void SaveNode(Node n)
        {
            Run(() =>
            {
                n.Id = Save("Nodes", n.Id, NodeColumns, n.Gateway?.Id, Convert.ToHexString(n.HWPID ?? new byte[2]), (int)n.Type, n.Name, n.Number, n.Description, n.ConnectionTimeout,
                    (int)n.ConnectedDevice, n.Value, (int)n.Power, n.CalibratedMin, n.CalibratedMax, n.RealMin, n.RealMax, n.PowerConsumption, n.FadeTime);
                if (n.Id == 0)
                    return;
                foreach (NodePushButton button in n.Buttons.Values)
                    SaveButton(button);
            });
        }

        /// <summary>
        /// Deletes the node with its buttons, group memberships and floorplan positions.
        /// </summary>
        public void DeleteNode(Node node) => Run(() => { Exec("DELETE FROM Nodes WHERE Id = @p0", node.Id); });

        public void SaveUserExtension(UserExtension u)
        {
            Run(() =>
            {
                Exec($"INSERT OR REPLACE INTO UserExtensions ({UserExtensionColumns}) VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7, @p8, @p9, @p10, @p11, @p12, @p13)",
                    u.Id, u.UserName, u.UserRole, u.StartupPage, u.StartupObj, u.DefaultTimeout, u.ScreenTimeout, u.ScreenImageTimeout, u.ScreenON, u.ScreenFiles, u.Language,
                    u.PushButtonColumnsCount, u.PushButtonVerticalCenter, u.PushButtonHorizontalCenter);
            });
        }

        public List<UserExtension> LoadUserExtensions()
        {
            return Run(() => Query($"SELECT {UserExtensionColumns} FROM UserExtensions ORDER BY Id",
                r => new UserExtension(r.GetInt32(0), r[1] as string, r[2] as string, r[3] as string, r[4] as string, r.GetInt32(5), r.GetInt32(6), r.GetInt32(7), r.GetBoolean(8), r[9] as string,
                    r[10] as string, r.GetInt32(11), r.GetBoolean(12), r.GetBoolean(13))));
        }

        /// <summary>
        /// Groups without their nodes (see LoadNodeIds).
        /// </summary>
        public List<Group> LoadGroups()
        {
            return Run(() => Query($"SELECT Id, {GroupColumns} FROM Groups ORDER BY Id",
                r => new Group(r.GetInt32(0), r[1] as string, r[2] as string, (PowerState)r.GetInt32(3), r.GetInt32(4), r.GetInt32(5), r.GetInt32(6), r.GetInt32(7), r.GetInt32(8))));
        }

        public void SaveGroup(Group g)
        {
            Run(() => { g.Id = Save("Groups", g.Id, GroupColumns, g.Name, g.Description, (int)g.Power, g.Value, g.Auto, g.ScadaAddress, g.HysteresisMin, g.HysteresisMax); });
        }

        /// <summary>
        /// SaveGroup on a pool thread; the caller does not wait, and a failure is only logged.
        /// </summary>
        public Task SaveGroupAsync(Group group)
        {
            return Task.Run(() =>
            {
                try
                {
                    SaveGroup(group);
                }
                catch (Exception e)
                {
                    logger.Error(e, $"DB: Group '{group.Name}' not saved");
                }
            });
        }

        public void DeleteGroup(Group group) => Run(() => { Exec("DELETE FROM Groups WHERE Id = @p0", group.Id); });

        public void AddToGroup(Group group, Node node)
        {
            Run(() => { Exec("INSERT OR IGNORE INTO GroupNodes (GroupId, NodeId) VALUES (@p0, @p1)", group.Id, node.Id); });
        }

        public void RemoveFromGroup(Group group, Node node)
        {
            Run(() => { Exec("DELETE FROM GroupNodes WHERE GroupId = @p0 AND NodeId = @p1", group.Id, node.Id); });
        }

        public List<int> LoadNodeIds(Group group)
        {
            return Run(() => Query("SELECT NodeId FROM GroupNodes WHERE GroupId = @p0 ORDER BY rowid", r => r.GetInt32(0), group.Id));
        }

        /// <summary>
        /// Floorplans without their nodes and groups (see LoadNodeIds and LoadGroupIds).
        /// </summary>
        public List<Floorplan> LoadFloorplans()
        {
            return Run(() => Query("SELECT Id, Name, Description, File FROM Floorplans ORDER BY Id", r => new Floorplan(r.GetInt32(0), r[1] as string, r[2] as string, r[3] as string)));
        }

        /// <summary>
        /// Saves the floorplan and the positions of the nodes and groups already placed on it.
        /// </summary>
        public void SaveFloorplan(Floorplan f)
        {
            Run(() =>
            {
                f.Id = Save("Floorplans", f.Id, "Name, Description, File", f.Name, f.Description, f.File);
                foreach (NodeLocation l in f.Nodes)
                    Exec("UPDATE FloorplanNodes SET X = @p0, Y = @p1 WHERE FloorplanId = @p2 AND NodeId = @p3", l.Location.X, l.Location.Y, f.Id, l.Node.Id);
                foreach (GroupLocation l in f.Groups)
                    Exec("UPDATE FloorplanGroups SET X = @p0, Y = @p1 WHERE FloorplanId = @p2 AND GroupId = @p3", l.Location.X, l.Location.Y, f.Id, l.Group.Id);
            });
        }

        public void DeleteFloorplan(Floorplan floorplan) => Run(() => { Exec("DELETE FROM Floorplans WHERE Id = @p0", floorplan.Id); });

        public void AddToFloorplan(Floorplan f, NodeLocation l)
        {
            Run(() => { Exec("INSERT OR REPLACE INTO FloorplanNodes (FloorplanId, NodeId, X, Y) VALUES (@p0, @p1, @p2, @p3)", f.Id, l.Node.Id, l.Location.X, l.Location.Y); });
        }

        public void AddToFloorplan(Floorplan f, GroupLocation l)
        {
            Run(() => { Exec("INSERT OR REPLACE INTO FloorplanGroups (FloorplanId, GroupId, X, Y) VALUES (@p0, @p1, @p2, @p3)", f.Id, l.Group.Id, l.Location.X, l.Location.Y); });
        }

        public void RemoveFromFloorplan(Floorplan f, NodeLocation l)
        {
            Run(() => { Exec("DELETE FROM FloorplanNodes WHERE FloorplanId = @p0 AND NodeId = @p1", f.Id, l.Node.Id); });
        }

        public void RemoveFromFloorplan(Floorplan f, GroupLocation l)
        {
            Run(() => { Exec("DELETE FROM FloorplanGroups WHERE FloorplanId = @p0 AND GroupId = @p1", f.Id, l.Group.Id); });
        }

        public Dictionary<int, PointF> LoadNodeIds(Floorplan f)
        {
            return Run(() => Query("SELECT NodeId, X, Y FROM FloorplanNodes WHERE FloorplanId = @p0", r => (r.GetInt32(0), new PointF(r.GetFloat(1), r.GetFloat(2))), f.Id)
                .ToDictionary(p => p.Item1, p => p.Item2));
        }

        public Dictionary<int, PointF> LoadGroupIds(Floorplan f)
        {
            return Run(() => Query("SELECT GroupId, X, Y FROM FloorplanGroups WHERE FloorplanId = @p0", r => (r.GetInt32(0), new PointF(r.GetFloat(1), r.GetFloat(2))), f.Id)
                .ToDictionary(p => p.Item1, p => p.Item2));
        }

        /// <summary>
        /// Each device is bound to its user's extension through the manager.
        /// </summary>
        public List<ClientDevice> LoadClientDevices(UserExtensionManager userExtensionManager)
        {
            return Run(() => Query("SELECT DeviceId, UserName FROM ClientDevices", r => (r.GetString(0), r[1] as string)))
                .Select(d => new ClientDevice(d.Item1, userExtensionManager.GetUserExtension(d.Item2))).ToList();
        }

        public void SaveClientDevices(ClientDevice clientDevice)
        {
            Run(() => { Exec("INSERT OR REPLACE INTO ClientDevices (DeviceId, UserName) VALUES (@p0, @p1)", clientDevice.DeviceId, clientDevice.UserName); });
        }

        /// <summary>
        /// The user's role name from the Identity tables; "" without one.
        /// </summary>
        public string GetUserRole(string userName)
        {
            return Run(() => Query("SELECT r.Name FROM AspNetUsers u JOIN AspNetUserRoles ur ON ur.UserId = u.Id JOIN AspNetRoles r ON r.Id = ur.RoleId WHERE u.UserName = @p0",
                r => r.GetString(0), userName).FirstOrDefault() ?? "");
        }

        public void SaveFile(RalrorexFile file)
        {
            Run(() => { file.Id = Save("Files", file.Id, FileColumns, file.GUID, file.Type, file.Name, file.Description); });
        }

        public void DeleteFile(RalrorexFile file) => Run(() => { Exec("DELETE FROM Files WHERE Id = @p0", file.Id); });

        public List<RalrorexFile> LoadFiles()
        {
            return Run(() => Query($"SELECT Id, {FileColumns} FROM Files ORDER BY Id", r => new RalrorexFile(r.GetInt32(0), r[1] as string, r[2] as string, r[3] as string, r[4] as string)));
        }

        private List<Action> LoadActions(string ownerColumn, int ownerId)
        {
            List<Action> actions = Query($"SELECT Id, ActionType, SortOrder FROM Actions WHERE {ownerColumn} = @p0 ORDER BY SortOrder, Id",
                r => new Action((ActionType)r.GetInt32(1)) { Id = r.GetInt32(0), Order = r.GetInt32(2) }, ownerId);
            foreach (Action action in actions)
                action.Parameters = Query("SELECT Name, Value FROM ActionParameters WHERE ActionId = @p0 ORDER BY rowid", r => new ActionParameter(r[0] as string, r[1] as string, action), action.Id);
            return actions;
        }

        /// <summary>
        /// Replaces the owner's actions and their parameters; each action gets a new Id.
        /// </summary>
        private void SaveActions(string ownerColumn, int ownerId, List<Action> actions)
        {
            Exec($"DELETE FROM Actions WHERE {ownerColumn} = @p0", ownerId);
            foreach (Action action in actions ?? new List<Action>())
            {
                action.Id = Save("Actions", 0, $"{ownerColumn}, ActionType, SortOrder", ownerId, (int)action.ActionType, action.Order);
                foreach (ActionParameter parameter in action.Parameters)
                    Exec("INSERT INTO ActionParameters (ActionId, Name, Value) VALUES (@p0, @p1, @p2)", action.Id, parameter.Name, parameter.Value);
            }
        }

        private static string Csv(string text) => "\"" + (text ?? "").Replace("\"", "\"\"") + "\"";

        /// <summary>
        /// Runs the work in one connection and transaction, or inside the one already open.
        /// </summary>
        private T Run<T>(Func<T> work)
        {
            if (connection != null)
                return work();
            try
            {
                using (connection = new SqliteConnection(connectionString))
                {
                    connection.Open();
                    using (transaction = connection.BeginTransaction())
                    {
                        T result = work();
                        transaction.Commit();
                        return result;
                    }
                }
            }
            finally
            {
                connection = null;
                transaction = null;
            }
        }

        private void Run(System.Action work) => Run(() => { work(); return 0; });

        private SqliteCommand Command(string sql, object[] values)
        {
            SqliteCommand command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = sql;
            for (int i = 0; i < values.Length; i++)
                command.Parameters.AddWithValue("@p" + i, values[i] ?? DBNull.Value);
            return command;
        }

        private int Exec(string sql, params object[] values)
        {
            using (SqliteCommand command = Command(sql, values))
                return command.ExecuteNonQuery();
        }

        private List<T> Query<T>(string sql, Func<SqliteDataReader, T> map, params object[] values)
        {
            List<T> rows = new List<T>();
            using (SqliteCommand command = Command(sql, values))
            using (SqliteDataReader reader = command.ExecuteReader())
                while (reader.Read())
                    rows.Add(map(reader));
            return rows;
        }

        /// <summary>
        /// Inserts a row (id 0) and returns its new Id, or updates row id and returns id; 0 when
        /// that row is gone. The columns are ", "-separated and take the values in order.
        /// </summary>
        private int Save(string table, int id, string columns, params object[] values)
        {
            string[] names = columns.Split(", ");
            if (id == 0)
                return Query($"INSERT INTO {table} ({columns}) VALUES ({string.Join(", ", names.Select((n, i) => "@p" + i))}) RETURNING Id", r => r.GetInt32(0), values)[0];
            string set = string.Join(", ", names.Select((n, i) => $"{n} = @p{i}"));
            return Exec($"UPDATE {table} SET {set} WHERE Id = @p{names.Length}", values.Append(id).ToArray()) > 0 ? id : 0;
        }
    }
}
