/*
 * Runs the HAL requests for one gateway one at a time. AddCommand queues a HalCommand, merges
 * redundant entries in the pending queue and starts the BackgroundWorker when it is idle. The
 * worker blocks on InternalDoWork, which sends commandInProcess by scope, object type and command
 * name to one async handler; that handler awaits HalWebSocket requests and reports back through
 * Gateway, Node and Group callbacks. When a run ends, the completion handler raises
 * CommandFinished, optimizes the rest of the queue and starts the next command. AddCommand and the
 * completion handler share the queue, commandInProcess and bgWorkerFree, and several handlers
 * queue follow-up commands through AddCommand while a run is active.
 */
using Ralrorex.Core;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace Ralrorex.HAL
{
    // class so HalBranch addresses one gateway and handling WebSocket communication
    public class HalBranch
    {
        /// <summary>
        /// NLog logger for the class; handler messages include the gateway IP address, so entries
        /// from different branches can be told apart.
        /// </summary>
        private NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Gateway this branch serves. Group, list and integer-address handlers send to it, while
        /// most Node handlers use node.Gateway instead.
        /// </summary>
        public Gateway Gateway { get; set; }
        /// <summary>
        /// Socket client for every request of this branch. Handlers reach it only from inside a
        /// worker run, and only one command runs at a time.
        /// </summary>
        private HalWebSocket halWebSocket;
        /// <summary>
        /// Pending commands, not counting commandInProcess. Both optimize methods replace this
        /// field with a new queue instead of editing it, so code must read the field again after
        /// calling them and not keep an older reference.
        /// </summary>
        private ConcurrentQueue<HalCommand> commandsQueue;
        /// <summary>
        /// Runs one command per RunWorkerAsync call. A run ends only when the command's async
        /// handler has finished, because DoWork waits on it.
        /// </summary>
        private BackgroundWorker backgroundWorker;

        /// <summary>
        /// Command that the current or last worker run handles. TryDequeue sets it in AddCommand
        /// and in the completion handler; InternalDoWork reads it, and it is the sender of
        /// CommandStarted and CommandFinished.
        /// </summary>
        private HalCommand commandInProcess;
        /// <summary>
        /// True while no worker run is active. Only AddCommand sets it to false, as it starts a
        /// run, and only the completion handler sets it back, once the queue is empty. A command
        /// added during a run therefore waits in the queue.
        /// </summary>
        private bool bgWorkerFree;

        /// <summary>
        /// Raised by AddCommand with the command as sender, before the command is queued and before
        /// an optimization can drop it.
        /// </summary>
        public event EventHandler CommandAdded;
        /// <summary>
        /// Raised with the command as sender only when AddCommand starts an idle worker. Commands
        /// that the completion handler chains do not pass through this event.
        /// </summary>
        public event EventHandler CommandStarted;
        /// <summary>
        /// Raised after each worker run that had a command, with that command as sender.
        /// </summary>
        public event EventHandler CommandFinished;

        /// <summary>
        /// Builds an idle branch with an empty queue, its own socket client and one worker that has
        /// progress reporting and cancellation enabled.
        /// </summary>
        public HalBranch(Gateway gateway)
        {
            Gateway = gateway;
            halWebSocket = new HalWebSocket();
            commandsQueue = new ConcurrentQueue<HalCommand>();
            // The same worker instance is reused for every command. RunWorkerAsync throws on it
            // while a run is still active, so new runs are started only behind bgWorkerFree or
            // from the completion handler.
            backgroundWorker = new BackgroundWorker();
            backgroundWorker.WorkerReportsProgress = true;
            backgroundWorker.WorkerSupportsCancellation = true;
            // BackgroundWorker event handlers
            backgroundWorker.DoWork += BackgroundWorker_DoWork;
            backgroundWorker.ProgressChanged += BackgroundWorker_ProgressChanged;
            backgroundWorker.RunWorkerCompleted += BackgroundWorker_RunWorkerCompleted;

            // The branch starts idle, so the first AddCommand dequeues the command and launches
            // the worker itself.
            bgWorkerFree = true;
        }

        /// <summary>
        /// Runs after each command. It reports the command finished, then optimizes what is left
        /// and starts the next one, so the queue drains one command per worker run. It and
        /// AddCommand run on different threads, so both hold this branch's lock.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        private void BackgroundWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (commandInProcess != null)
                CommandFinished?.Invoke(commandInProcess, new EventArgs());

            // The next command is chained only while commands remain and the current process is
            // not reported as exited. Otherwise the worker is marked free, and the next AddCommand
            // starts it again.
            if (commandsQueue.Count > 0 && !Process.GetCurrentProcess().HasExited)
            {
                // Merging needs at least two pending commands; a single one is taken as it is.
                if (commandsQueue.Count > 1)
                {
                    if (Gateway.Type == GatewayType.PushButton)
                        OptimizePushButtonsCommandsQueue();
                    else
                        OptimizeCommandsQueue();
                }

                // Overwrites commandInProcess, so InternalDoWork and the next CommandFinished see
                // the newly taken command.
                commandsQueue.TryDequeue(out commandInProcess);

                // This starts the next run from inside the completed handler of the previous one;
                // a failure to start is logged as a warning.
                try { backgroundWorker.RunWorkerAsync(); }
                catch (Exception ex) { logger.Warn($"HalBranch.BackgroundWorker_RunWorkerCompleted({Gateway.IPAddress}): {ex.Message}"); }
            }
            else
                bgWorkerFree = true;
        }

        /// <summary>
        /// Removes redundant pending commands and keeps the latest copy of each one in its latest
        /// position. It walks the queue newest first. A DALI bridge ON or OFF command is kept only
        /// if no newer ON or OFF with the same scope and an equal object was kept already, so the
        /// last requested state wins. Any other command is kept unless an equal one, by HalCommand
        /// equality, was kept. Example: [ON(n), GET, OFF(n)] is walked as OFF(n), GET, ON(n); ON(n)
        /// is dropped and the result is [GET, OFF(n)].
        /// </summary>
        private void OptimizeCommandsQueue()
        {
            HalCommand command;
            // Takes a snapshot of the queue, oldest first, and then empties the field so the
            // rebuilt queue can replace it.
            List<HalCommand> commandsQueueList = commandsQueue.ToList();
            commandsQueue = new ConcurrentQueue<HalCommand>();
           
            List<HalCommand> tempCommandsQueueList = new List<HalCommand>();
            // Newest first, so the first copy seen, which is the one kept, is the latest.
            commandsQueueList.Reverse();
            while (commandsQueueList.Count > 0)
            {
                command = commandsQueueList[0];
                commandsQueueList.RemoveAt(0);
                
                if (command.CommandName == CommandName.SET_DALIBRIDGE_STATE_ON ||
                    command.CommandName == CommandName.SET_DALIBRIDGE_STATE_OFF)
                {
                    // ON and OFF count as the same target here, so a newer ON drops an older OFF
                    // and a newer OFF drops an older ON.
                    if (tempCommandsQueueList.Find(comm =>
                        (comm.CommandName == CommandName.SET_DALIBRIDGE_STATE_ON ||
                        comm.CommandName == CommandName.SET_DALIBRIDGE_STATE_OFF) &&
                        comm.Scope == command.Scope &&
                        comm.HasEqualObject(command)) 
                        == null)
                        tempCommandsQueueList.Add(command);                    
                }

                else if(!tempCommandsQueueList.Contains(command))
                    tempCommandsQueueList.Add(command);
            }

            // Back to oldest first, so the surviving commands keep their relative order.
            tempCommandsQueueList.Reverse();
            // The field was emptied above, so the rebuilt queue holds just the kept commands;
            // Union also leaves out any items that are equal to an earlier one.
            commandsQueue = new ConcurrentQueue<HalCommand>(tempCommandsQueueList.Union(commandsQueue));
        }

        /// <summary>
        /// Removes duplicates from the queue of a push-button gateway and moves every
        /// GET_SET_PUSHBUTTON_STATE command behind the other commands. It scans two newest-first
        /// copies: the first pass keeps the latest copy of each push-button command, the second the
        /// latest copy of each other command, and the combined list is then reversed. Example: [P1,
        /// X, P2, Y] with distinct items builds temp [P2, P1, Y, X] and gives the queue [X, Y, P1,
        /// P2]. If P1 equals P2, only P2 survives and the result is [X, Y, P2].
        /// </summary>
        private void OptimizePushButtonsCommandsQueue()
        {
            List<HalCommand> commandsQueueList = commandsQueue.ToList();
            // A second copy for the second pass; both copies are reversed to newest first below.
            List<HalCommand> commandsQueueListReversed = commandsQueue.ToList();
            commandsQueue = new ConcurrentQueue<HalCommand>();
            
            List<HalCommand> tempCommandsQueueList = new List<HalCommand>();
            commandsQueueList.Reverse();
            commandsQueueListReversed.Reverse();

            HalCommand command;
            // First pass: push-button state commands only, each kept once by HalCommand equality.
            while (commandsQueueList.Count > 0)
            {
                command = commandsQueueList[0];
                commandsQueueList.RemoveAt(0);
                if (!tempCommandsQueueList.Contains(command) && command.CommandName == CommandName.GET_SET_PUSHBUTTON_STATE)
                    tempCommandsQueueList.Add(command);
            }

            // Second pass: every other command, appended after the push-button group so that it
            // comes first once the list is reversed.
            while (commandsQueueListReversed.Count > 0)
            {
                command = commandsQueueListReversed[0];
                commandsQueueListReversed.RemoveAt(0);
                if (!tempCommandsQueueList.Contains(command) && command.CommandName != CommandName.GET_SET_PUSHBUTTON_STATE)
                    tempCommandsQueueList.Add(command);
            }

            // Reversing restores oldest-first order within each group and puts the non-push-button
            // group ahead of the other.
            tempCommandsQueueList.Reverse();
            commandsQueue = new ConcurrentQueue<HalCommand>(tempCommandsQueueList.Union(commandsQueue));
        }

        /// <summary>
        /// Writes the text of a progress report's UserState to the debug log; the UserState must
        /// not be null.
        /// </summary>
        private void BackgroundWorker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            logger.Debug(e.UserState.ToString());
        }

        /// <summary>
        /// Timeout for requests whose length grows with the network: 120 for each known node plus a
        /// base of 6000. It is passed as the timeout argument of HalWebSocket requests. Example: 25
        /// nodes give 25 × 120 + 6000 = 9000, and no nodes give 6000.
        /// </summary>
        private int GetTimeout()
        {
            return Gateway.Nodes.Count * 120 + 6000;
        }

        /// <summary>
        /// Blocks the worker thread until the async command is done, so RunWorkerCompleted fires
        /// only after the whole handler and its awaited requests have finished. An exception that
        /// escapes InternalDoWork arrives wrapped in an AggregateException, which BackgroundWorker
        /// catches and hands to RunWorkerCompleted in e.Error.
        /// </summary>
        private void BackgroundWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            InternalDoWork().Wait();
        }

        /// <summary>
        /// Reads the gateway data backup and then the TrModule backup into the gateway, one after
        /// the other. Listeners hear of success only when both came back non-null; a null result
        /// without an exception raises no event. Any exception is logged and reported through
        /// OnBackupFailed with its message.
        /// </summary>
        private async Task GatewayBackup(Gateway gateway)
        {
            try
            {
                // The data backup gets the longer timeout, and the TrModule read starts only after
                // it returns.
                gateway.DataBackup = await halWebSocket.ReqBackupGatewayData(gateway, 1338, 60000);
                gateway.TrModuleBackup = await halWebSocket.ReqBackupGatewayTrModule(gateway, 1338, 10000);

                if (gateway.DataBackup != null && gateway.TrModuleBackup != null)
                {
                    gateway.OnBackupLoadedFromDevice();
                    gateway.OnGetValuesFromHALSucceeded();
                }
            }
            catch (Exception ex)
            {
                logger.Error($"HalManager.GatewayBackup({gateway.IPAddress}): {ex.Message}"); gateway.OnBackupFailed(ex.Message);
            }
        }

        /// <summary>
        /// Writes the TrModule backup, then the data backup, then sets the TrModule password and
        /// restarts the gateway, in that order. A step that returns false throws so control jumps
        /// to the catch and skips the remaining steps. OnBackupSavedToDevice is raised only when
        /// all four steps report true; any failure raises OnRestoreFailed.
        /// </summary>
        private async Task GatewayRestore(Gateway gateway)
        {
            try
            {
                bool result = false;
                result = await halWebSocket.ReqRestoreGatewayTrModule(gateway, 1338, 10000);
                if (!result)
                    throw new Exception("Restore of TrModule failed");

                result = await halWebSocket.ReqRestoreGatewayData(gateway, 1338, 60000);
                if (!result)
                    throw new Exception("Restore of Data failed");

                result = await halWebSocket.ReqSetPasswordTrModule(gateway, 1338, 10000);
                if (!result)
                    throw new Exception("Set TrModule password failed");

                result = await halWebSocket.ReqRestartGateway(gateway, 1338, 30000);
                if (!result)
                    throw new Exception("Restart gateway failed");

                gateway.OnBackupSavedToDevice();
            }
            catch (Exception ex)
            {
                gateway.OnRestoreFailed();
                logger.Error($"HalManager.GatewayRestore({gateway.IPAddress}): {ex.Message}");
            }
        }

        /// <summary>
        /// Runs network discovery with the longest timeout used in this class. On success it queues
        /// GET_DISCOVERED_NODES instead of loading the nodes here. Because the worker is busy with
        /// this command, AddCommand only queues the follow-up, and that follow-up reports
        /// OnDiscoveryFinished. A false result or an exception reports the failure directly.
        /// </summary>
        private async Task GatewayDiscovery(Gateway gateway)
        {
            try
            {
                var result = await halWebSocket.ReqDiscovery(gateway, 1338, 600000);
                if (result)
                    AddCommand(new HalCommand(HalCommandScope.Gateway, CommandName.GET_DISCOVERED_NODES, gateway));
                else
                    gateway.OnDiscoveryFinished(result);
            }
            catch (Exception ex)
            {
                gateway.OnDiscoveryFinished(false);
                logger.Error($"HalManager.GatewayDiscovery({gateway.IPAddress}): {ex.Message}");
            }
        }

        /// <summary>
        /// Second half of discovery: loads the discovered node list into the gateway and reports
        /// discovery as finished. A failure marks the gateway disconnected and reports discovery as
        /// failed.
        /// </summary>
        private async Task GatewayGetDiscoveredNodes(Gateway gateway)
        {
            try
            {
                // The timeout grows with the number of known nodes through GetTimeout.
                byte[] PDATA = await halWebSocket.ReqLoadDiscoveredNodes(gateway, 1338, GetTimeout());
                gateway.LoadDiscoveredNodes(PDATA);
                gateway.OnDiscoveryFinished(true);
            }
            catch (Exception ex)
            {
                gateway.Connected = false;
                gateway.OnDiscoveryFinished(false);
                logger.Error($"HalManager.GatewayGetDiscoveredNodes({gateway.IPAddress}): {ex.Message}");
            }
        }

        /// <summary>
        /// Loads the addresses bonded in the coordinator and queues an unbond for each address that
        /// LoadBondedNodesForUnbond returns. When the queue runs it with the default bondingAddress
        /// of 0, it raises OnBondedNodesLoaded. When NodeBondViaButton calls it directly with the
        /// new node's number, it skips that event on success. Example: a result of [3, 5, 7] with
        /// bondingAddress 5 queues unbonds for 3 and 7. With the default 0, an address 0 in the
        /// result is also filtered out.
        /// </summary>
        private async Task GatewayGetBondedNodes(Gateway gateway, int bondingAddress = 0)
        {
            try
            {
                byte[] PDATA = await halWebSocket.ReqLoadBondedNodes(gateway, 1338, 5000);
                logger.Debug($"HalManager.GatewayGetBondedNodes({gateway.IPAddress}): PDATA OK");
                // Each returned address is queued as a Node-scope unbond with a plain int object,
                // which InternalDoWork routes to NodeUnbond(int). An empty list queues nothing. The
                // address being bonded is not in Nodes until its bond is reported, so it is kept.
                List<int> addressesForUnbond = gateway.LoadBondedNodesForUnbond(PDATA).FindAll(a => a != bondingAddress);
                logger.Debug($"HalManager.GatewayGetBondedNodes({gateway.IPAddress}): addressesForUnbond loaded -> {addressesForUnbond.Count} nodes");

                foreach (int address in addressesForUnbond)
                    AddCommand(new HalCommand(HalCommandScope.Node, CommandName.COORDINATOR_UNBOND_NODE, address));
                if (bondingAddress == 0)
                    gateway.OnBondedNodesLoaded();
            }
            catch (Exception ex)
            {
                // On failure the gateway is marked disconnected and OnBondedNodesLoaded is still
                // raised, also when the call came directly from bonding.
                gateway.Connected = false;
                gateway.OnBondedNodesLoaded();
                logger.Error($"HalManager.GatewayGetBondedNodes({gateway.IPAddress}): {ex.Message}");
            }
        }

        /// <summary>
        /// Reads the TrModule backup and takes the gateway channel from its byte at index 17. The
        /// read also serves as a connection check: Connected becomes true when data comes back and
        /// false on null or on an exception.
        /// </summary>
        private async Task GatewayGetChannel(Gateway gateway)
        {
            try
            {
                gateway.TrModuleBackup = await halWebSocket.ReqBackupGatewayTrModule(gateway, 1338, 5000);
                if (gateway.TrModuleBackup != null)
                {
                    // Convert.ToInt32 on a byte gives a value from 0 to 255. A block shorter than
                    // 18 bytes throws here, and the catch marks the gateway disconnected.
                    gateway.Channel = Convert.ToInt32(gateway.TrModuleBackup[17]);
                    gateway.Connected = true;
                    gateway.OnGetValuesFromHALSucceeded();
                }
                else
                    gateway.Connected = false;
            }
            catch (Exception ex)
            {
                gateway.Connected = false;
                logger.Error($"HalManager.GatewayGetChannel({gateway.IPAddress}) -> GET_GATEWAY_CHANNEL: {ex.Message} ");
            }
            // Cleared on every path, whether the read succeeded or failed.
            gateway.PingInProgress = false;
        }

        /// <summary>
        /// Changes the channel by read-modify-write of the TrModule backup: it fetches the current
        /// block, puts Gateway.Channel into byte 17, writes the block back and restarts the
        /// gateway, reporting each outcome through OnChannelChanged. A Channel outside 0–255 makes
        /// Convert.ToByte throw; the catch then marks the gateway disconnected and OnChannelChanged
        /// is not raised.
        /// </summary>
        private async Task GatewaySetChannel(Gateway gateway)
        {
            try
            {
                gateway.TrModuleBackup = await halWebSocket.ReqBackupGatewayTrModule(gateway, 1338, GetTimeout());
                if (gateway.TrModuleBackup != null)
                {
                    // Only byte 17 changes; the rest of the block is written back exactly as it
                    // was read.
                    gateway.TrModuleBackup[17] = Convert.ToByte(gateway.Channel);
                    bool result = await halWebSocket.ReqRestoreGatewayTrModule(gateway, 1338, 10000);
                    if (result)
                    {
                        result = await halWebSocket.ReqRestartGateway(gateway, 1338, 30000);
                        if (result)
                            gateway.OnChannelChanged(true, "Komunikační kanál úspěšně změněn.");
                        else
                            gateway.OnChannelChanged(false, "Chyba při restartu brány!");
                    }
                    else
                        gateway.OnChannelChanged(false, "Chyba uložení kanálu do brány!");
                }
                else
                {
                    gateway.Connected = false;
                    gateway.OnChannelChanged(false, "Chyba komunikace s bránou!");
                }
            }
            catch (Exception ex)
            {
                gateway.Connected = false;
                logger.Error($"HalManager.GatewaySetChannel({gateway.IPAddress}) -> SET_GATEWAY_CHANNEL: {ex.Message}");
            }
            // Cleared whether or not the channel change succeeded.
            gateway.PingInProgress = false;
        }

        /// <summary>
        /// Marks all nodes as waiting, then reads the luxmeter values in one request. Only a
        /// GatewayConnectionException marks the gateway disconnected; other exceptions are just
        /// logged. A null response leaves the values and the connection state untouched.
        /// </summary>
        private async Task GatewayGetLuxmetersValues(Gateway gateway)
        {
            try
            {
                gateway.SetWaitingAll();
                VeltaVoRawResponse response;
                response = await halWebSocket.ReqLuxmeter(gateway, 1338, GetTimeout());
                if (response != null)
                {
                    gateway.ReadLuxmeterValues(response.PDATA);
                    gateway.OnGetValuesFromHALSucceeded();
                }
            }
            catch (GatewayConnectionException ex)
            {
                logger.Error($"HalManager.GatewayGetLuxmetersValues({gateway.IPAddress}): {ex.Message}");
                gateway.Connected = false;
            }
            catch (Exception ex)
            {
                logger.Error($"HalManager.GatewayGetLuxmetersValues({gateway.IPAddress}): {ex.Message}");
            }
        }

        /// <summary>
        /// Marks all nodes as waiting and sends one push-button state request for the whole
        /// gateway; results reach listeners through OnGetPushButtonState. Exceptions other than
        /// GatewayConnectionException are only logged and leave Connected as it was.
        /// </summary>
        private async Task GatewayGetSetPushButtonsState(Gateway gateway)
        {
            try
            {
                gateway.SetWaitingAll();
                VeltaVoRawResponse response;
                response = await halWebSocket.ReqPushButton(gateway, 1338, GetTimeout());
                if (response != null)
                {
                    // A null response still reports to listeners, with false and an empty byte
                    // array. An answer marks the gateway connected, as the other reads do, so it
                    // is polled at its RefreshTimeout rather than the 30 s of a lost gateway.
                    gateway.OnGetPushButtonState(true, response.PDATA);
                    gateway.OnGetValuesFromHALSucceeded();
                }
                else
                    gateway.OnGetPushButtonState(false, new byte[] { });
            }
            catch (GatewayConnectionException ex)
            {
                logger.Error($"HalManager.GatewayGetSetPushButtonsState({gateway.IPAddress}): {ex.Message}");
                gateway.Connected = false;
            }
            catch (Exception ex)
            {
                logger.Error($"HalManager.GatewayGetSetPushButtonsState({gateway.IPAddress}): {ex.Message}");
            }
        }

        /// <summary>
        /// Sends the gateway's power-switch bitmap in one request and marks only power-switch nodes
        /// as waiting. OnGetValuesFromHALSucceeded is raised even for a null response, which only
        /// skips reading the values. Exceptions are logged without changing Connected or
        /// PingInProgress.
        /// </summary>
        private async Task GatewaySetPowerSwitchState(Gateway gateway)
        {
            try
            {
                gateway.SetWaitingAll(NodeType.Ralrorex_PowerSwitch);
                VeltaVoRawResponse response;
                response = await halWebSocket.ReqPowerSwitchesSetState(gateway, 1338, GetTimeout(), gateway.GetPowerSwitchBitmap());
                if (response != null)
                    gateway.ReadPowerSwitchValues(response.PDATA);
                gateway.OnGetValuesFromHALSucceeded();
            }
            catch (Exception ex)
            {
                logger.Error($"HalManager.GatewaySetPowerSwitchState({gateway.IPAddress}): {ex.Message}");
            }
        }

        /// <summary>
        /// Same request shape as the set, without a bitmap. A GatewayConnectionException marks the
        /// gateway disconnected, and PingInProgress is cleared on every path.
        /// </summary>
        private async Task GatewayGetPowerSwitchState(Gateway gateway)
        {
            try
            {
                gateway.SetWaitingAll(NodeType.Ralrorex_PowerSwitch);
                VeltaVoRawResponse response;
                response = await halWebSocket.ReqPowerSwitchesGetState(gateway, 1338, GetTimeout());
                if (response != null)
                    gateway.ReadPowerSwitchValues(response.PDATA);
                gateway.OnGetValuesFromHALSucceeded();
            }
            catch (GatewayConnectionException ex)
            {
                logger.Error($"HalManager.GatewayGetPowerSwitchState({gateway.IPAddress}): {ex.Message}");
                gateway.Connected = false;
            }
            catch (Exception ex)
            {
                logger.Error($"HalManager.GatewayGetPowerSwitchState({gateway.IPAddress}): {ex.Message}");
            }
            gateway.PingInProgress = false;
        }

        /// <summary>
        /// Sends the DALI bridge bitmaps and gets back a list of responses. Only the PDATA of the
        /// first response is read; an empty list skips the read, and success is raised in both
        /// cases. A null list throws inside the try and is only logged.
        /// </summary>
        private async Task GatewaySetDaliBridgeState(Gateway gateway)
        {
            try
            {
                gateway.SetWaitingAll(NodeType.Ralrorex_DaliBridge);
                List<VeltaVoRawResponse> response;
                response = await halWebSocket.ReqDaliBridgesSetState(gateway, 1338, GetTimeout(), gateway.GetDaliBridgeBitmaps());
                if (response.Count > 0)
                    gateway.ReadDaliBridgesValues(response[0].PDATA);
                gateway.OnGetValuesFromHALSucceeded();
            }
            catch (Exception ex)
            {
                logger.Error($"HalManager.GatewaySetoDaliBridge({gateway.IPAddress}): {ex.Message}");
            }
        }

        /// <summary>
        /// Reads the state of all DALI bridges in one request. A null response skips the read but
        /// still raises success; a GatewayConnectionException marks the gateway disconnected, and
        /// PingInProgress is cleared on every path.
        /// </summary>
        private async Task GatewayGetDaliBridgeState(Gateway gateway)
        {
            try
            {
                gateway.SetWaitingAll(NodeType.Ralrorex_DaliBridge);
                VeltaVoRawResponse response;
                response = await halWebSocket.ReqDaliBridgesGetState(gateway, 1338, GetTimeout());
                if (response != null)
                    gateway.ReadDaliBridgesValues(response.PDATA);
                gateway.OnGetValuesFromHALSucceeded();
            }
            catch (GatewayConnectionException ex)
            {
                logger.Error($"HalManager.GatewayGetDaliBridgeState({gateway.IPAddress}): {ex.Message}");
                gateway.Connected = false;
            }
            catch (Exception ex)
            {
                logger.Error($"HalManager.GatewayGetDaliBridgeState({gateway.IPAddress}): {ex.Message}");
            }
            gateway.PingInProgress = false;
        }

        /// <summary>
        /// Sends the fade bitmaps. The responses are not read and no gateway event is raised, so
        /// only a failure leaves a trace, in the error log.
        /// </summary>
        private async Task GateweaySetDaliBridgeFadeTime(Gateway gateway)
        {
            try
            {
                List<VeltaVoRawResponse> response;
                response = await halWebSocket.ReqDaliBridgesSetFadeTime(gateway, 1338, GetTimeout(), gateway.GetDaliBridgeFadeBitmaps());
            }
            catch (Exception ex)
            {
                logger.Error($"HalManager.GatewaysSetDaliBridgeFadeTime({Gateway.IPAddress}): {ex.Message}");
            }
        }

        /// <summary>
        /// Switches a group on through this branch's gateway. On a non-null response it raises
        /// success, and each group member that belongs to this gateway and is a Microrisc DALI
        /// bridge raises RaisePowerLoaded. Members on other gateways or of other types get no event
        /// here.
        /// </summary>
        private async Task GroupSetStateOn(Group group)
        {
            try
            {
                VeltaVoRawResponse response;
                response = await halWebSocket.ReqDaliBridgeSetON(Gateway, 1338, GetTimeout(), group);
                if (response != null)
                {
                    Gateway.OnGetValuesFromHALSucceeded();
                    var daliBridges = group.Nodes.FindAll(n => n.Gateway.Id == Gateway.Id
                        && n.Type == NodeType.Microrisc_DaliBridge);
                    foreach(Node node in daliBridges)
                    {
                        node.RaisePowerLoaded();
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error($"HalManager.GroupSetStateOn(GW={Gateway.IPAddress};Group={group.Name}): {ex.Message}");
            }
        }

        /// <summary>
        /// OFF counterpart of GroupSetStateOn; the same members, filtered the same way, raise
        /// RaisePowerLoaded.
        /// </summary>
        private async Task GroupSetStateOff(Group group)
        {
            try
            {
                VeltaVoRawResponse response;
                response = await halWebSocket.ReqDaliBridgeSetOFF(Gateway, 1338, GetTimeout(), group);
                if (response != null)
                {
                    Gateway.OnGetValuesFromHALSucceeded();
                    var daliBridges = group.Nodes.FindAll(n => n.Gateway.Id == Gateway.Id
                        && n.Type == NodeType.Microrisc_DaliBridge);
                    foreach (Node node in daliBridges)
                    {
                        node.RaisePowerLoaded();
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error($"HalManager.GroupSetStateOff(GW={Gateway.IPAddress};Group={group.Name}): {ex.Message}");
            }
        }

        /// <summary>
        /// Like GroupSetStateOn, but for an explicit list of nodes. Only the Microrisc DALI bridges
        /// in the list that belong to this gateway raise RaisePowerLoaded.
        /// </summary>
        private async Task ListOfNodesSetMicroDaliBridgeStateOn(List<Node> listOfNodes)
        {
            try
            {
                VeltaVoRawResponse response;
                response = await halWebSocket.ReqDaliBridgeSetON(Gateway, 1338, GetTimeout(), listOfNodes);
                if (response != null)
                {
                    Gateway.OnGetValuesFromHALSucceeded();
                    var daliBridges = listOfNodes.FindAll(n => n.Gateway.Id == Gateway.Id
                        && n.Type == NodeType.Microrisc_DaliBridge);
                    foreach (Node node in daliBridges)
                    {
                        node.RaisePowerLoaded();
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error($"HalManager.ListOfNodesSetMicroDaliBridgeStateOn(GW={Gateway.IPAddress};NodesCount={listOfNodes.Count}): {ex.Message}");
            }
        }

        /// <summary>
        /// OFF counterpart of ListOfNodesSetMicroDaliBridgeStateOn, with the same filtering of
        /// nodes.
        /// </summary>
        private async Task ListOfNodesSetMicroDaliBridgeStateOff(List<Node> listOfNodes)
        {
            try
            {
                VeltaVoRawResponse response;
                response = await halWebSocket.ReqDaliBridgeSetOFF(Gateway, 1338, GetTimeout(), listOfNodes);
                if (response != null)
                {
                    Gateway.OnGetValuesFromHALSucceeded();
                    var daliBridges = listOfNodes.FindAll(n => n.Gateway.Id == Gateway.Id 
                        && n.Type == NodeType.Microrisc_DaliBridge);
                    foreach (Node node in daliBridges)
                    {
                        node.RaisePowerLoaded();
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error($"HalManager.ListOfNodesSetMicroDaliBridgeStateOff(GW={Gateway.IPAddress};NodesCount={listOfNodes.Count}): {ex.Message}");
            }
        }

        /// <summary>
        /// Marks the node as waiting and requests its HWPID by node number on the node's own
        /// gateway; a non-null reply is loaded into the node and counts as a successful read. A
        /// null reply changes nothing further, and this method does not reset WaitingResponse.
        /// </summary>
        private async Task NodeGetHwpid(Node node)
        {
            try
            {
                node.WaitingResponse = true;
                byte[] PDATA = await halWebSocket.ReqNodeHWPID(node.Gateway, 1338, GetTimeout(), node.Number);
                if (PDATA != null)
                {
                    node.LoadFromHAL(PDATA);
                    node.Gateway.OnGetValuesFromHALSucceeded();
                }               
            }
            catch (Exception ex)
            {
                logger.Error($"HalManager.NodeGetHwpid(GW={Gateway.IPAddress};Node={node.Name}): {ex.Message}");
            }
        }

        /// <summary>
        /// Bonds a node, then uses its HWPID to check that it is a type allowed on this gateway. A
        /// false bond result, a missing HWPID after three reads, or any exception reports failure
        /// and queues GET_BONDED_NODES so the bonded list is checked again. When an HWPID comes
        /// back, its first two bytes must match the pair for the gateway type, and a Mixed gateway
        /// accepts any of three pairs. On a mismatch, or for an unknown gateway type, the node is
        /// unbonded again before failure is reported.
        /// </summary>
        private async Task NodeBondViaButton(Node node)
        {
            try
            {
                bool result = false;
                result = await halWebSocket.ReqBondNode(node.Gateway, 1338, 20000, node);
                if (result)
                {
                    logger.Debug($"Processing GET_HWPID on COORDINATOR_BOND_NODE_VIA_BUTTON on gateway {node.Gateway.Name} ({node.Gateway.IPAddress}) - 1st attempt");
                    // The HWPID is read up to three times. Before the second try the bonded list
                    // is reloaded inline, which may queue unbond commands for other addresses.
                    byte[] PDATA = await halWebSocket.ReqNodeHWPID(node.Gateway, 1338, GetTimeout(), node.Number);
                    if (PDATA == null)
                    {
                        // Passes the branch Gateway and node.Number, so the new node's own address
                        // is not queued for unbond and OnBondedNodesLoaded is not raised in the
                        // middle of bonding.
                        await GatewayGetBondedNodes(Gateway, node.Number);
                        logger.Debug($"Processing GET_HWPID on COORDINATOR_BOND_NODE_VIA_BUTTON on gateway {node.Gateway.Name} ({node.Gateway.IPAddress}) - 2nd attempt");
                        PDATA = await halWebSocket.ReqNodeHWPID(node.Gateway, 1338, GetTimeout(), node.Number);
                    }
                    if (PDATA == null)
                    {
                        logger.Debug($"Processing GET_HWPID on COORDINATOR_BOND_NODE_VIA_BUTTON on gateway {node.Gateway.Name} ({node.Gateway.IPAddress}) - 3rd attempt");
                        PDATA = await halWebSocket.ReqNodeHWPID(node.Gateway, 1338, GetTimeout(), node.Number);
                    }
                    if (PDATA != null)
                    {
                        // An HWPID shorter than two bytes throws in the checks below and ends in
                        // the catch, which reports a failed bond.
                        switch (node.Gateway.Type)
                        {
                            case GatewayType.Luxmeter:
                                if (PDATA[0] != 0x1F || PDATA[1] != 0x6E)
                                {
                                    await halWebSocket.ReqUnbondNode(node.Gateway, 1338, GetTimeout(), node);
                                    node.Gateway.OnNodeBonded(false, node, "Nenabodnováno - prvek není Ralrorex Luxmetr!");
                                }
                                else
                                    node.Gateway.OnNodeBonded(true, node, "Prvek úspěšně nabondován.");
                                    
                                break;
                            case GatewayType.PowerSwitch:
                                if (PDATA[0] != 0x0F || PDATA[1] != 0x6E)
                                {
                                    await halWebSocket.ReqUnbondNode(node.Gateway, 1338, GetTimeout(), node);
                                    node.Gateway.OnNodeBonded(false, node, "Nenabodnováno - prvek není Ralrorex PowerSwitch!");
                                }
                                else
                                    node.Gateway.OnNodeBonded(true, node, "Prvek úspěšně nabondován.");
                                break;
                            case GatewayType.DaliBridge:
                                if (PDATA[0] != 0x2F || PDATA[1] != 0x6E)
                                {
                                    await halWebSocket.ReqUnbondNode(node.Gateway, 1338, GetTimeout(), node);
                                    node.Gateway.OnNodeBonded(false, node, "Nenabodnováno - prvek není Ralrorex DaliBridge!");
                                }
                                else
                                    node.Gateway.OnNodeBonded(true, node, "Prvek úspěšně nabondován.");
                                break;
                            case GatewayType.PushButton:
                                if (PDATA[0] != 0x3F || PDATA[1] != 0x6E)
                                {
                                    await halWebSocket.ReqUnbondNode(node.Gateway, 1338, GetTimeout(), node);
                                    node.Gateway.OnNodeBonded(false, node, "Nenabodnováno - prvek není Ralrorex PushButton!");
                                }
                                else
                                    node.Gateway.OnNodeBonded(true, node, "Prvek úspěšně nabondován.");
                                break;
                            case GatewayType.Mixed:
                                if (PDATA[0] == 0x2F && PDATA[1] == 0x6E || 
                                    PDATA[0] == 0x0F && PDATA[1] == 0x6E ||
                                    PDATA[0] == 0x04 && PDATA[1] == 0x08)
                                {
                                    // Only the Mixed case stores the HWPID on the node before
                                    // reporting success.
                                    node.HWPID = PDATA;
                                    node.Gateway.OnNodeBonded(true, node, "Prvek úspěšně nabondován.");
                                }
                                else
                                {
                                    await halWebSocket.ReqUnbondNode(node.Gateway, 1338, GetTimeout(), node);
                                    node.Gateway.OnNodeBonded(false, node, "Nenabodnováno - typ prvku není povolen!");
                                }
                                break;
                            // A gateway type without its own case never keeps a node bonded
                            // through this path.
                            default:
                                await halWebSocket.ReqUnbondNode(node.Gateway, 1338, GetTimeout(), node);
                                node.Gateway.OnNodeBonded(false, node, "Chyba při bondování - typ brány!!!");
                                break;
                        }
                    }
                    else
                    {
                        // The node was bonded but could not be identified, so it is unbonded again
                        // and the bonded list is reloaded through the queue.
                        await halWebSocket.ReqUnbondNode(node.Gateway, 1338, GetTimeout(), node);
                        node.Gateway.OnNodeBonded(false, node, "Chyba při bondování (HWPID nezískáno)!!!");
                        AddCommand(new HalCommand(HalCommandScope.Gateway, CommandName.GET_BONDED_NODES, Gateway));
                    }
                }
                else
                {
                    // The bond request itself failed; the bonded list is still reloaded through
                    // the queue.
                    node.Gateway.OnNodeBonded(false, node, "Chyba při bondování!!!");
                    AddCommand(new HalCommand(HalCommandScope.Gateway, CommandName.GET_BONDED_NODES, Gateway));
                }
            }
            catch (Exception ex)
            {
                node.Gateway.OnNodeBonded(false, node, "Chyba při bondování!!!");
                AddCommand(new HalCommand(HalCommandScope.Gateway, CommandName.GET_BONDED_NODES, Gateway));
                logger.Error($"HalManager.NodeBondViaButton(GW={Gateway.IPAddress}): {ex.Message}");
            }
        }

        /// <summary>
        /// Unbonds a known node through its gateway and reports the result, true or false, to
        /// OnNodeUnbonded. An exception is only logged and raises no event.
        /// </summary>
        private async Task NodeUnbond(Node node)
        {
            try
            {
                bool result = await halWebSocket.ReqUnbondNode(node.Gateway, 1338, GetTimeout(), node);
                node.Gateway.OnNodeUnbonded(result, node);
            }
            catch (Exception ex)
            {
                logger.Error($"HalManager.NodeUnbond(GW={Gateway.IPAddress};Node={node.Name}): {ex.Message}");
            }
        }

        /// <summary>
        /// Address-only form, queued by GatewayGetBondedNodes. It unbonds the address on this
        /// branch's gateway and reports through OnAddressUnbonded.
        /// </summary>
        private async Task NodeUnbond(int address)
        {
            try
            {
                bool result = await halWebSocket.ReqUnbondNode(Gateway, 1338, GetTimeout(), address);
                // False results are reported too; only a successful removal is written to the
                // debug log.
                Gateway.OnAddressUnbonded(result, address);
                if (result)
                    logger.Debug($"Non system node found on address {address} at gateway '{Gateway.Name}' ({Gateway.IPAddress}) - REMOVED");
            }
            catch (Exception ex)
            {
                logger.Error($"HalManager.NodeUnbond(GW={Gateway.IPAddress};NodeAddress={address}): {ex.Message}");
            }
        }

        /// <summary>
        /// Same as NodeUnbond(Node), but sent with ReqUnbondNodeOnlyGateway.
        /// </summary>
        private async Task NodeUnbondGatewayOnly(Node node)
        {
            try
            {
                bool result = await halWebSocket.ReqUnbondNodeOnlyGateway(node.Gateway, 1338, GetTimeout(), node);
                node.Gateway.OnNodeUnbonded(result, node);
            }
            catch (Exception ex)
            {
                logger.Error($"HalManager.NodeUnbondGatewayOnly(GW={Gateway.IPAddress};Node={node.Name}): {ex.Message}");
            }
        }

        /// <summary>
        /// Address-only form of NodeUnbondGatewayOnly, reporting through OnAddressUnbonded.
        /// </summary>
        private async Task NodeUnbondGatewayOnly(int address)
        {
            try
            {
                bool result = await halWebSocket.ReqUnbondNodeOnlyGateway(Gateway, 1338, GetTimeout(), address);
                Gateway.OnAddressUnbonded(result, address);
                if (result)
                    logger.Debug($"Non system node found on address {address} at gateway '{Gateway.Name}' ({Gateway.IPAddress}) - REMOVED");
            }
            catch (Exception ex)
            {
                logger.Error($"HalManager.NodeUnbondGatewayOnly(GW={Gateway.IPAddress};NodeAddress={address}): {ex.Message}");
            }
        }

        /// <summary>
        /// Switches one DALI bridge node on and loads the result from the first reply byte.
        /// Example: PDATA[0] = 0 loads (false, current Power, current Value) and keeps the old
        /// power state; any other value loads (true, ON, current Value). An empty PDATA throws and
        /// is only logged.
        /// </summary>
        private async Task NodeSetMicroDaliBridgeStateOn(Node node)
        {
            try
            {
                node.WaitingResponse = true;
                VeltaVoRawResponse response;
                response = await halWebSocket.ReqDaliBridgeSetON(node.Gateway, 1338, GetTimeout(), node);
                if (response != null)
                {
                    if (response.PDATA[0] == 0)
                        node.LoadFromHAL(false, node.Power, node.Value);
                    else
                        node.LoadFromHAL(true, PowerState.ON, node.Value);
                    node.Gateway.OnGetValuesFromHALSucceeded();
                }
            }
            catch (Exception ex)
            {
                logger.Error($"HalManager.NodeSetMicroDaliBridgeState(GW={Gateway.IPAddress};Node={node.Name}): {ex.Message}");
            }
        }

        /// <summary>
        /// OFF counterpart: a nonzero first byte loads PowerState.OFF, and zero keeps the current
        /// Power.
        /// </summary>
        private async Task NodeSetMicroDaliBridgeStateOff(Node node)
        {
            try
            {
                node.WaitingResponse = true;
                VeltaVoRawResponse response;
                response = await halWebSocket.ReqDaliBridgeSetOFF(node.Gateway, 1338, GetTimeout(), node);
                if (response != null)
                {
                    if (response.PDATA[0] == 0)
                        node.LoadFromHAL(false, node.Power, node.Value);
                    else
                        node.LoadFromHAL(true, PowerState.OFF, node.Value);
                    node.Gateway.OnGetValuesFromHALSucceeded();
                }
            }
            catch (Exception ex)
            {
                logger.Error($"HalManager.NodeSetMicroDaliBridgeStateOff(GW={Gateway.IPAddress};Node={node.Name})): {ex.Message}");
            }
        }

        /// <summary>
        /// Sends commandInProcess to one handler, chosen by scope, then by the object's type, then
        /// by command name. Nothing runs when commandInProcess is null, and scopes outside the four
        /// cases are skipped. A command whose name matches no branch is dropped, in some branches
        /// with a warning and in others without any log entry.
        /// </summary>
        private async Task InternalDoWork()
        {
            if (commandInProcess != null)
            {
                switch (commandInProcess.Scope)
                {
                    case HalCommandScope.Gateway:
                        // The type is matched by its simple name, so an object of any other type,
                        // including a subclass with a different name, skips the whole Gateway
                        // block without a log entry.
                        if (commandInProcess.Object.GetType().Name == "Gateway")
                        {
                            Gateway gateway = (Gateway)commandInProcess.Object;
                            // Push-button state commands are left out of the debug log; every
                            // other gateway command is written to it.
                            if (commandInProcess.CommandName != CommandName.GET_SET_PUSHBUTTON_STATE)
                                logger.Debug($"Processing {commandInProcess.CommandName} on gateway {gateway.Name} ({gateway.IPAddress})");

                            // commands for all gateway types
                            if (commandInProcess.CommandName == CommandName.COORDINATOR_BACKUP_GATEWAY)
                                await GatewayBackup(gateway);
                            else if (commandInProcess.CommandName == CommandName.COORDINATOR_RESTORE_GATEWAY)
                                await GatewayRestore(gateway);
                            else if (commandInProcess.CommandName == CommandName.COORDINATOR_DISCOVERY_NETWORK_GATEWAY)
                                await GatewayDiscovery(gateway);
                            else if (commandInProcess.CommandName == CommandName.GET_DISCOVERED_NODES)
                                await GatewayGetDiscoveredNodes(gateway);
                            else if (commandInProcess.CommandName == CommandName.GET_BONDED_NODES)
                                await GatewayGetBondedNodes(gateway);
                            else if (commandInProcess.CommandName == CommandName.GET_GATEWAY_CHANNEL)
                                await GatewayGetChannel(gateway);
                            else if (commandInProcess.CommandName == CommandName.SET_GATEWAY_CHANNEL)
                                await GatewaySetChannel(gateway);
                            // Luxmeter
                            else if (gateway.Type == GatewayType.Luxmeter)
                            {
                                // Reached only when the command is none of the shared ones above,
                                // which run on every gateway type. A luxmeter gateway accepts only
                                // GET_LUXMETERS_VALUES here.
                                if (commandInProcess.CommandName == CommandName.GET_LUXMETERS_VALUES)
                                    await GatewayGetLuxmetersValues(gateway);
                                else
                                    logger.Warn($"Tried put non-luxmeter command on luxmeter gateway ({gateway.IPAddress})");
                                // The luxmeter and push-button branches clear PingInProgress here
                                // whatever command ran. For Mixed, PowerSwitch and DaliBridge
                                // gateways, only their get handlers clear it.
                                gateway.PingInProgress = false;
                            }
                            // PushButton
                            else if (gateway.Type == GatewayType.PushButton)
                            {
                                if (commandInProcess.CommandName == CommandName.GET_SET_PUSHBUTTON_STATE)
                                    await GatewayGetSetPushButtonsState(gateway);
                                else
                                    logger.Warn("Tried put non-pushbutton command on pushbutton gateway (" + gateway.Name + ")");
                                gateway.PingInProgress = false;
                            }
                            // Mixed or PowerSwitch
                            else if (gateway.Type == GatewayType.Mixed || gateway.Type == GatewayType.PowerSwitch)
                            {
                                // Mixed and PowerSwitch gateways take the power-switch set and
                                // get. A luxmeter read only logs a warning, and other names are
                                // ignored without a log entry.
                                if (commandInProcess.CommandName == CommandName.SET_POWERSWITCH_STATE)
                                    await GatewaySetPowerSwitchState(gateway);
                                else if (commandInProcess.CommandName == CommandName.GET_POWERSWITCH_STATE)
                                    await GatewayGetPowerSwitchState(gateway);
                                else if (commandInProcess.CommandName == CommandName.GET_LUXMETERS_VALUES)
                                    logger.Warn($"Tried put luxmeter command on mixed gateway ({gateway.IPAddress})");
                            }
                            else if (gateway.Type == GatewayType.DaliBridge)
                            {
                                // DaliBridge gateways take the state set, the state get and the
                                // fade command; other names are ignored without a log entry.
                                if (commandInProcess.CommandName == CommandName.SET_DALIBRIDGE_STATE)
                                    await GatewaySetDaliBridgeState(gateway);
                                else if (commandInProcess.CommandName == CommandName.GET_DALIBRIDGE_STATE)
                                    await GatewayGetDaliBridgeState(gateway);
                                else if (commandInProcess.CommandName == CommandName.SET_DALIBRIDGE_FADE)
                                    await GateweaySetDaliBridgeFadeTime(gateway);
                            }
                            else
                                logger.Error($"HalManager.BackgroundWorker_DoWork() -> tried to process unknown type of gateway ({gateway.Name} - {gateway.IPAddress})");
                        }
                        break;
                    case HalCommandScope.Group:
                        // Group scope also matches by simple type name, so a non-Group object is
                        // skipped without a log entry.
                        if (commandInProcess.Object.GetType().Name == "Group")
                        {
                            Group group = (Group)commandInProcess.Object;
                            logger.Debug($"Processing {commandInProcess.CommandName} on group {group.Name}");
                            if (commandInProcess.CommandName == CommandName.SET_GROUP_STATE_ON)
                                await GroupSetStateOn(group);
                            else if (commandInProcess.CommandName == CommandName.SET_GROUP_STATE_OFF)
                                await GroupSetStateOff(group);
                            else
                                logger.Warn("Tried put non-group command on group (" + group.Name + ")");
                        }
                        break;
                    case HalCommandScope.ListOfNodes:
                        // The object is cast without a type check: a ListOfNodes command must
                        // carry a List<Node>, or the cast throws out of InternalDoWork and reaches
                        // RunWorkerCompleted as e.Error.
                        List<Node> listOfNodes = (List<Node>)commandInProcess.Object;
                        logger.Debug($"Processing {commandInProcess.CommandName} on gateway {Gateway.Name} ({Gateway.IPAddress}) - {listOfNodes.Count} nodes");
                        if (commandInProcess.CommandName == CommandName.SET_DALIBRIDGE_STATE_ON)
                            await ListOfNodesSetMicroDaliBridgeStateOn(listOfNodes);
                        else if (commandInProcess.CommandName == CommandName.SET_DALIBRIDGE_STATE_OFF)
                            await ListOfNodesSetMicroDaliBridgeStateOff(listOfNodes);
                        else
                            logger.Warn($"Tried put non-listOfNodes command on listOfNodes ({commandInProcess.CommandName})");
                        break;
                    case HalCommandScope.Node:

                        // A Node-scope command can carry a Node or a boxed int address;
                        // GatewayGetBondedNodes queues the int form.
                        if (commandInProcess.Object.GetType().Name == "Node")
                        {
                            Node node = (Node)commandInProcess.Object;
                            logger.Debug($"Processing {commandInProcess.CommandName} on node {node.Name} on gateway {node.Gateway.Name} ({node.Gateway.IPAddress})");

                            if (commandInProcess.CommandName == CommandName.GET_HWPID)
                                await NodeGetHwpid(node);
                            else if (commandInProcess.CommandName == CommandName.COORDINATOR_BOND_NODE_VIA_BUTTON)
                                await NodeBondViaButton(node);
                            else if (commandInProcess.CommandName == CommandName.COORDINATOR_UNBOND_NODE)
                                await NodeUnbond(node);
                            else if (commandInProcess.CommandName == CommandName.COORDINATOR_UNBOND_NODE_GATEWAY_ONLY)
                                await NodeUnbondGatewayOnly(node);
                            else if (commandInProcess.CommandName == CommandName.SET_DALIBRIDGE_STATE_ON)
                                await NodeSetMicroDaliBridgeStateOn(node);
                            else if (commandInProcess.CommandName == CommandName.SET_DALIBRIDGE_STATE_OFF)
                                await NodeSetMicroDaliBridgeStateOff(node);
                        }
                        else if (commandInProcess.Object.GetType().Equals(typeof(int)))
                        {
                            // objekt pouze adresa uzlu
                            if (commandInProcess.CommandName == CommandName.COORDINATOR_UNBOND_NODE)
                                await NodeUnbond((int)commandInProcess.Object);
                            else if (commandInProcess.CommandName == CommandName.COORDINATOR_UNBOND_NODE_GATEWAY_ONLY)
                                await NodeUnbondGatewayOnly((int)commandInProcess.Object);
                        }
                        else
                            logger.Error("HalManager.BackgroundWorker_DoWork() -> tried to process unpropriate type of object -> expected Node - got " + commandInProcess.GetType().Name);

                        break;
                }
            }
        }

        /// <summary>
        /// Přidání příkazu do dané brány
        /// </summary>
        /// <param name="halCommand">HalCommand obsahující název příkazu a instanci objektu</param>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void AddCommand(HalCommand halCommand)
        {
            // Outside code calls this, and so do handlers during a worker run. The command is
            // queued and the whole queue is optimized, which can drop an older equal command or
            // reorder push-button commands. If the worker is idle, the head of the queue is
            // dequeued and started, and that head need not be the command just added. Example:
            // with the worker idle and the queue empty, AddCommand(A) queues A, skips optimizing,
            // dequeues A and starts it; while A runs, adding B and then an equal B leaves one B
            // queued.
            CommandAdded?.Invoke(halCommand, new EventArgs());

            commandsQueue.Enqueue(halCommand);
            // Optimizing needs at least two pending commands.
            if (commandsQueue.Count > 1)
            {
                if (Gateway.Type == GatewayType.PushButton)
                    OptimizePushButtonsCommandsQueue();
                else
                    OptimizeCommandsQueue();
            }

            // While a run is active, the completion handler takes the queue from here; this path
            // only starts an idle worker.
            if (bgWorkerFree)
            {
                if (commandsQueue.Count > 0)
                {
                    commandsQueue.TryDequeue(out commandInProcess);

                    CommandStarted?.Invoke(commandInProcess, new EventArgs());
                    // Marked busy before the start, so any later or nested call only adds to the
                    // queue.
                    bgWorkerFree = false;
                    backgroundWorker.RunWorkerAsync();
                }
            }
        }
    }
}
