/*
 * Passes the program's persistence calls to a SQLite repository. Each method builds a new
 * SqlLiteRepository on the stored file path, makes one call, and many of them log how many
 * milliseconds it took, measured with Environment.TickCount. Node and user-extension saves are the
 * exception: they go into concurrent dictionaries keyed by Id, and each dictionary has its own
 * BackgroundWorker that empties it on another thread. Repeated saves for an Id that is already
 * queued add nothing, because the first queued object stays until the worker removes it. The
 * constructor must finish first, since it checks the database and creates the queues and the
 * workers.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using Ralrorex.Core;

namespace Ralrorex.Data
{
    public class DbManager
    {
        /// <summary>
        /// Node saves waiting for the worker, at most one entry per node Id. SaveNode callers write
        /// to it and the worker thread reads and removes from it, so it is a ConcurrentDictionary.
        /// </summary>
        private ConcurrentDictionary<int, Core.Node> nodesToSave;
        /// <summary>
        /// Runs BgNodesSavingWorker_DoWork. SaveNode starts it only when it is not busy, because
        /// RunWorkerAsync throws if the worker is already running.
        /// </summary>
        private BackgroundWorker bgNodesSavingWorker;
        /// <summary>
        /// User-extension saves waiting for their worker, keyed by UserExtension.Id, with the same
        /// one-entry-per-Id rule as nodesToSave.
        /// </summary>
        private ConcurrentDictionary<int, UserExtension> userExtensionsToSave;
        /// <summary>
        /// Runs BgUserExtensionsSavingWorker_DoWork and is started from SaveUserExtension.
        /// </summary>
        private BackgroundWorker bgUserExtensionsSavingWorker;

        /// <summary>
        /// Debug lines record how long each call took, and Warn lines record a retry loop that hit
        /// tryLoopLimit.
        /// </summary>
        NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Database path set once in the constructor and handed to every repository this class
        /// creates.
        /// </summary>
        private string _sqlLiteDbFile;
        /// <summary>
        /// Retry cap for TryAdd and TryRemove. The counter is checked with &gt; after it is
        /// incremented, so with 100 the loop runs 101 attempts before it warns and breaks.
        /// </summary>
        readonly int tryLoopLimit = 100;

        /// <summary>
        /// Calls DatabaseCheck on a temporary repository before anything else, then creates both
        /// queues and attaches the DoWork handlers. The save methods rely on these objects
        /// existing.
        /// </summary>
        public DbManager(string sqlLiteDbFile)
        {
            _sqlLiteDbFile = sqlLiteDbFile;

            // No repository is kept in a field, so this instance is used only for the check.
            SqlLiteRepository rp = new SqlLiteRepository(_sqlLiteDbFile);
            rp.DatabaseCheck();

            nodesToSave = new ConcurrentDictionary<int, Core.Node>();
            bgNodesSavingWorker = new BackgroundWorker();
            bgNodesSavingWorker.DoWork += BgNodesSavingWorker_DoWork;
            userExtensionsToSave = new ConcurrentDictionary<int, UserExtension>();
            bgUserExtensionsSavingWorker = new BackgroundWorker();
            bgUserExtensionsSavingWorker.DoWork += BgUserExtensionsSavingWorker_DoWork;
        }

        /// <summary>
        /// Drains the node queue on a worker thread. Each entry is removed before it is saved, so
        /// a SaveNode call for that Id during the save queues it again. A save that throws puts
        /// its entry back for the next SaveNode call. The loop ends once the dictionary is empty.
        /// </summary>
        private void BgNodesSavingWorker_DoWork(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            while (nodesToSave.Count > 0)
            {
                // Takes whichever pair the dictionary enumerates first. A ConcurrentDictionary has
                // no defined order, so nodes are not saved in the order they were queued.
                KeyValuePair<int, Core.Node> kvp = nodesToSave.First();

                bool removeSuccess = false;
                int loopEscapeCounter = 0;
                while (!removeSuccess)
                {
                    // This overload removes the entry only when both the key and the value still
                    // match the pair read above.
                    removeSuccess = nodesToSave.TryRemove(kvp);

                    loopEscapeCounter++;
                    // After the retry cap the loop stops trying to remove the entry, logs a
                    // warning, and still goes on to save the node.
                    if (loopEscapeCounter > tryLoopLimit)
                    {
                        logger.Warn($"Couldn't remove node({kvp.Value.Name}) from saving queue ({tryLoopLimit} attempts)");
                        break;
                    }
                }
                // Both paths cause a write: a re-queue made by SaveNode during the save causes a
                // later one, and a failed save puts the entry back.
                try
                {
                    SaveNodeInternal(kvp.Value);
                }
                catch
                {
                    // TryAdd fails if SaveNode already queued this Id again during the save, and
                    // then that newer entry stays. The rethrow ends DoWork, and BackgroundWorker
                    // hands the exception to RunWorkerCompleted, which this class does not
                    // subscribe to. The remaining entries then wait for the next save call to
                    // restart the worker.
                    nodesToSave.TryAdd(kvp.Key, kvp.Value);
                    throw;
                }
            }
        }

        /// <summary>
        /// Same drain pattern as the node worker: remove the exact pair, with removal retried up
        /// to tryLoopLimit, then save it.
        /// </summary>
        private void BgUserExtensionsSavingWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            while (userExtensionsToSave.Count > 0)
            {
                // As with nodes, the pair comes back in no defined order, and the pair-matching
                // TryRemove below removes only this exact key and value.
                KeyValuePair<int, Core.UserExtension> kvp = userExtensionsToSave.First();

                bool removeSuccess = false;
                int loopEscapeCounter = 0;
                while (!removeSuccess)
                {
                    removeSuccess = userExtensionsToSave.TryRemove(kvp);

                    loopEscapeCounter++;
                    if (loopEscapeCounter > tryLoopLimit)
                    {
                        // The loop gives up removing but still saves the user extension below.
                        logger.Warn($"Couldn't remove UserExtension({kvp.Value.UserName}) from saving queue ({tryLoopLimit} attempts)");
                        break;
                    }
                }
                try
                {
                    SaveUserExtensionInternal(kvp.Value);
                }
                catch
                {
                    // The entry is put back only if its key is free, and the rethrow stops this
                    // run of the worker with any other entries still queued.
                    userExtensionsToSave.TryAdd(kvp.Key, kvp.Value);
                    throw;
                }
            }
        }

        /// <summary>
        /// Hands the query string straight to the repository, with no timing or logging.
        /// </summary>
        public void UpdateDatabase(string query)
        {
            SqlLiteRepository rp = new SqlLiteRepository(_sqlLiteDbFile);
            rp.UpdateDatabase(query);
        }

        /// <summary>
        /// Each call reads through a new repository, so nothing is cached here and every call goes
        /// back to the database.
        /// </summary>
        public Settings LoadSettings()
        {
            SqlLiteRepository rp = new SqlLiteRepository(_sqlLiteDbFile);
            return rp.LoadSettings();
        }

        /// <summary>
        /// Untimed read of the GUI text items.
        /// </summary>
        public List<GuiTextItem> LoadGuiTexts()
        {
            SqlLiteRepository rp = new SqlLiteRepository(_sqlLiteDbFile);
            return rp.LoadGuiTexts();
        }

        /// <summary>
        /// Loads the button panels through the repository's GetButtonPanels.
        /// </summary>
        public List<PushButtonPanel> LoadButtonPanels()
        {
            SqlLiteRepository rp = new SqlLiteRepository(_sqlLiteDbFile);
            return rp.GetButtonPanels();
        }

        public void SaveButtonPanel(PushButtonPanel buttonPanel)
        {
            // Environment.TickCount counts milliseconds as an int, so end minus start gives the
            // elapsed time. For example, 1000 at start and 1042 at the end logs "saved in 42ms".
            // The subtraction still gives the right small difference when the counter wraps past
            // int.MaxValue.
            int timestamp = Environment.TickCount;

            SqlLiteRepository rp = new SqlLiteRepository(_sqlLiteDbFile);
            rp.SaveButtonPanel(buttonPanel);

            logger.Debug($"DB: Button panel '{buttonPanel.Name}' saved in {Environment.TickCount - timestamp}ms");
        }

        public void DeleteButtonPanel(PushButtonPanel buttonPanel)
        {
            int timestamp = Environment.TickCount;

            SqlLiteRepository rp = new SqlLiteRepository(_sqlLiteDbFile);
            rp.DeleteButtonPanel(buttonPanel);

            logger.Debug($"DB: Button panel '{buttonPanel.Name}' deleted in {Environment.TickCount - timestamp}ms");
        }

        /// <summary>
        /// Overload for a plain PushButton. The NodePushButton overload below goes to a different
        /// repository method.
        /// </summary>
        public void SaveButton(PushButton button)
        {
            int timestamp = Environment.TickCount;

            SqlLiteRepository rp = new SqlLiteRepository(_sqlLiteDbFile);
            rp.SaveButton(button);

            logger.Debug($"DB: Button '{button.Name}' saved in {Environment.TickCount - timestamp}ms");
        }

        /// <summary>
        /// The log line names the group by its Id, because the message reads buttonGroup.Id.
        /// </summary>
        public void SaveButtonGroup(PushButtonGroup buttonGroup)
        {
            int timestamp = Environment.TickCount;

            SqlLiteRepository rp = new SqlLiteRepository(_sqlLiteDbFile);
            rp.SaveButtonGroup(buttonGroup);

            logger.Debug($"DB: ButtonGroup '{buttonGroup.Id}' saved in {Environment.TickCount - timestamp}ms");
        }

        /// <summary>
        /// The log label joins the owning node's name and the button's Index. A node named Hall
        /// with Index 2 logs as "Hall[2]".
        /// </summary>
        public void SaveButton(NodePushButton button)
        {
            int timestamp = Environment.TickCount;

            SqlLiteRepository rp = new SqlLiteRepository(_sqlLiteDbFile);
            rp.SaveButton(button);

            logger.Debug($"DB: Button '{button.Node.Name}[{button.Index}]' saved in {Environment.TickCount - timestamp}ms");
        }

        /// <summary>
        /// Synchronous delete, timed like the save methods.
        /// </summary>
        public void DeleteButton(PushButton button)
        {
            int timestamp = Environment.TickCount;

            SqlLiteRepository rp = new SqlLiteRepository(_sqlLiteDbFile);
            rp.DeleteButton(button);

            logger.Debug($"DB: Button '{button.Name}' deleted in {Environment.TickCount - timestamp}ms");
        }

        /// <summary>
        /// Internal, so only this assembly can call it. The log line uses the group's Id.
        /// </summary>
        internal void DeleteButtonGroup(PushButtonGroup pushButtonGroup)
        {
            int timestamp = Environment.TickCount;

            SqlLiteRepository rp = new SqlLiteRepository(_sqlLiteDbFile);
            rp.DeleteButtonGroup(pushButtonGroup);

            logger.Debug($"DB: Button '{pushButtonGroup.Id}' deleted in {Environment.TickCount - timestamp}ms");
        }

        /// <summary>
        /// Calendar load and the calendar save and delete below are untimed passthroughs.
        /// </summary>
        public List<CalendarEvent> LoadCalendar()
        {
            SqlLiteRepository rp = new SqlLiteRepository(_sqlLiteDbFile);
            return rp.GetCalendar();
        }

        public void SaveCalendarEvent(CalendarEvent calendarEvent)
        {
            SqlLiteRepository rp = new SqlLiteRepository(_sqlLiteDbFile);
            rp.SaveCalendarEvent(calendarEvent);
        }

        public void DeleteCalendarEvent(CalendarEvent calendarEvent)
        {
            SqlLiteRepository rp = new SqlLiteRepository(_sqlLiteDbFile);
            rp.DeleteCalendarEvent(calendarEvent);
        }

        /// <summary>
        /// Writes the settings synchronously on the caller's thread.
        /// </summary>
        public void SaveSettings(Settings settings)
        {
            SqlLiteRepository rp = new SqlLiteRepository(_sqlLiteDbFile);
            rp.SaveSettings(settings);
        }

        /// <summary>
        /// The count in the log line comes from the returned list, so a null return from the
        /// repository would throw here before anything is returned.
        /// </summary>
        public List<Gateway> LoadGateways()
        {
            int timestamp = Environment.TickCount;

            SqlLiteRepository rp = new SqlLiteRepository(_sqlLiteDbFile);
            List<Gateway> gateways = rp.GetGateways();

            logger.Debug($"DB: {gateways.Count} gateways loaded in {Environment.TickCount - timestamp}ms");
            return gateways;
        }

        /// <summary>
        /// Goes through the repository's BackupGateway method.
        /// </summary>
        public void SaveGatewayBackup(Gateway gateway)
        {
            int timestamp = Environment.TickCount;

            SqlLiteRepository rp = new SqlLiteRepository(_sqlLiteDbFile);
            rp.BackupGateway(gateway);

            logger.Debug($"DB: Gateway '{gateway.Name}' backup saved in {Environment.TickCount - timestamp}ms");
        }

        /// <summary>
        /// Goes through RestoreGateway and returns nothing to the caller.
        /// </summary>
        public void LoadGatewayBackup(Gateway gateway)
        {
            int timestamp = Environment.TickCount;

            SqlLiteRepository rp = new SqlLiteRepository(_sqlLiteDbFile);
            rp.RestoreGateway(gateway);

            logger.Debug($"DB: Gateway '{gateway.Name}' backup loaded in {Environment.TickCount - timestamp}ms");
        }

        /// <summary>
        /// Unlike nodes, gateways are written at once on the caller's thread.
        /// </summary>
        public void SaveGateway(Gateway gateway)
        {
            int timestamp = Environment.TickCount;

            SqlLiteRepository rp = new SqlLiteRepository(_sqlLiteDbFile);
            rp.SaveGateway(gateway);

            logger.Debug($"DB: Gateway '{gateway.Name}' saved in {Environment.TickCount - timestamp}ms");
        }

        /// <summary>
        /// Records the node Id and change text through the repository, untimed.
        /// </summary>
        public void SaveHistoryInfo(int nodeId, string changeInfo)
        {
            SqlLiteRepository rp = new SqlLiteRepository(_sqlLiteDbFile);
            rp.SaveHistoryInfo(nodeId, changeInfo);
        }

        /// <summary>
        /// The repository builds the returned string for the range from startTime to endTime.
        /// </summary>
        public string LoadHistory(DateTime startTime, DateTime endTime)
        {
            SqlLiteRepository rp = new SqlLiteRepository(_sqlLiteDbFile);
            return rp.LoadHistory(startTime, endTime);
        }

        /// <summary>
        /// Timed, synchronous delete.
        /// </summary>
        public void DeleteGateway(Gateway gateway)
        {
            int timestamp = Environment.TickCount;

            SqlLiteRepository rp = new SqlLiteRepository(_sqlLiteDbFile);
            rp.DeleteGateway(gateway);

            logger.Debug($"DB: Gateway '{gateway.Name}' deleted in {Environment.TickCount - timestamp}ms");
        }

        /// <summary>
        /// Returns before the node is written. The database write happens later on
        /// bgNodesSavingWorker. A node not yet in the database (Id 0) is written at once, so new
        /// nodes do not collide on the key 0 and the caller has the new Id on return.
        /// </summary>
        public void SaveNode(Node node)
        {
            if (node.Id == 0)
            {
                SaveNodeInternal(node);
                return;
            }
            bool addSuccess = false;
            // TryAdd returns false only while the Id is present. If the Id is already queued,
            // nothing is added, and the object queued earlier is the one the worker saves.
            if (!nodesToSave.ContainsKey(node.Id))
            {
                int loopEscapeCounter = 0;
                while (!addSuccess)
                {
                    addSuccess = nodesToSave.TryAdd(node.Id, node);

                    loopEscapeCounter++;
                    if (loopEscapeCounter > tryLoopLimit)
                    {
                        logger.Warn($"Couldn't add node({node.Name}) into saving queue ({tryLoopLimit} attempts)");
                        break;
                    }
                }
            }

            // RunWorkerAsync throws when the worker is already running, so it is started only
            // when idle. A running worker picks the new entry up through its Count check. It is
            // started even when the Id was already queued, so an entry left by a failed save is
            // retried.
            if (!bgNodesSavingWorker.IsBusy)
            {
                bgNodesSavingWorker.RunWorkerAsync();
            }
        }

        /// <summary>
        /// Called both on the caller's thread, for Id 0 nodes, and on the worker thread. Each call
        /// creates its own repository, so the two threads never share one.
        /// </summary>
        private void SaveNodeInternal(Node node)
        {
            int timestamp = Environment.TickCount;

            SqlLiteRepository rp = new SqlLiteRepository(_sqlLiteDbFile);
            rp.SaveNode(node);

            logger.Debug($"DB: Node '{node.Name}' saved in {Environment.TickCount - timestamp}ms");
        }

        /// <summary>
        /// The delete runs at once and does not touch nodesToSave, so a node still queued is saved
        /// by the worker after this call.
        /// </summary>
        public void DeleteNode(Node node)
        {
            int timestamp = Environment.TickCount;

            SqlLiteRepository rp = new SqlLiteRepository(_sqlLiteDbFile);
            rp.DeleteNode(node);

            logger.Debug($"DB: Node '{node.Name}' deleted in {Environment.TickCount - timestamp}ms");
        }

        /// <summary>
        /// Has no Id 0 shortcut like SaveNode, so every call goes through the queue keyed by
        /// userExtension.Id.
        /// </summary>
        public void SaveUserExtension(UserExtension userExtension)
        {
            bool addSuccess = false;
            if (!userExtensionsToSave.ContainsKey(userExtension.Id))
            {
                int loopEscapeCounter = 0;
                while (!addSuccess)
                {
                    addSuccess = userExtensionsToSave.TryAdd(userExtension.Id, userExtension);

                    loopEscapeCounter++;
                    if (loopEscapeCounter > tryLoopLimit)
                    {
                        logger.Warn($"Couldn't add UserExtension({userExtension.UserName}) into saving queue ({tryLoopLimit} attempts)");
                        break;
                    }
                }
            }

            // This runs even when the Id was already queued, so the worker is
            // restarted if it stopped with entries left. Any exception from starting it is
            // swallowed.
            if (userExtensionsToSave.Count > 0 && !bgUserExtensionsSavingWorker.IsBusy)
            {
                try
                {
                    bgUserExtensionsSavingWorker.RunWorkerAsync();
                }
                catch { /* NOP */ }
            }
        }

        /// <summary>
        /// Synchronous write that runs only on the user-extension worker thread.
        /// </summary>
        private void SaveUserExtensionInternal(UserExtension userExtension)
        {
            int timestamp = Environment.TickCount;

            SqlLiteRepository rp = new SqlLiteRepository(_sqlLiteDbFile);
            rp.SaveUserExtension(userExtension);

            logger.Debug($"DB: UserExtension '{userExtension.UserName}' saved in {Environment.TickCount - timestamp}ms");
        }

        /// <summary>
        /// Timed load. The logged count comes from the returned list.
        /// </summary>
        public List<Group> LoadGroups()
        {
            int timestamp = Environment.TickCount;

            SqlLiteRepository rp = new SqlLiteRepository(_sqlLiteDbFile);
            List<Group> groups = rp.LoadGroups();

            logger.Debug($"DB: {groups.Count} groups loaded in {Environment.TickCount - timestamp}ms");
            return groups;
        }

        /// <summary>
        /// Synchronous, timed group save.
        /// </summary>
        public void SaveGroup(Group group)
        {
            int timestamp = Environment.TickCount;

            SqlLiteRepository rp = new SqlLiteRepository(_sqlLiteDbFile);
            rp.SaveGroup(group);

            logger.Debug($"DB: Group '{group.Name}' saved in {Environment.TickCount - timestamp}ms");
        }

        /// <summary>
        /// The timing covers only the time until rp.SaveGroupAsync returns, because the result of
        /// that call is neither awaited nor kept.
        /// </summary>
        public void SaveGroupAsync(Group group)
        {
            int timestamp = Environment.TickCount;

            SqlLiteRepository rp = new SqlLiteRepository(_sqlLiteDbFile);
            rp.SaveGroupAsync(group);

            logger.Debug($"DB: Group '{group.Name}' saved in {Environment.TickCount - timestamp}ms");
        }

        /// <summary>
        /// Timed group delete.
        /// </summary>
        public void DeleteGroup(Group group)
        {
            int timestamp = Environment.TickCount;

            SqlLiteRepository rp = new SqlLiteRepository(_sqlLiteDbFile);
            rp.DeleteGroup(group);

            logger.Debug($"DB: Group '{group.Name}' deleted in {Environment.TickCount - timestamp}ms");
        }

        /// <summary>
        /// Stores the group membership of the node through the repository.
        /// </summary>
        public void AddToGroup(Group group, Node node)
        {
            int timestamp = Environment.TickCount;

            SqlLiteRepository rp = new SqlLiteRepository(_sqlLiteDbFile);
            rp.AddToGroup(group, node);

            logger.Debug($"DB: Node '{node.Name}' added into group '{group.Name}' in {Environment.TickCount - timestamp}ms");
        }

        /// <summary>
        /// Reverse of AddToGroup with the same arguments.
        /// </summary>
        public void RemoveFromGroup(Group group, Node node)
        {
            int timestamp = Environment.TickCount;

            SqlLiteRepository rp = new SqlLiteRepository(_sqlLiteDbFile);
            rp.RemoveFromGroup(group, node);

            logger.Debug($"DB: Node '{node.Name}' removed from group '{group.Name}' in {Environment.TickCount - timestamp}ms");
        }

        /// <summary>
        /// Returns the Ids of the group's members. Only Ids come back, not node objects.
        /// </summary>
        public List<int> LoadNodeIds(Group group)
        {
            int timestamp = Environment.TickCount;

            SqlLiteRepository rp = new SqlLiteRepository(_sqlLiteDbFile);
            List<int> nodeIds = rp.LoadNodeIds(group);

            logger.Debug($"DB: {nodeIds.Count} Ids contained in group '{group.Name}' loaded in {Environment.TickCount - timestamp}ms");
            return nodeIds;
        }

        /// <summary>
        /// Timed load of every floorplan.
        /// </summary>
        public List<Floorplan> LoadFloorplans()
        {
            int timestamp = Environment.TickCount;

            SqlLiteRepository rp = new SqlLiteRepository(_sqlLiteDbFile);
            List<Floorplan> floorplans = rp.LoadFloorplans();

            logger.Debug($"DB: {floorplans.Count} floorplans loaded in {Environment.TickCount - timestamp}ms");
            return floorplans;
        }

        /// <summary>
        /// The log message prints the floorplan name without quotes, unlike most messages here.
        /// </summary>
        public void SaveFloorplan(Floorplan floorplan)
        {
            int timestamp = Environment.TickCount;

            SqlLiteRepository rp = new SqlLiteRepository(_sqlLiteDbFile);
            rp.SaveFloorplan(floorplan);

            logger.Debug($"DB: Floorplan {floorplan.Name} saved in {Environment.TickCount - timestamp}ms");
        }

        /// <summary>
        /// Timed delete of one floorplan.
        /// </summary>
        public void DeleteFloorplan(Floorplan floorplan)
        {
            int timestamp = Environment.TickCount;

            SqlLiteRepository rp = new SqlLiteRepository(_sqlLiteDbFile);
            rp.DeleteFloorplan(floorplan);

            logger.Debug($"DB: Floorplan {floorplan.Name} deleted in {Environment.TickCount - timestamp}ms");
        }

        /// <summary>
        /// Overload that places a node. The GroupLocation overload below places a group.
        /// </summary>
        public void AddToFloorplan(Floorplan floorplan, NodeLocation nodeLocation)
        {
            int timestamp = Environment.TickCount;

            SqlLiteRepository rp = new SqlLiteRepository(_sqlLiteDbFile);
            rp.AddToFloorplan(floorplan, nodeLocation);

            logger.Debug($"DB: Node '{nodeLocation.Node.Name}' added into floorplan '{floorplan.Name}' in {Environment.TickCount - timestamp}ms");
        }

        /// <summary>
        /// Places a group on a floorplan. The log line reads groupLocation.Group.Name.
        /// </summary>
        public void AddToFloorplan(Floorplan floorplan, GroupLocation groupLocation)
        {
            int timestamp = Environment.TickCount;

            SqlLiteRepository rp = new SqlLiteRepository(_sqlLiteDbFile);
            rp.AddToFloorplan(floorplan, groupLocation);

            logger.Debug($"DB: Group '{groupLocation.Group.Name}' added into floorplan '{floorplan.Name}' in {Environment.TickCount - timestamp}ms");
        }

        /// <summary>
        /// Removes the node's location. The log line reads nodeLocation.Node.Name.
        /// </summary>
        public void RemoveFromFloorplan(Floorplan floorplan, NodeLocation nodeLocation)
        {
            int timestamp = Environment.TickCount;

            SqlLiteRepository rp = new SqlLiteRepository(_sqlLiteDbFile);
            rp.RemoveFromFloorplan(floorplan, nodeLocation);

            logger.Debug($"DB: Node '{nodeLocation.Node.Name}' removed from floorplan '{floorplan.Name}' in {Environment.TickCount - timestamp}ms");
        }

        /// <summary>
        /// Removes a group's location from the floorplan.
        /// </summary>
        public void RemoveFromFloorplan(Floorplan floorplan, GroupLocation groupLocation)
        {
            int timestamp = Environment.TickCount;

            SqlLiteRepository rp = new SqlLiteRepository(_sqlLiteDbFile);
            rp.RemoveFromFloorplan(floorplan, groupLocation);

            logger.Debug($"DB: Group '{groupLocation.Group.Name}' removed from floorplan '{floorplan.Name}' in {Environment.TickCount - timestamp}ms");
        }

        /// <summary>
        /// Overload by floorplan that maps each node Id to a PointF. The Group overload above
        /// returns a plain list.
        /// </summary>
        public Dictionary<int, PointF> LoadNodeIds(Floorplan floorplan)
        {
            int timestamp = Environment.TickCount;

            SqlLiteRepository rp = new SqlLiteRepository(_sqlLiteDbFile);
            Dictionary<int, PointF> nodeIds = rp.LoadNodeIds(floorplan);

            logger.Debug($"DB: {nodeIds.Count} node Ids contained in floorplan '{floorplan.Name}' loaded in {Environment.TickCount - timestamp}ms");
            return nodeIds;
        }

        /// <summary>
        /// Like the node map above, but keyed by group Id.
        /// </summary>
        public Dictionary<int, PointF> LoadGroupIds(Floorplan floorplan)
        {
            int timestamp = Environment.TickCount;

            SqlLiteRepository rp = new SqlLiteRepository(_sqlLiteDbFile);
            Dictionary<int, PointF> groupIds = rp.LoadGroupIds(floorplan);

            logger.Debug($"DB: {groupIds.Count} group Ids contained in floorplan '{floorplan.Name}' loaded in {Environment.TickCount - timestamp}ms");
            return groupIds;
        }

        /// <summary>
        /// Loads every user extension at once, separate from the save queue.
        /// </summary>
        public List<UserExtension> LoadUserExtensions()
        {
            int timestamp = Environment.TickCount;

            SqlLiteRepository rp = new SqlLiteRepository(_sqlLiteDbFile);
            List<UserExtension> userExtensions = rp.LoadUserExtensions();

            logger.Debug($"DB: {userExtensions.Count} UserExtensions loaded in {Environment.TickCount - timestamp}ms");
            return userExtensions;
        }

        /// <summary>
        /// Passes the userExtensionManager through to the repository unchanged.
        /// </summary>
        internal List<ClientDevice> LoadClientDevices(UserExtensionManager userExtensionManager)
        {
            SqlLiteRepository rp = new SqlLiteRepository(_sqlLiteDbFile);
            return rp.LoadClientDevices(userExtensionManager);
        }

        /// <summary>
        /// Forwards one device to the repository's SaveClientDevices method.
        /// </summary>
        internal void SaveClientDevice(ClientDevice clientDevice)
        {
            SqlLiteRepository rp = new SqlLiteRepository(_sqlLiteDbFile);
            rp.SaveClientDevices(clientDevice);
        }

        /// <summary>
        /// Returns the role string the repository finds for userName.
        /// </summary>
        public string GetUserRole(string userName)
        {
            SqlLiteRepository rp = new SqlLiteRepository(_sqlLiteDbFile);
            return rp.GetUserRole(userName);
        }

        /// <summary>
        /// Saves the button's action through the repository's SaveAction.
        /// </summary>
        public void SaveAction(PushButton button)
        {
            SqlLiteRepository rp = new SqlLiteRepository(_sqlLiteDbFile);
            rp.SaveAction(button);
        }

        /// <summary>
        /// File save and delete are untimed passthroughs.
        /// </summary>
        public void SaveFile(RalrorexFile file)
        {
            SqlLiteRepository rp = new SqlLiteRepository(_sqlLiteDbFile);
            rp.SaveFile(file);
        }

        public void DeleteFile(RalrorexFile file)
        {
            SqlLiteRepository rp = new SqlLiteRepository(_sqlLiteDbFile);
            rp.DeleteFile(file);
        }

        /// <summary>
        /// Clears the history through the repository with no arguments.
        /// </summary>
        public void DeleteHistory()
        {
            SqlLiteRepository rp = new SqlLiteRepository(_sqlLiteDbFile);
            rp.DeleteHistory();
        }

        /// <summary>
        /// Untimed load of the stored file list.
        /// </summary>
        public List<RalrorexFile> LoadFiles()
        {
            SqlLiteRepository rp = new SqlLiteRepository(_sqlLiteDbFile);
            return rp.LoadFiles();
        }
    }
}
