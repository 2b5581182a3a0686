using JBlazor;
using NLog;
using Ralrorex.Data;
using Ralrorex.HAL;
using Ralrorex.SCADA;
using Ralrorex.Shared;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace Ralrorex.Core
{
    /// <summary>
    /// The one instance every screen and the hardware layer run through. It holds what was loaded
    /// from the database, persists each change through DbManager, turns state changes into HAL
    /// commands, and runs what nothing else starts: gateway polling, push-button and calendar
    /// actions, automatic regulation output, history and the SCADA link.
    /// </summary>
    public class ControlPanel
    {
        private static Logger logger = LogManager.GetCurrentClassLogger();

        private HalManager halManager;
        private DbManager dbManager;
        private PathConfig pathConfig;
        private UserExtensionManager userExtensionManager;

        private List<CalendarEvent> calendarEvents;
        /// <summary>
        /// Ticks every second: gateway polling and due calendar events.
        /// </summary>
        private Timer timer;
        private object timerLock = new object();
        private Dictionary<Gateway, DateTime> lastPolls = new Dictionary<Gateway, DateTime>();
        /// <summary>
        /// Last history entry per node and the fade time last sent, by node instance.
        /// </summary>
        private ConcurrentDictionary<Node, string> lastHistory = new ConcurrentDictionary<Node, string>(ReferenceEqualityComparer.Instance);
        private ConcurrentDictionary<Node, int> sentFadeTimes = new ConcurrentDictionary<Node, int>(ReferenceEqualityComparer.Instance);

        private ScadaManager scadaManager;
        private Timer scadaTimer;
        private object scadaLock = new object();
        private string scadaSignature;

        public Settings Settings { get; private set; }
        public List<Gateway> Gateways { get; private set; }
        public List<Group> Groups { get; private set; }
        public List<Floorplan> Floorplans { get; private set; }
        public List<PushButtonPanel> ButtonPanels { get; private set; }
        public List<RalrorexFile> Files { get; private set; }

        public event EventHandler GatewayAdded;
        public event EventHandler GatewayRemoved;
        public event System.Action NodesChanged;
        public event Action<Group> GroupAdded;
        public event Action<Group> GroupRemoved;
        public event Action<Floorplan> FloorplanAdded;
        public event Action<Floorplan> FloorplanRemoved;
        public event Action<Floorplan> FloorplanSaved;
        public event Action<PushButtonPanel> ButtonpanelAdded;
        public event Action<PushButtonPanel> ButtonpanelRemoved;
        public event Action<PushButtonPanel> ButtonpanelSaved;
        public event Action<CalendarEvent> CalendarEventAdded;
        public event Action<CalendarEvent> CalendarEventChanged;
        public event Action<CalendarEvent> CalendarEventRemoved;
        public event Action<RalrorexFile> FileAdded;
        public event Action<RalrorexFile> FileRemoved;
        public event Action<RalrorexFile> FileSaved;
        public event Action<string> HistoryLoaded;
        public event EventHandler BackupStarted;
        public event EventHandler BackupFinished;
        /// <summary>
        /// Relayed from HalManager; the sender is the HalCommand.
        /// </summary>
        public event EventHandler HalCommandAdded;
        public event EventHandler HalCommandStarted;
        public event EventHandler HalCommandFinished;

        public ControlPanel(HalManager halManager, DbManager dbManager, PathConfig pathConfig, ClientDeviceManager clientDeviceManager, UserExtensionManager userExtensionManager)
        {
            this.halManager = halManager;
            this.dbManager = dbManager;
            this.pathConfig = pathConfig;
            this.userExtensionManager = userExtensionManager;

            Settings = dbManager.LoadSettings();
            Gateways = dbManager.LoadGateways();
            List<Node> nodes = GetNodes();

            Groups = dbManager.LoadGroups();
            foreach (Group group in Groups)
            {
                List<int> nodeIds = dbManager.LoadNodeIds(group);
                group.LoadNodes(nodes.FindAll(n => nodeIds.Contains(n.Id)));
            }

            Floorplans = dbManager.LoadFloorplans();
            foreach (Floorplan floorplan in Floorplans)
            {
                foreach (var item in dbManager.LoadNodeIds(floorplan))
                {
                    Node node = nodes.Find(n => n.Id == item.Key);
                    if (node != null)
                        floorplan.Nodes.Add(new NodeLocation(node, item.Value));
                }
                foreach (var item in dbManager.LoadGroupIds(floorplan))
                {
                    Group group = Groups.Find(g => g.Id == item.Key);
                    if (group != null)
                        floorplan.Groups.Add(new GroupLocation(group, item.Value));
                }
                PublishFile(floorplan.File, Path.Combine("data", "plans"));
            }

            ButtonPanels = dbManager.LoadButtonPanels();

            // Occurrences already past when the program starts are not caught up.
            calendarEvents = dbManager.LoadCalendar();
            foreach (CalendarEvent calendarEvent in calendarEvents)
            {
                if (calendarEvent.lastTimePerformed == DateTime.MinValue)
                    calendarEvent.lastTimePerformed = DateTime.Now;
            }

            Files = dbManager.LoadFiles();
            foreach (RalrorexFile file in Files)
            {
                PublishFile(file.FileName, "files");
            }

            foreach (Gateway gateway in Gateways)
            {
                AttachGateway(gateway);
            }
            foreach (Group group in Groups)
            {
                AttachGroup(group);
            }

            halManager.CommandAdded += HalManager_CommandAdded;
            halManager.CommandStarted += HalManager_CommandStarted;
            halManager.CommandFinished += HalManager_CommandFinished;

            ApplySettings();
            halManager.InitializeGateways(this);

            timer = new Timer(Timer_Tick, null, 1000, 1000);
        }

        #region Queries

        public List<Node> GetNodes()
        {
            return Gateways.SelectMany(g => g.Nodes).ToList();
        }

        public List<Node> GetNodes(List<Node> excludeNodes, List<NodeType> excludeTypes)
        {
            return GetNodes().FindAll(n => !excludeTypes.Contains(n.Type) && !excludeNodes.Exists(e => e.Id == n.Id));
        }

        public List<Group> GetGroups(Node node)
        {
            return Groups.FindAll(g => g.Nodes.Exists(n => n.Id == node.Id));
        }

        public List<Floorplan> GetFloorplans(Node node)
        {
            return Floorplans.FindAll(f => f.Nodes.Exists(l => l.Node.Id == node.Id));
        }

        /// <summary>
        /// The events occurring on that day whose start time falls in that hour.
        /// </summary>
        public List<CalendarEvent> GetCalendarEvents(DateTime day, int hour)
        {
            return calendarEvents.FindAll(e => e.StartTime.Hour == hour && OccursOn(e, day.Date));
        }

        /// <summary>
        /// A one-off event occurs on its start date; a periodic one from its start date up to its
        /// end date on each day of Days. Dates in ExceptDays are skipped.
        /// </summary>
        private bool OccursOn(CalendarEvent calendarEvent, DateTime day)
        {
            if (day < calendarEvent.StartTime.Date || calendarEvent.ExceptDays.Split('|').Contains(day.ToString("dd.MM.yyyy")))
                return false;
            if (!calendarEvent.IsPeriodic)
                return day == calendarEvent.StartTime.Date;

            return day <= calendarEvent.EndTime.Date && calendarEvent.Days.Split('|').Contains("d" + (int)day.DayOfWeek);
        }

        /// <summary>
        /// Users whose screen-saver list holds the file ("id:size" entries joined by '|').
        /// </summary>
        public List<UserExtension> GetUserExtensions(RalrorexFile file)
        {
            return userExtensionManager.UserExtensions.FindAll(u => (u.ScreenFiles ?? "").Split('|').Any(f => f.StartsWith(file.Id + ":")));
        }

        public UserExtension GetUserExtension(int userId)
        {
            return userExtensionManager.UserExtensions.Find(u => u.Id == userId);
        }

        public bool IsFreeIPAddress(IPAddress iPAddress)
        {
            return !Gateways.Exists(g => g.IPAddress.Equals(iPAddress));
        }

        #endregion

        #region Gateways and nodes

        public void AddGateway(Gateway gateway)
        {
            dbManager.SaveGateway(gateway);
            Gateways.Add(gateway);
            AttachGateway(gateway);
            GatewayAdded?.Invoke(gateway, new EventArgs());
        }

        public void SaveGateway(Gateway gateway)
        {
            dbManager.SaveGateway(gateway);
            foreach (Node node in gateway.Nodes)
            {
                dbManager.SaveNode(node);
            }
            gateway.OnGatewaySavedToDB();
        }

        public void RemoveGateway(Gateway gateway)
        {
            foreach (Node node in gateway.Nodes.ToList())
            {
                RemoveNode(node);
            }
            dbManager.DeleteGateway(gateway);
            Gateways.Remove(gateway);
            DetachGateway(gateway);
            GatewayRemoved?.Invoke(gateway, new EventArgs());
        }

        /// <summary>
        /// Saves the node with its push-button actions, and sends a changed DALI fade time.
        /// </summary>
        public void SaveNode(Node node)
        {
            dbManager.SaveNode(node);
            if (node.Type == NodeType.Ralrorex_DaliBridge && sentFadeTimes.TryGetValue(node, out int fadeTime) && fadeTime != node.FadeTime)
            {
                sentFadeTimes[node] = node.FadeTime;
                AddCommand(new HalCommand(HalCommandScope.Gateway, CommandName.SET_DALIBRIDGE_FADE, node.Gateway));
            }
        }

        /// <summary>
        /// Takes the node out of its gateway, its groups and floorplans, and deletes it.
        /// </summary>
        public void RemoveNode(Node node)
        {
            Gateway gateway = node.Gateway;
            gateway.Nodes.Remove(node);
            foreach (Group group in GetGroups(node))
            {
                RemoveFromGroup(group, node);
            }
            foreach (Floorplan floorplan in GetFloorplans(node))
            {
                RemoveFromFloorplan(floorplan, node);
            }
            dbManager.DeleteNode(node);
            DetachNode(node);
            gateway.OnNodeRemoved(node);
            NodesChanged?.Invoke();
        }

        private void AttachGateway(Gateway gateway)
        {
            gateway.BackupLoadedFromDevice += Gateway_BackupLoadedFromDevice;
            gateway.NodeBonded += Gateway_NodeBonded;
            gateway.NodeUnbonded += Gateway_NodeUnbonded;
            gateway.AddressUnbonded += Gateway_AddressUnbonded;
            gateway.PushButtonStateLoaded += Gateway_PushButtonStateLoaded;
            foreach (Node node in gateway.Nodes)
            {
                AttachNode(node);
            }
        }

        private void DetachGateway(Gateway gateway)
        {
            gateway.BackupLoadedFromDevice -= Gateway_BackupLoadedFromDevice;
            gateway.NodeBonded -= Gateway_NodeBonded;
            gateway.NodeUnbonded -= Gateway_NodeUnbonded;
            gateway.AddressUnbonded -= Gateway_AddressUnbonded;
            gateway.PushButtonStateLoaded -= Gateway_PushButtonStateLoaded;
        }

        private void AttachNode(Node node)
        {
            node.ButtonActionRaised += Node_ButtonActionRaised;
            node.PowerLoaded += Node_PowerLoaded;
            sentFadeTimes[node] = node.FadeTime;
        }

        private void DetachNode(Node node)
        {
            node.ButtonActionRaised -= Node_ButtonActionRaised;
            node.PowerLoaded -= Node_PowerLoaded;
            sentFadeTimes.TryRemove(node, out _);
            lastHistory.TryRemove(node, out _);
        }

        private void Gateway_BackupLoadedFromDevice(object sender, EventArgs e)
        {
            Gateway gateway = (Gateway)sender;
            dbManager.SaveGatewayBackup(gateway);
            gateway.OnBackupSavedToDB();
        }

        private void Gateway_NodeBonded(bool success, Node node, string message)
        {
            if (success)
            {
                dbManager.SaveNode(node);
                AttachNode(node);
                NodesChanged?.Invoke();
            }
        }

        private void Gateway_NodeUnbonded(bool success, Node node)
        {
            if (success)
                RemoveNode(node);
        }

        /// <summary>
        /// An unbond by address removes the node at that address, as one by node does.
        /// </summary>
        private void Gateway_AddressUnbonded(bool success, int address, Gateway gateway)
        {
            Node node = gateway.Nodes.Find(n => n.Number == address);
            if (success && node != null)
                RemoveNode(node);
        }

        private void Gateway_PushButtonStateLoaded(bool success, Gateway gateway)
        {
            foreach (Node node in gateway.Nodes.FindAll(n => n.Type == NodeType.Ralrorex_PushButton))
            {
                node.RaiseActions();
            }
        }

        private void Node_ButtonActionRaised(NodePushButton button)
        {
            ExecuteActions(button.Actions.OrderBy(a => a.Order).ToList());
        }

        /// <summary>
        /// Records a switched node's state once the hardware has answered, when it differs from
        /// the last entry.
        /// </summary>
        private void Node_PowerLoaded(Node node)
        {
            if (!node.CanSetPower || !node.Connected)
                return;

            string info = node.CanSetValue ? $"{node.Power} {node.Value}" : node.Power.ToString();
            if (lastHistory.TryGetValue(node, out string last) && last == info)
                return;

            lastHistory[node] = info;
            dbManager.SaveHistoryInfo(node.Id, info);
        }

        #endregion

        #region Groups

        public void AddGroup(Group group)
        {
            dbManager.SaveGroup(group);
            Groups.Add(group);
            AttachGroup(group);
            GroupAdded?.Invoke(group);
        }

        public void SaveGroup(Group group)
        {
            dbManager.SaveGroup(group);
        }

        public void RemoveGroup(Group group)
        {
            foreach (Floorplan floorplan in Floorplans.FindAll(f => f.Groups.Exists(l => l.Group.Id == group.Id)))
            {
                RemoveFromFloorplan(floorplan, group);
            }
            dbManager.DeleteGroup(group);
            Groups.Remove(group);
            group.RegulationPerformedChanges -= Group_RegulationPerformedChanges;
            group.NodeCorrected -= SetNodeHAL;
            ((IDisposable)group).Dispose();
            GroupRemoved?.Invoke(group);
        }

        public void AddToGroup(Group group, Node node)
        {
            group.AddNode(node);
            dbManager.AddToGroup(group, node);
        }

        public void RemoveFromGroup(Group group, Node node)
        {
            group.RemoveNode(node);
            dbManager.RemoveFromGroup(group, node);
        }

        private void AttachGroup(Group group)
        {
            group.BlockRegulation = Settings.PauseAutoRegulation;
            group.RegulationPerformedChanges += Group_RegulationPerformedChanges;
            group.NodeCorrected += SetNodeHAL;
        }

        /// <summary>
        /// Automatic regulation changed the group in memory only; send it to the hardware.
        /// </summary>
        private void Group_RegulationPerformedChanges(Group group)
        {
            SetPowerGroup(group, group.Power);
        }

        #endregion

        #region Floorplans

        public void AddFloorplan(Floorplan floorplan)
        {
            dbManager.SaveFloorplan(floorplan);
            PublishFile(floorplan.File, Path.Combine("data", "plans"));
            Floorplans.Add(floorplan);
            FloorplanAdded?.Invoke(floorplan);
        }

        /// <summary>
        /// Saves the floorplan with the positions of its nodes and groups.
        /// </summary>
        public void SaveFloorplan(Floorplan floorplan)
        {
            dbManager.SaveFloorplan(floorplan);
            PublishFile(floorplan.File, Path.Combine("data", "plans"));
            FloorplanSaved?.Invoke(floorplan);
        }

        public void RemoveFloorplan(Floorplan floorplan)
        {
            dbManager.DeleteFloorplan(floorplan);
            Floorplans.Remove(floorplan);
            FloorplanRemoved?.Invoke(floorplan);
        }

        public void AddToFloorplan(Floorplan floorplan, NodeLocation nodeLocation)
        {
            floorplan.AddNode(nodeLocation);
            dbManager.AddToFloorplan(floorplan, nodeLocation);
        }

        public void AddToFloorplan(Floorplan floorplan, GroupLocation groupLocation)
        {
            floorplan.AddGroup(groupLocation);
            dbManager.AddToFloorplan(floorplan, groupLocation);
        }

        public void RemoveFromFloorplan(Floorplan floorplan, NodeLocation nodeLocation)
        {
            floorplan.RemoveNode(nodeLocation);
            dbManager.RemoveFromFloorplan(floorplan, nodeLocation);
        }

        public void RemoveFromFloorplan(Floorplan floorplan, GroupLocation groupLocation)
        {
            floorplan.RemoveGroup(groupLocation);
            dbManager.RemoveFromFloorplan(floorplan, groupLocation);
        }

        public void RemoveFromFloorplan(Floorplan floorplan, Node node)
        {
            NodeLocation nodeLocation = floorplan.Nodes.Find(l => l.Node.Id == node.Id);
            if (nodeLocation != null)
                RemoveFromFloorplan(floorplan, nodeLocation);
        }

        public void RemoveFromFloorplan(Floorplan floorplan, Group group)
        {
            GroupLocation groupLocation = floorplan.Groups.Find(l => l.Group.Id == group.Id);
            if (groupLocation != null)
                RemoveFromFloorplan(floorplan, groupLocation);
        }

        #endregion

        #region Button panels

        public void AddButtonPanel(PushButtonPanel buttonPanel)
        {
            dbManager.SaveButtonPanel(buttonPanel);
            ButtonPanels.Add(buttonPanel);
            ButtonpanelAdded?.Invoke(buttonPanel);
        }

        /// <summary>
        /// Saves the panel with its button groups and buttons; new ones get their Ids at once.
        /// </summary>
        public void SaveButtonPanel(PushButtonPanel buttonPanel)
        {
            dbManager.SaveButtonPanel(buttonPanel);
            ButtonpanelSaved?.Invoke(buttonPanel);
        }

        public void RemoveButtonPanel(PushButtonPanel buttonPanel)
        {
            dbManager.DeleteButtonPanel(buttonPanel);
            ButtonPanels.Remove(buttonPanel);
            ButtonpanelRemoved?.Invoke(buttonPanel);
        }

        public void SaveButtonGroup(PushButtonGroup buttonGroup)
        {
            dbManager.SaveButtonGroup(buttonGroup);
        }

        public void DeleteButtonGroup(PushButtonGroup buttonGroup)
        {
            dbManager.DeleteButtonGroup(buttonGroup);
        }

        public void SaveButton(PushButton button)
        {
            dbManager.SaveButton(button);
        }

        public void SaveButton(NodePushButton button)
        {
            dbManager.SaveButton(button);
        }

        public void DeleteButton(PushButton button)
        {
            dbManager.DeleteButton(button);
        }

        #endregion

        #region Calendar

        public void AddCalendarEvent(CalendarEvent calendarEvent)
        {
            if (calendarEvent.lastTimePerformed == DateTime.MinValue)
                calendarEvent.lastTimePerformed = DateTime.Now;
            dbManager.SaveCalendarEvent(calendarEvent);
            calendarEvents.Add(calendarEvent);
            CalendarEventAdded?.Invoke(calendarEvent);
        }

        public void SaveCalendarEvent(CalendarEvent calendarEvent)
        {
            dbManager.SaveCalendarEvent(calendarEvent);
            CalendarEventChanged?.Invoke(calendarEvent);
        }

        public void RemoveCalendarEvent(CalendarEvent calendarEvent)
        {
            dbManager.DeleteCalendarEvent(calendarEvent);
            calendarEvents.Remove(calendarEvent);
            CalendarEventRemoved?.Invoke(calendarEvent);
        }

        /// <summary>
        /// Runs the actions of each active event whose time has come today, once per occurrence
        /// (the time it ran is saved with it).
        /// </summary>
        private void RunDueCalendarEvents(DateTime now)
        {
            foreach (CalendarEvent calendarEvent in calendarEvents.ToList())
            {
                DateTime occurrence = now.Date + calendarEvent.StartTime.TimeOfDay;
                if (calendarEvent.IsActive && occurrence <= now && calendarEvent.lastTimePerformed < occurrence && OccursOn(calendarEvent, now.Date))
                {
                    calendarEvent.lastTimePerformed = now;
                    dbManager.SaveCalendarEvent(calendarEvent);
                    ExecuteActions(calendarEvent.Actions.OrderBy(a => a.Order).ToList());
                }
            }
        }

        #endregion

        #region Files and users

        /// <summary>
        /// Publishes the uploaded file from FilesFolder to the web root's files folder.
        /// </summary>
        public void InitializeFile(RalrorexFile file)
        {
            PublishFile(file.FileName, "files");
        }

        public void AddFile(RalrorexFile file)
        {
            dbManager.SaveFile(file);
            Files.Add(file);
            FileAdded?.Invoke(file);
        }

        public void SaveFile(RalrorexFile file)
        {
            dbManager.SaveFile(file);
            FileSaved?.Invoke(file);
        }

        /// <summary>
        /// Takes the file out of the users' screen-saver lists, deletes it and its published copy.
        /// </summary>
        public void RemoveFile(RalrorexFile file)
        {
            foreach (UserExtension userExtension in GetUserExtensions(file))
            {
                userExtension.RemoveFile(file);
                dbManager.SaveUserExtension(userExtension);
            }
            dbManager.DeleteFile(file);
            Files.Remove(file);
            foreach (string path in new string[] { Path.Combine(pathConfig.FilesFolder, file.FileName), Path.Combine(pathConfig.WebRootFolder, "files", file.FileName) })
            {
                if (File.Exists(path))
                    File.Delete(path);
            }
            FileRemoved?.Invoke(file);
        }

        /// <summary>
        /// Copies a file from FilesFolder into the given folder under the web root, where the
        /// screens show it. A name with no file behind it (e.g. the placeholder) is skipped.
        /// </summary>
        private void PublishFile(string fileName, string webFolder)
        {
            try
            {
                string source = Path.Combine(pathConfig.FilesFolder, fileName ?? "");
                if (!string.IsNullOrEmpty(fileName) && File.Exists(source))
                {
                    string folder = Path.Combine(pathConfig.WebRootFolder, webFolder);
                    Directory.CreateDirectory(folder);
                    File.Copy(source, Path.Combine(folder, fileName), true);
                }
            }
            catch (Exception e)
            {
                logger.Error($"ControlPanel.PublishFile({fileName}): {e.Message}");
            }
        }

        /// <summary>
        /// Updates the shared cached extension (a new instance may be passed) and saves it.
        /// </summary>
        public void SaveUserExtension(UserExtension userExtension)
        {
            UserExtension cached = userExtensionManager.GetUserExtension(userExtension);
            cached.DefaultTimeout = userExtension.DefaultTimeout;
            cached.ScreenON = userExtension.ScreenON;
            cached.ScreenFiles = userExtension.ScreenFiles;
            cached.UserRole = userExtension.UserRole;
            dbManager.SaveUserExtension(cached);
        }

        public void SaveClientDevice(ClientDevice clientDevice)
        {
            dbManager.SaveClientDevice(clientDevice);
        }

        #endregion

        #region Settings and SCADA

        public void SaveSettings()
        {
            dbManager.SaveSettings(Settings);
            ApplySettings();
        }

        /// <summary>
        /// Passes the settings that drive other parts on: the gateway block, the regulation pause
        /// and, when any SCADA setting changed, a restart of the SCADA link.
        /// </summary>
        private void ApplySettings()
        {
            halManager.BlockCommunication = Settings.BlockGatewaysCommunication;
            foreach (Group group in Groups)
            {
                group.BlockRegulation = Settings.PauseAutoRegulation;
            }

            string signature = string.Join("|", Settings.ScadaON, Settings.ScadaIP, Settings.ScadaUnit, Settings.ScadaTimeout, Settings.ScadaHeartbeatAddress, Settings.ScadaErrorDelay, Settings.ScadaV2);
            if (signature != scadaSignature)
            {
                scadaSignature = signature;
                StartScada();
            }
        }

        private void StartScada()
        {
            lock (scadaLock)
            {
                scadaTimer?.Dispose();
                scadaTimer = null;
                if (scadaManager != null)
                {
                    scadaManager.RegisterDataReaded -= ScadaManager_RegisterDataReaded;
                    scadaManager.Cancel();
                    ((IDisposable)scadaManager).Dispose();
                    scadaManager = null;
                }

                if (Settings.ScadaON)
                {
                    try
                    {
                        // "ip" gives port 0, which ScadaManager turns into 502.
                        scadaManager = new ScadaManager(IPEndPoint.Parse(Settings.ScadaIP), Settings.ScadaUnit, Settings.ScadaErrorDelay);
                        scadaManager.RegisterDataReaded += ScadaManager_RegisterDataReaded;
                        int.TryParse(Settings.ScadaTimeout, out int timeout);
                        timeout = Math.Max(1, timeout) * 1000;
                        scadaTimer = new Timer(ScadaTimer_Tick, null, timeout, timeout);
                    }
                    catch (Exception e)
                    {
                        logger.Error($"ControlPanel.StartScada({Settings.ScadaIP}): {e.Message}");
                    }
                }
            }
        }

        /// <summary>
        /// Reads and writes every group with a SCADA address, then beats the heart.
        /// </summary>
        private void ScadaTimer_Tick(object state)
        {
            if (!Monitor.TryEnter(scadaLock))
                return;
            try
            {
                if (scadaManager != null)
                {
                    foreach (Group group in Groups.FindAll(g => g.ScadaAddress >= 0))
                    {
                        scadaManager.ReadRegister(group, Settings.ScadaV2);
                        scadaManager.WriteRegister(group, Settings.ScadaV2);
                    }
                    if (Settings.ScadaHeartbeatAddress >= 0)
                        scadaManager.DoHeartbeat(Settings.ScadaHeartbeatAddress);
                }
            }
            catch (Exception e)
            {
                logger.Error($"ControlPanel.ScadaTimer_Tick: {e.Message}");
            }
            finally
            {
                Monitor.Exit(scadaLock);
            }
        }

        /// <summary>
        /// Switches the group when SCADA asks for another state (or, without auto, another value).
        /// </summary>
        private void ScadaManager_RegisterDataReaded(object sender, ScadaReadEventArgs e)
        {
            Group group = Groups.Find(g => g.Id == e.GroupId);
            if (group == null)
                return;

            bool valueChanged = !e.Auto && group.ContainsDali && e.PowerValue > 0 && group.Value != e.PowerValue;
            if (valueChanged)
                group.Value = e.PowerValue;
            if (valueChanged || group.Power != e.PowerState)
                SetPowerGroup(group, e.PowerState);
        }

        #endregion

        #region Hardware

        private void AddCommand(HalCommand halCommand)
        {
            halManager.AddCommand(halCommand);
        }

        /// <summary>
        /// Sends the node's Power and Value to the hardware the way its type takes them, and
        /// stores them.
        /// </summary>
        public void SetNodeHAL(Node node)
        {
            switch (node.Type)
            {
                case NodeType.Ralrorex_PowerSwitch:
                    AddCommand(new HalCommand(HalCommandScope.Gateway, CommandName.SET_POWERSWITCH_STATE, node.Gateway));
                    break;
                case NodeType.Microrisc_DaliBridge:
                    AddCommand(new HalCommand(HalCommandScope.Node, node.Power == PowerState.ON ? CommandName.SET_DALIBRIDGE_STATE_ON : CommandName.SET_DALIBRIDGE_STATE_OFF, node));
                    break;
                case NodeType.Ralrorex_DaliBridge:
                    AddCommand(new HalCommand(HalCommandScope.Gateway, CommandName.SET_DALIBRIDGE_STATE, node.Gateway));
                    break;
            }
            dbManager.SaveNode(node);
        }

        /// <summary>
        /// Sets the group and its switchable nodes (DALI ones to the group's value when on), sends
        /// the group command, saves, and writes the group to SCADA when the link is on.
        /// </summary>
        public void SetPowerGroup(Group group, PowerState power)
        {
            group.Power = power;
            foreach (Node node in group.Nodes.FindAll(n => n.CanSetPower))
            {
                node.Power = power;
                if (node.CanSetValue && power == PowerState.ON)
                    node.Value = group.Value;
                dbManager.SaveNode(node);
            }
            AddCommand(new HalCommand(HalCommandScope.Group, power == PowerState.ON ? CommandName.SET_GROUP_STATE_ON : CommandName.SET_GROUP_STATE_OFF, group));
            dbManager.SaveGroup(group);
            scadaManager?.WriteRegister(group, Settings.ScadaV2);
        }

        /// <summary>
        /// The node is new and not in its gateway yet; HAL adds it when the bond succeeds.
        /// </summary>
        public void BondNode(Node node)
        {
            AddCommand(new HalCommand(HalCommandScope.Node, CommandName.COORDINATOR_BOND_NODE_VIA_BUTTON, node));
        }

        public void UnbondNode(Node node)
        {
            AddCommand(new HalCommand(HalCommandScope.Node, CommandName.COORDINATOR_UNBOND_NODE, node));
        }

        public void UnbondNodeGatewayOnly(Node node)
        {
            AddCommand(new HalCommand(HalCommandScope.Node, CommandName.COORDINATOR_UNBOND_NODE_GATEWAY_ONLY, node));
        }

        public void UnbondAddress(Gateway gateway, int address)
        {
            AddCommand(new HalCommand(HalCommandScope.Node, CommandName.COORDINATOR_UNBOND_NODE, new object[] { gateway, address }));
        }

        public void UnbondAddressGatewayOnly(Gateway gateway, int address)
        {
            AddCommand(new HalCommand(HalCommandScope.Node, CommandName.COORDINATOR_UNBOND_NODE_GATEWAY_ONLY, new object[] { gateway, address }));
        }

        public void DiscoveryNetwork(Gateway gateway)
        {
            AddCommand(new HalCommand(HalCommandScope.Gateway, CommandName.COORDINATOR_DISCOVERY_NETWORK_GATEWAY, gateway));
        }

        /// <summary>
        /// PingFinished is raised when the read clears PingInProgress.
        /// </summary>
        public void PingGateway(Gateway gateway)
        {
            gateway.PingInProgress = true;
            AddCommand(new HalCommand(HalCommandScope.Gateway, CommandName.GET_GATEWAY_CHANNEL, gateway));
        }

        public void PingNodes(Gateway gateway)
        {
            gateway.PingInProgress = true;
            AddCommand(new HalCommand(HalCommandScope.Gateway, GetReadCommand(gateway), gateway));
        }

        /// <summary>
        /// The read each gateway type takes for its nodes.
        /// </summary>
        private CommandName GetReadCommand(Gateway gateway)
        {
            switch (gateway.Type)
            {
                case GatewayType.Luxmeter:
                    return CommandName.GET_LUXMETERS_VALUES;
                case GatewayType.PushButton:
                    return CommandName.GET_SET_PUSHBUTTON_STATE;
                case GatewayType.DaliBridge:
                    return CommandName.GET_DALIBRIDGE_STATE;
                default:
                    return CommandName.GET_POWERSWITCH_STATE;
            }
        }

        public void SetChannel(Gateway gateway, int channel)
        {
            gateway.Channel = channel;
            AddCommand(new HalCommand(HalCommandScope.Gateway, CommandName.SET_GATEWAY_CHANNEL, gateway));
        }

        public void GetLuxValues(Gateway gateway)
        {
            AddCommand(new HalCommand(HalCommandScope.Gateway, CommandName.GET_LUXMETERS_VALUES, gateway));
        }

        public void LoadBondedNodes(Gateway gateway)
        {
            AddCommand(new HalCommand(HalCommandScope.Gateway, CommandName.GET_BONDED_NODES, gateway));
        }

        public void LoadHWPID(Gateway gateway)
        {
            foreach (Node node in gateway.Nodes)
            {
                AddCommand(new HalCommand(HalCommandScope.Node, CommandName.GET_HWPID, node));
            }
        }

        /// <summary>
        /// Reads the backup from the gateway; it is stored in the database when it arrives.
        /// </summary>
        public void Backup(Gateway gateway)
        {
            AddCommand(new HalCommand(HalCommandScope.Gateway, CommandName.COORDINATOR_BACKUP_GATEWAY, gateway));
        }

        /// <summary>
        /// Writes the gateway's backup from the database back into the gateway.
        /// </summary>
        public void Restore(Gateway gateway)
        {
            gateway.DataBackup = null;
            gateway.TrModuleBackup = null;
            dbManager.LoadGatewayBackup(gateway);
            if (gateway.DataBackup == null || gateway.DataBackup.Length == 0 || gateway.TrModuleBackup == null)
            {
                gateway.OnRestoreFailed();
                return;
            }
            gateway.OnBackupLoadedFromDB();
            AddCommand(new HalCommand(HalCommandScope.Gateway, CommandName.COORDINATOR_RESTORE_GATEWAY, gateway));
        }

        private void HalManager_CommandAdded(object sender, EventArgs e)
        {
            HalCommandAdded?.Invoke(sender, e);
        }

        private void HalManager_CommandStarted(object sender, EventArgs e)
        {
            HalCommandStarted?.Invoke(sender, e);
        }

        private void HalManager_CommandFinished(object sender, EventArgs e)
        {
            HalCommandFinished?.Invoke(sender, e);
        }

        #endregion

        #region Actions

        /// <summary>
        /// Runs the actions in the given order; one with a Delay runs that much later.
        /// </summary>
        public void ExecuteActions(List<Action> actions)
        {
            foreach (Action action in actions)
            {
                if (TimeSpan.TryParse(action.Parameters.Find(p => p.Name == "Delay")?.Value, out TimeSpan delay) && delay > TimeSpan.Zero)
                    Task.Delay(delay).ContinueWith(t => RunAction(action));
                else
                    RunAction(action);
            }
        }

        public void ExecuteAction(PushButton button)
        {
            ExecuteActions(button.Actions.OrderBy(a => a.Order).ToList());
        }

        /// <summary>
        /// Stores the value into the button's actions that carry one, before they run.
        /// </summary>
        public void SetButtonActionValue(PushButton button, int value)
        {
            foreach (Action action in button.Actions)
            {
                foreach (ActionParameter parameter in action.Parameters.FindAll(p => p.Name == "Value"))
                {
                    parameter.Value = value.ToString();
                }
            }
            dbManager.SaveAction(button);
        }

        /// <summary>
        /// Applies one action's parameters (as ActionAdd writes them) to its node or group.
        /// </summary>
        private void RunAction(Action action)
        {
            try
            {
                string GetParameter(string name) => action.Parameters.Find(p => p.Name == name)?.Value;
                PowerState power = GetParameter("PowerState") == "1" ? PowerState.ON : PowerState.OFF;
                bool hasValue = int.TryParse(GetParameter("Value"), out int value) && value > 0;

                if (action.ActionType == ActionType.GROUP_SET || action.ActionType == ActionType.GROUP_REGULATION_SET)
                {
                    Group group = Groups.Find(g => g.Id.ToString() == GetParameter("IdGroup"));
                    if (group == null)
                        return;
                    if (action.ActionType == ActionType.GROUP_REGULATION_SET)
                    {
                        group.Auto = int.Parse(GetParameter("Auto"));
                        SaveGroup(group);
                        return;
                    }
                    if (hasValue)
                        group.Value = value;
                    SetPowerGroup(group, power);
                }
                else
                {
                    Node node = GetNodes().Find(n => n.Id.ToString() == GetParameter("IdNode"));
                    if (node == null)
                        return;
                    node.Power = power;
                    if (hasValue)
                        node.Value = value;
                    SetNodeHAL(node);
                }
            }
            catch (Exception e)
            {
                logger.Error($"ControlPanel.RunAction({action.ActionType}): {e.Message}");
            }
        }

        #endregion

        #region Maintenance

        /// <summary>
        /// Zips the config, data and log folders to the given path in the background, between
        /// BackupStarted and BackupFinished.
        /// </summary>
        public void Backup(string zipPath)
        {
            BackupStarted?.Invoke(this, new EventArgs());
            Task.Run(() =>
            {
                string tempFolder = Path.Combine(pathConfig.BackupFolder, "temp-" + Path.GetFileNameWithoutExtension(zipPath));
                try
                {
                    IOExtension.CopyDir(pathConfig.ConfigFolder, Path.Combine(tempFolder, "config"));
                    IOExtension.CopyDir(pathConfig.DataFolder, Path.Combine(tempFolder, "data"));
                    IOExtension.CopyDir(pathConfig.LogFolder, Path.Combine(tempFolder, "log"));
                    ZipFile.CreateFromDirectory(tempFolder, zipPath);
                }
                catch (Exception e)
                {
                    logger.Error($"ControlPanel.Backup({zipPath}): {e.Message}");
                }
                finally
                {
                    if (Directory.Exists(tempFolder))
                        Directory.Delete(tempFolder, true);
                }
                BackupFinished?.Invoke(this, new EventArgs());
            });
        }

        /// <summary>
        /// Builds the history report in the background and hands it over through HistoryLoaded.
        /// </summary>
        public void LoadHistory(DateTime startTime, DateTime endTime)
        {
            Task.Run(() =>
            {
                try
                {
                    HistoryLoaded?.Invoke(dbManager.LoadHistory(startTime, endTime));
                }
                catch (Exception e)
                {
                    logger.Error($"ControlPanel.LoadHistory: {e.Message}");
                }
            });
        }

        public void UpdateDatabase(string query)
        {
            dbManager.UpdateDatabase(query);
        }

        /// <summary>
        /// Reads each gateway with nodes every RefreshTimeout seconds and runs due calendar events.
        /// </summary>
        private void Timer_Tick(object state)
        {
            if (!Monitor.TryEnter(timerLock))
                return;
            try
            {
                DateTime now = DateTime.Now;
                foreach (Gateway gateway in Gateways.ToList())
                {
                    lastPolls.TryGetValue(gateway, out DateTime lastPoll);
                    if (gateway.HasNodes && (now - lastPoll).TotalSeconds >= gateway.RefreshTimeout)
                    {
                        lastPolls[gateway] = now;
                        AddCommand(new HalCommand(HalCommandScope.Gateway, GetReadCommand(gateway), gateway));
                    }
                }
                RunDueCalendarEvents(now);
            }
            catch (Exception e)
            {
                logger.Error($"ControlPanel.Timer_Tick: {e.Message}");
            }
            finally
            {
                Monitor.Exit(timerLock);
            }
        }

        #endregion
    }
}
