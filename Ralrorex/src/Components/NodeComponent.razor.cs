/*
 * Renders and edits a single node, keeping local edit buffers (name, description, device, value,
 * power consumption, calibration, button actions) separate from the bound Node until a save method
 * writes them back and calls controlPanel to persist or send them. OnInitialized copies the node's
 * values into the buffers and subscribes to events on the node and on controlPanel; those handlers
 * refresh buffers or status flags and re-render, and Dispose removes the same handlers. Per-field
 * flags (nameToSave and its siblings) and needSave drive which save and cancel controls apply.
 * powerChanging and commandState track hardware round trips so the view can show a waiting state
 * until a matching event arrives.
 */
using Blazorise;
using JBlazor;
using Microsoft.AspNetCore.Components;
using System;
using System.Collections.Generic;
using System.Linq;
using Ralrorex.Core;
using Microsoft.AspNetCore.Components.Web;
using Action = Ralrorex.Core.Action;

namespace Ralrorex.Components
{
    public partial class NodeComponent : IDisposable
    {
        #region variables

        #region Modals
        private Modal modalUnbondNode, modalUnbondNodeGW, modalDeleteNode, modalCaliberLux;
        #endregion

        #region Calibration
        /// <summary>
        /// Calibration edit buffers, filled from the node by ShowCalibration and written back only
        /// by CaliberSave, so closing the modal without saving leaves the node untouched.
        /// </summary>
        private int realMin;
        private int realMax;
        private int caliberMin;
        private int caliberMax;
        #endregion

        #region editButton
        private Modal modalEditButton;
        /// <summary>
        /// Working copy of the edited button's actions; it replaces the button's own list only in
        /// SaveButton.
        /// </summary>
        private List<Action> actions;
        private NodePushButton editedButton;
        #endregion

        #region Parameters
        [Parameter]
        public Node NodeObject { get; set; }
        [Parameter]
        public bool Nested { get; set; }
        [Parameter]
        public bool Visibility { get; set; }
        [Parameter]
        public Action<int, bool> VisibilityChanged { get; set; }
        #endregion

        #region Save
        /// <summary>
        /// Per-field flags set when the buffer differs from the node; each is cleared by that
        /// field's save, its cancel, or the node's matching change event.
        /// </summary>
        private bool nameToSave;
        private bool descriptionToSave;
        private bool deviceToSave;

        /// <summary>
        /// True while a power or value change waits for confirmation; set by PowerChanged or
        /// ValueChanged events and cleared by PowerLoaded or ValueLoaded, and GetState shows a
        /// waiting text while it holds.
        /// </summary>
        private bool powerChanging;

        private bool needSave;
        #endregion

        #region for editing
        private int value;
        private int powerConsumption = 0;
        #endregion

        #region Command and notification
        /// <summary>
        /// 1 after a HAL command for this node is added, 2 once it starts, and back to 0 when it
        /// finishes.
        /// </summary>
        private int commandState = 0;
        private HAL.CommandName commandName;
        [Inject]
        private NotificationState notificationState { get; set; }

        #endregion

        #region Models
        [Inject]
        private ControlPanel controlPanel { get; set; }

        private string name;
        private string description;
        private int device;
        #endregion

        #region Accordion
        private string selectedTab = "Groups";
        #endregion

        #endregion

        #region Logic

        /// <summary>
        /// NodeObject must be set before this runs, since the buffers are read from it and its
        /// events subscribed to. ValueLoaded goes to the same handler as PowerLoaded, so either
        /// confirmation clears powerChanging. Every subscription here must be removed in Dispose,
        /// or the node and controlPanel keep this component alive and call into it after it is
        /// gone.
        /// </summary>
        protected override void OnInitialized()
        {
            actions = new List<Action>();
            nameToSave = false;
            descriptionToSave = false;
            deviceToSave = false;

            value = NodeObject.Value;
            name = NodeObject.Name;
            powerConsumption = NodeObject.PowerConsumption;
            description = NodeObject.Description;
            device = (int)NodeObject.ConnectedDevice;

            NodeObject.NameChanged += NodeObject_NameChanged;
            NodeObject.DescriptionChanged += NodeObject_DescriptionChanged;
            NodeObject.DeviceChanged += NodeObject_DeviceChanged;
            NodeObject.ConnectedChanged += NodeObject_Changed;
            NodeObject.ConnectedLoaded += NodeObject_Changed;
            NodeObject.PowerChanged += NodeObject_PowerChanged;
            NodeObject.PowerLoaded += NodeObject_PowerLoaded;
            NodeObject.ValueChanged += NodeObject_ValueChanged;
            NodeObject.ValueLoaded += NodeObject_PowerLoaded;
            NodeObject.CalibrationChanged += NodeObject_CalibrationChanged;
            NodeObject.PowerConsumptionChanged += NodeObject_PowerConsumptionChanged;


            controlPanel.GroupAdded += ControlPanel_GroupAdded;
            controlPanel.GroupRemoved += ControlPanel_GroupRemoved;

            controlPanel.FloorplanAdded += ControlPanel_FloorplanAdded;
            controlPanel.FloorplanRemoved += ControlPanel_FloorplanRemoved;

            controlPanel.HalCommandAdded += ControlPanel_HalCommandAdded;
            controlPanel.HalCommandStarted += ControlPanel_HalCommandStarted;
            controlPanel.HalCommandFinished += ControlPanel_HalCommandFinished;
        }

