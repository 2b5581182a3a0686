/*
 * Routes HAL commands to one HalBranch per gateway, found or created by gateway Id, and re-raises
 * each branch's events from the manager. AddCommand picks the target gateway from the command's
 * scope and object. Gateway commands go straight to their gateway, group commands fan out to the
 * distinct gateways behind the group's nodes, and list-of-nodes commands go to the first node's
 * gateway. Other scopes take either a Node or an object[] holding a gateway and a payload.
 * InitializeGateways builds startup commands and sends them through AddCommand. While
 * BlockCommunication is true, neither method queues anything.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Ralrorex.Core;
using NLog;

namespace Ralrorex.HAL
{
    public class HalManager: IDisposable
    {
        // Logging service.
        private Logger logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Keyed by gateway Id, one branch per key; CheckBranch fills it, AddCommand indexes it and
        /// Dispose empties it.
        /// </summary>
        private ConcurrentDictionary<int, HalBranch> branches;
        /// <summary>
        /// Read only when AddCommand or InitializeGateways is entered; commands already handed to
        /// branches are not affected.
        /// </summary>
        public bool BlockCommunication { get; set; }
        public event EventHandler CommandAdded;
        public event EventHandler CommandStarted;
        public event EventHandler CommandFinished;

        public HalManager()
        {
            this.branches = new ConcurrentDictionary<int, HalBranch>();
        }

        /// <summary>
        /// Commands that match no case are dropped without logging, for example a Group-scope
        /// command whose object is not a Group, or an other-scope object that is neither a Node nor
        /// an object[].
        /// </summary>
        public void AddCommand(HalCommand halCommand)
        {
            if (!this.BlockCommunication)
            {
                if (halCommand.Scope == HalCommandScope.Gateway)
                {
                    Gateway gateway = (Gateway)halCommand.Object;
                    this.CheckBranch(gateway);
                    this.branches[gateway.Id].AddCommand(halCommand);
                }
                else if (halCommand.Scope == HalCommandScope.Group)
                {
                    // This compares only the simple type name, so any class named Group passes
                    // before the cast.
                    if (halCommand.Object.GetType().Name == "Group")
                    {
                        Group group = (Group)halCommand.Object;
                        this.logger.Debug(String.Format("Processing {0} on group {1}", halCommand.CommandName, group.Name));

                        // Check group for used Gateways.
                        List<Gateway> usedPowerSwitches = new List<Gateway>();
                        List<Gateway> usedDaliBridges = new List<Gateway>();
                        List<Gateway> usedRalrorexDaliBridges = new List<Gateway>();

                        // Each node adds its gateway to at most one of the three lists by node
                        // type; other node types add nothing. The Id check keeps one entry per
                        // gateway, so three power switch nodes on gateway 5 and one on gateway 7
                        // give the list [5, 7].
                        foreach (Node node in group.Nodes)
                        {
                            if (node.Type == NodeType.Ralrorex_PowerSwitch)
                            {
                                if (usedPowerSwitches.FindIndex((Gateway g) => { return g.Id == node.Gateway.Id; }) < 0)
                                {
                                    usedPowerSwitches.Add(node.Gateway);
                                }
                            }
                            else if (node.Type == NodeType.Microrisc_DaliBridge)
                            {
                                if (usedDaliBridges.FindIndex((Gateway g) => { return g.Id == node.Gateway.Id; }) < 0)
                                {
                                    usedDaliBridges.Add(node.Gateway);
                                }
                            }
                            else if (node.Type == NodeType.Ralrorex_DaliBridge)
                            {
                                if (usedRalrorexDaliBridges.FindIndex((Gateway g) => { return g.Id == node.Gateway.Id; }) < 0)
                                {
                                    usedRalrorexDaliBridges.Add(node.Gateway);
                                }
                            }
                        }

                        // Create subtasks.
                        foreach (Gateway gateway in usedPowerSwitches)
                        {
                            this.CheckBranch(gateway);

                            // Power switches are driven gateway-wide, so an ON or OFF group
                            // command becomes one SET_POWERSWITCH_STATE per gateway rather than
                            // per node. Any other command name queues nothing for that gateway and
                            // only logs a warning.
                            if (halCommand.CommandName == CommandName.SET_GROUP_STATE_ON || halCommand.CommandName == CommandName.SET_GROUP_STATE_OFF)
                            {
                                this.branches[gateway.Id].AddCommand(new HalCommand(HalCommandScope.Gateway, CommandName.SET_POWERSWITCH_STATE, gateway));
                            }
                            else
                            {
                                this.logger.Warn("HalManager.AddCommand: not implemented part.");
                            }
                        }
                        // Each Microrisc DALI bridge gateway gets the original command instance,
                        // so two such gateways share one HalCommand object in their queues.
                        foreach (Gateway gateway in usedDaliBridges)
                        {
                            this.CheckBranch(gateway);
                            this.branches[gateway.Id].AddCommand(halCommand);
                        }
                        foreach (Gateway gateway in usedRalrorexDaliBridges)
                        {
                            this.CheckBranch(gateway);
                            // Ralrorex DALI bridges get a gateway-wide SET_DALIBRIDGE_STATE
                            // instead of the group command.
                            this.branches[gateway.Id].AddCommand(new HalCommand(HalCommandScope.Gateway, CommandName.SET_DALIBRIDGE_STATE, gateway));
                        }
                    }
                }
                else if (halCommand.Scope == HalCommandScope.ListOfNodes)
                {
                    // The cast throws if Object is not a List<Node>. It is caught and logged here,
                    // so the caller never sees the failure.
                    try
                    {
                        List<Node> nodes = (List<Node>)halCommand.Object;
                        // An empty list queues nothing. Every node is sent through the first
                        // node's gateway branch, including nodes that belong to other gateways.
                        if (nodes.Count > 0)
                        {
                            this.CheckBranch(nodes[0].Gateway);
                            this.branches[nodes[0].Gateway.Id].AddCommand(halCommand);
                        }
                    }
                    catch (Exception exc)
                    {
                        this.logger.Error("HalManager.AddCommand: Scope.ListOfNodes: " + exc.Message);
                    }
                }
                else
                {
                    // Exact type matches are required, so an instance of a type derived from Node
                    // does not take this path.
                    if (halCommand.Object.GetType().Equals(typeof(Node)))
                    {
                        Node node = (Node)halCommand.Object;
                        this.CheckBranch(node.Gateway);
                        this.branches[node.Gateway.Id].AddCommand(halCommand);
                    }
                    else if (halCommand.Object.GetType().Equals(typeof(object[])))
                    {
                        // The array holds the gateway at index 0 and the payload at index 1. The
                        // forwarded command keeps the scope and name but carries only the payload.
                        // An array shorter than two elements throws here, and that is not caught.
                        Gateway gateway = (Gateway)((object[])halCommand.Object)[0];

                        this.CheckBranch(gateway);
                        this.branches[gateway.Id].AddCommand(new HalCommand(halCommand.Scope, halCommand.CommandName, ((object[])halCommand.Object)[1]));
                    }
                }
            }
        }

        /// <summary>
        /// Must run before indexing branches by gateway Id, or that lookup throws. Subscribes only
        /// when the branch is first created, so events are not raised twice. A branch is added only
        /// once subscribed; when two threads create one for the same gateway, the second one added
        /// is dropped unused.
        /// </summary>
        private void CheckBranch(Gateway gateway)
        {
            if (!this.branches.ContainsKey(gateway.Id))
            {
                HalBranch branch = new HalBranch(gateway);
                branch.CommandAdded += this.HalBranch_CommandAdded;
                branch.CommandStarted += this.HalBranch_CommandStarted;
                branch.CommandFinished += this.HalBranch_CommandFinished;
                this.branches.TryAdd(gateway.Id, branch);
            }
        }

        /// <summary>
        /// Each of the three forwarders passes the branch as sender, so subscribers can tell which
        /// gateway's branch raised the event. With no subscribers the event is ignored.
        /// </summary>
        private void HalBranch_CommandFinished(object sender, EventArgs e)
        {
            if (this.CommandFinished != null)
            {
                this.CommandFinished(sender, e);
            }
        }

        private void HalBranch_CommandStarted(object sender, EventArgs e)
        {
            if (this.CommandStarted != null)
            {
                this.CommandStarted(sender, e);
            }
        }

        private void HalBranch_CommandAdded(object sender, EventArgs e)
        {
            if (this.CommandAdded != null)
            {
                this.CommandAdded(sender, e);
            }
        }

        /// <summary>
        /// A luxmeter gateway gets a single GET_LUXMETERS_VALUES. Any other gateway gets one
        /// SET_POWERSWITCH_STATE if it has at least one power switch node, plus one Node-scope DALI
        /// command for each Microrisc DALI bridge node. A gateway with two power switches and one
        /// bridge that is ON queues two commands. Ralrorex DALI bridge nodes get nothing here.
        /// </summary>
        public void InitializeGateways(ControlPanel controlPanel)
        {
            if (!this.BlockCommunication)
            {
                foreach (Gateway gateway in controlPanel.Gateways)
                {
                    if (gateway.Type == GatewayType.Luxmeter)
                    {
                        this.AddCommand(new HalCommand(HalCommandScope.Gateway, CommandName.GET_LUXMETERS_VALUES, gateway));
                    }
                    else
                    {
                        List<Node> powerSwitchNodes = gateway.Nodes.FindAll((Node n) => { return n.Type == NodeType.Ralrorex_PowerSwitch; });

                        if (powerSwitchNodes.Count > 0)
                        {
                            this.AddCommand(new HalCommand(HalCommandScope.Gateway, CommandName.SET_POWERSWITCH_STATE, gateway));
                        }

                        List<Node> daliBridgeNodes = gateway.Nodes.FindAll((Node n) => { return n.Type == NodeType.Microrisc_DaliBridge; });

                        foreach (Node node in daliBridgeNodes)
                        {
                            // Any power state other than ON is sent as SET_DALIBRIDGE_STATE_OFF.
                            if (node.Power == PowerState.ON)
                            {
                                this.AddCommand(new HalCommand(HalCommandScope.Node, CommandName.SET_DALIBRIDGE_STATE_ON, node));
                            }
                            else
                            {
                                this.AddCommand(new HalCommand(HalCommandScope.Node, CommandName.SET_DALIBRIDGE_STATE_OFF, node));
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Handlers are removed before Clear so that branches dropped from the dictionary no longer
        /// call back into this manager. A later AddCommand still works, because CheckBranch creates
        /// fresh branches.
        /// </summary>
        public void Dispose()
        {
            foreach (KeyValuePair<int, HalBranch> branch in this.branches)
            {
                branch.Value.CommandAdded -= this.HalBranch_CommandAdded;
                branch.Value.CommandStarted -= this.HalBranch_CommandStarted;
                branch.Value.CommandFinished -= this.HalBranch_CommandFinished;
            }
            this.branches.Clear();
        }
    }
}