        /// <summary>
        /// Runs on each parameter update and reloads every buffer from NodeObject, so any unsaved
        /// edits are dropped when the parent re-renders.
        /// </summary>
        protected override void OnParametersSet()
        {
            value = NodeObject.Value;
            name = NodeObject.Name;
            description = NodeObject.Description;
            device = (int)NodeObject.ConnectedDevice;
            powerConsumption = NodeObject.PowerConsumption;
            StateHasChanged();
        }

        /// <summary>
        /// True if any buffer, value included, differs from the node.
        /// </summary>
        private bool NeedSave()
        {
            return value != NodeObject.Value || name != NodeObject.Name || description != NodeObject.Description || device != (int)NodeObject.ConnectedDevice || powerConsumption != NodeObject.PowerConsumption;
        }

        /// <summary>
        /// With no button being edited, this only closes the modal.
        /// </summary>
        private void SaveButton()
        {
            if (editedButton != null)
            {
                editedButton.Actions = actions;
                controlPanel.SaveButton(editedButton);
            }
            modalEditButton.Hide();
        }

        /// <summary>
        /// Opens the action editor for the button at index, filling a new list from the button's
        /// actions so that adding or removing entries leaves the button unchanged until SaveButton;
        /// a missing index shows an error notification instead.
        /// </summary>
        private void ButtonActions(int index)
        {
            if (NodeObject.Buttons.ContainsKey(index))
            {
                editedButton = NodeObject.Buttons[index];
                actions = new List<Action>();
                actions.AddRange(editedButton.Actions);
                StateHasChanged();
                modalEditButton.Show();
            }
            else
            {
                notificationState.AddNotification($"Prvek neobsahuje tlačítko na indexu {index}!!", NotificationStyle.Error, 2000);
            }
        }

        /// <summary>
        /// gwOnly selects the gateway-only unbond and closes its own modal; otherwise the full
        /// unbond runs and the other modal closes.
        /// </summary>
        private void UnbondNode(bool gwOnly)
        {
            notificationState.AddNotification($"Zahájeno odbondování '{NodeObject.Name}'", NotificationStyle.Info, 2000);
            if (gwOnly)
            {
                controlPanel.UnbondNodeGatewayOnly(NodeObject);
                modalUnbondNodeGW.Hide();
            }
            else
            {
                controlPanel.UnbondNode(NodeObject);
                modalUnbondNode.Hide();
            }
        }

        private void DeleteNode()
        {
            notificationState.AddNotification($"Zahájeno smazání '{NodeObject.Name}'", NotificationStyle.Info, 2000);
            controlPanel.RemoveNode(NodeObject);
            modalDeleteNode.Hide();
        }

        /// <summary>
        /// Only groups with Auto equal to 1 count; returns true at the first such group that holds
        /// a node with this node's Id.
        /// </summary>
        private bool IsInAutoGroup()
        {
            foreach (var g in controlPanel.Groups)
            {
                if (g.Auto == 1)
                {
                    if (g.Nodes.FindIndex(n => n.Id == NodeObject.Id) >= 0)
                        return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Flips the local flag and reports the node Id with the new state to the parent, which
        /// owns the bound value.
        /// </summary>
        private void VisibilityChange()
        {
            Visibility = !Visibility;
            VisibilityChanged?.Invoke(NodeObject.Id, Visibility);
        }

        private void CaliberSave()
        {
            NodeObject.CalibratedMin = caliberMin;
            NodeObject.CalibratedMax = caliberMax;
            NodeObject.RealMin = realMin;
            NodeObject.RealMax = realMax;
            controlPanel.SaveNode(NodeObject);
            modalCaliberLux.Hide();
        }

        /// <summary>
        /// Disconnected wins over everything else. A luxmeter counts as calibrated only when all
        /// four bounds are non-negative and both ranges are strictly increasing; for example
        /// RealMin 0 and RealMax 0 fails the strict check and gives the uncalibrated class. Other
        /// node types skip the check.
        /// </summary>
        private string GetClassCard()
        {
            if (!NodeObject.Connected)
                return "card-disconnected";
            else
            {
                if (NodeObject.Type == NodeType.Ralrorex_Luxmeter)
                {
                    if ((NodeObject.CalibratedMin >= 0 && NodeObject.CalibratedMax >= 0) && (NodeObject.RealMin >= 0 && NodeObject.RealMax >= 0) && NodeObject.RealMin < NodeObject.RealMax && NodeObject.CalibratedMin < NodeObject.CalibratedMax) { }
                    else
                        return "card-uncalibrated";
                }
                return "card-connected";
            }
        }

        /// <summary>
        /// Applies the same connection and calibration rules as GetClassCard, returning the gateway
        /// and lux class names instead.
        /// </summary>
        private string GetClass()
        {
            if (!NodeObject.Connected)
                return "gateway-disconnected";
            else
            {
                if (NodeObject.Type == NodeType.Ralrorex_Luxmeter)
                {
                    if ((NodeObject.CalibratedMin >= 0 && NodeObject.CalibratedMax >= 0) && (NodeObject.RealMin >= 0 && NodeObject.RealMax >= 0) && NodeObject.RealMin < NodeObject.RealMax && NodeObject.CalibratedMin < NodeObject.CalibratedMax) { }
                    else
                        return "lux-uncalibrated";
                }
                return "gateway-connected";
            }
        }

        private void ShowCalibration()
        {
            realMin = NodeObject.RealMin;
            realMax = NodeObject.RealMax;
            caliberMin = NodeObject.CalibratedMin;
            caliberMax = NodeObject.CalibratedMax;
            modalCaliberLux.Show();
        }

        /// <summary>
        /// The waiting text takes priority over the power state while powerChanging is set.
        /// </summary>
        private string GetState()
        {
            if (powerChanging)
                return "Čekám...";
            if (NodeObject.Power == PowerState.ON)
                return "Zapnuto";
            else
                return "Vypnuto";
        }

        /// <summary>
        /// Scans every group and matches by node Id; returns a new list, empty when the node is in
        /// no group.
        /// </summary>
        private List<Group> GetGroups()
        {
            var sgroups = new List<Group>();
            foreach (var group in controlPanel.Groups)
            {
                if (group.Nodes.Find(n => n.Id == NodeObject.Id) is not null)
                {
                    sgroups.Add(group);
                }
            }
            return sgroups;
        }

        /// <summary>
        /// Floorplan entries wrap the node, so the match compares entry.Node.Id; returns a new
        /// list, empty when no floorplan holds the node.
        /// </summary>
        private List<Floorplan> GetFloorplans()
        {
            var sfloors = new List<Floorplan>();
            foreach (var floorplan in controlPanel.Floorplans)
            {
                if (floorplan.Nodes.Find(n => n.Node.Id == NodeObject.Id) is not null)
                {
                    sfloors.Add(floorplan);
                }
            }
            return sfloors;
        }

        #endregion

        #region Natural Events
        private void OnSelectedTabChanged(string name)
        {
            selectedTab = name;
        }

        /// <summary>
        /// Only buffers the slider value; OnValueChanged pushes it to the node.
        /// </summary>
        private void ValueChanged(int value)
        {
            this.value = value;
        }

        /// <summary>
        /// Skips the write when nothing changed. The value is always stored on the node, but it is
        /// sent to the hardware only while power is ON, so a value set while off stays in the model
        /// alone.
        /// </summary>
        private void OnValueChanged()
        {
            if (value != NodeObject.Value)
            {
                NodeObject.Value = value;
                if (NodeObject.Power == PowerState.ON)
                    controlPanel.SetNodeHAL(NodeObject);
            }
        }

        /// <summary>
        /// Sets the node's power state and always sends it to the hardware through SetNodeHAL,
        /// whatever the previous state was.
        /// </summary>
        private void PowerChanged(bool value)
        {
            if (value)
                NodeObject.Power = PowerState.ON;
            else
                NodeObject.Power = PowerState.OFF;

            controlPanel.SetNodeHAL(NodeObject);
        }

        /// <summary>
        /// If the name still holds the fixed placeholder text, clearing it on focus lets the user
        /// type a fresh name, and nameToSave is raised so the name counts as edited.
        /// </summary>
        private void NameFocused()
        {
            if (name.Contains("Neznámý prvek"))
            {
                name = "";
                nameToSave = true;
            }
        }

        /// <summary>
        /// Writes the text fields, device and power consumption to the node and persists it; value
        /// is not written here, as OnValueChanged sends it on its own path.
        /// </summary>
        private void Save()
        {
            NodeObject.Name = name;
            NodeObject.Description = description;
            NodeObject.ConnectedDevice = (Device)device;
            NodeObject.PowerConsumption = powerConsumption;
            needSave = false;
            controlPanel.SaveNode(NodeObject);
            StateHasChanged();
        }

        /// <summary>
        /// Restores the same buffers that Save writes; value is left as it is.
        /// </summary>
        private void Cancel()
        {
            name = NodeObject.Name;
            description = NodeObject.Description;
            device = (int)NodeObject.ConnectedDevice;
            powerConsumption = NodeObject.PowerConsumption;
            needSave = false;
            StateHasChanged();
        }

        private void NameChanged()
        {
            needSave = (name != NodeObject.Name || description != NodeObject.Description || device != (int)NodeObject.ConnectedDevice);
            nameToSave = (name != NodeObject.Name);
            StateHasChanged();
        }

        /// <summary>
        /// Negative input is clamped to zero, so -5 becomes 0 before the comparison with the node.
        /// </summary>
        private void PowerConsumptionChanged()
        {
            powerConsumption = powerConsumption < 0 ? 0 : powerConsumption;
            needSave = (name != NodeObject.Name || description != NodeObject.Description || device != (int)NodeObject.ConnectedDevice || powerConsumption != NodeObject.PowerConsumption);
            StateHasChanged();
        }

        private void DescriptionChanged()
        {
            needSave = (name != NodeObject.Name || description != NodeObject.Description || device != (int)NodeObject.ConnectedDevice);
            descriptionToSave = (description != NodeObject.Description);
            StateHasChanged();
        }

        /// <summary>
        /// Sets the buffered device and raises deviceToSave when it differs from the node's
        /// connected device.
        /// </summary>
        private void DeviceChanged(int value)
        {
            needSave = (name != NodeObject.Name || description != NodeObject.Description || device != (int)NodeObject.ConnectedDevice);
            device = value;
            deviceToSave = (device != (int)NodeObject.ConnectedDevice);
            StateHasChanged();
        }
        /// <summary>
        /// The single-field cancel and save methods below each touch only their own buffer and
        /// flag; saves persist the whole node through SaveNode.
        /// </summary>
        private void NameCancel()
        {
            nameToSave = false;
            name = NodeObject.Name;
            StateHasChanged();
        }

        private void DescriptionCancel()
        {
            descriptionToSave = false;
            description = NodeObject.Description;
            StateHasChanged();
        }

        private void DeviceCancel()
        {
            deviceToSave = false;
            device = (int)NodeObject.ConnectedDevice;
            StateHasChanged();
        }

        private void NameSave()
        {
            nameToSave = false;
            NodeObject.Name = name;
            controlPanel.SaveNode(NodeObject);
            StateHasChanged();
        }

        private void DescriptionSave()
        {
            descriptionToSave = false;
            NodeObject.Description = description;
            controlPanel.SaveNode(NodeObject);
            StateHasChanged();
        }

        private void DeviceSave()
        {
            deviceToSave = false;
            NodeObject.ConnectedDevice = (Device)device;
            controlPanel.SaveNode(NodeObject);
            StateHasChanged();
        }

        /// <summary>
        /// Replaces the working list with the one from the actions editor; InvokeAsync runs the
        /// re-render on the renderer's context, since the callback may arrive outside it.
        /// </summary>
        private void ActionsManager_OnActionsChanged(List<Action> actions)
        {
            this.actions = actions;
            InvokeAsync(() => { StateHasChanged(); });
        }

        #endregion

        #region Model Events

        /// <summary>
        /// Model events can fire on threads other than the renderer's, so each handler below
        /// re-renders through InvokeAsync rather than calling StateHasChanged directly.
        /// </summary>
        private void NodeObject_Changed(Node sender)
        {
            InvokeAsync(() => StateHasChanged());
        }

        /// <summary>
        /// A name change from the model overwrites the buffer and clears the flag, dropping any
        /// unsaved local edit to the name.
        /// </summary>
        private void NodeObject_NameChanged(Node sender)
        {
            nameToSave = false;
            name = NodeObject.Name;
            InvokeAsync(() => StateHasChanged());
        }

        private void NodeObject_DescriptionChanged(Node sender)
        {
            descriptionToSave = false;
            description = NodeObject.Description;
            InvokeAsync(() => StateHasChanged());
        }

        private void NodeObject_DeviceChanged(Node sender)
        {
            deviceToSave = false;
            device = (int)NodeObject.ConnectedDevice;
            InvokeAsync(() => StateHasChanged());
        }

        private void NodeObject_PowerChanged(Node sender)
        {
            powerChanging = true;
            InvokeAsync(() => StateHasChanged());
        }

        /// <summary>
        /// While power is ON a new value means the hardware is still applying it, so powerChanging
        /// is raised until a loaded event clears it.
        /// </summary>
        private void NodeObject_ValueChanged(Node sender)
        {
            value = NodeObject.Value;
            if (NodeObject.Power == PowerState.ON)
                powerChanging = true;
            InvokeAsync(() => StateHasChanged());
        }

        private void NodeObject_PowerLoaded(Node sender)
        {
            powerChanging = false;
            InvokeAsync(() => StateHasChanged());
        }

        private void NodeObject_PowerConsumptionChanged(Node sender)
        {
            InvokeAsync(() => StateHasChanged());
        }

        private void NodeObject_CalibrationChanged(Node sender)
        {
            InvokeAsync(() => StateHasChanged());
        }

        private void ControlPanel_GroupAdded(Group sender)
        {
            InvokeAsync(() => StateHasChanged());
        }

        private void ControlPanel_GroupRemoved(Group sender)
        {
            InvokeAsync(() => StateHasChanged());
        }

        private void ControlPanel_FloorplanAdded(Floorplan sender)
        {
            InvokeAsync(() => StateHasChanged());
        }

        private void ControlPanel_FloorplanRemoved(Floorplan sender)
        {
            InvokeAsync(() => StateHasChanged());
        }

        /// <summary>
        /// The command's target is matched by runtime type name and node Id, so commands for other
        /// nodes or other object kinds leave commandState alone.
        /// </summary>
        private void ControlPanel_HalCommandAdded(object sender, EventArgs e)
        {
            var hc = (HAL.HalCommand)sender;
            commandName = hc.CommandName;
            if (hc.Object.GetType().Name == "Node" && NodeObject.Id == ((Node)hc.Object).Id)
            {
                commandState = 1;
                InvokeAsync(() => StateHasChanged());
            }
        }

        private void ControlPanel_HalCommandStarted(object sender, EventArgs e)
        {
            var hc = (HAL.HalCommand)sender;
            commandName = hc.CommandName;
            if (hc.Object.GetType().Name == "Node" && NodeObject.Id == ((Node)hc.Object).Id)
            {
                commandState = 2;
                InvokeAsync(() => StateHasChanged());
            }
        }

        private void ControlPanel_HalCommandFinished(object sender, EventArgs e)
        {
            var hc = (HAL.HalCommand)sender;
            commandName = hc.CommandName;
            if (hc.Object.GetType().Name == "Node" && NodeObject.Id == ((Node)hc.Object).Id)
            {
                commandState = 0;
                InvokeAsync(() => StateHasChanged());
            }
        }

        #endregion

        #region Dispose

        /// <summary>
        /// The null check guards against disposal before NodeObject was set; the controlPanel
        /// handlers are removed inside the same block.
        /// </summary>
        void IDisposable.Dispose()
        {
            if (NodeObject != null)
            {
                NodeObject.NameChanged -= NodeObject_NameChanged;
                NodeObject.DescriptionChanged -= NodeObject_DescriptionChanged;
                NodeObject.DeviceChanged -= NodeObject_DeviceChanged;
                NodeObject.ConnectedChanged -= NodeObject_Changed;
                NodeObject.ConnectedLoaded -= NodeObject_Changed;
                NodeObject.PowerChanged -= NodeObject_PowerChanged;
                NodeObject.PowerLoaded -= NodeObject_PowerLoaded;
                NodeObject.ValueChanged -= NodeObject_ValueChanged;
                NodeObject.ValueLoaded -= NodeObject_PowerLoaded;
                NodeObject.CalibrationChanged -= NodeObject_CalibrationChanged;
                NodeObject.PowerConsumptionChanged -= NodeObject_PowerConsumptionChanged;

                controlPanel.GroupAdded -= ControlPanel_GroupAdded;
                controlPanel.GroupRemoved -= ControlPanel_GroupRemoved;

                controlPanel.FloorplanAdded -= ControlPanel_FloorplanAdded;
                controlPanel.FloorplanRemoved -= ControlPanel_FloorplanRemoved;

                controlPanel.HalCommandAdded -= ControlPanel_HalCommandAdded;
                controlPanel.HalCommandStarted -= ControlPanel_HalCommandStarted;
                controlPanel.HalCommandFinished -= ControlPanel_HalCommandFinished;
            }
        }

        #endregion
    }

}
