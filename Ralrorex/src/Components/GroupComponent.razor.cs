using System;
using System.Collections.Generic;
using Microsoft.AspNetCore.Components;
using NLog;
using Blazorise.DataGrid;
using System.Linq;
using Blazorise;

namespace Ralrorex.Components
{
    public partial class GroupComponent : IDisposable
    {
        /// <summary>
        /// Group object
        /// </summary>
        [Parameter]
        public Core.Group GroupObject { get; set; }

        /// <summary>
        /// This method will be called, when toogle visibility
        /// </summary>
        [Parameter]
        public Action<Core.Group, bool> OnShow { get; set; }


        private bool visibility = false;
        [Parameter]
        public bool Visibility
        {
            get => visibility; set
            {
                // OnShow fires only on a real change, so the parent setting the same value again
                // does not trigger the callback.
                if (visibility != value)
                {
                    visibility = value;
                    OnShow?.Invoke(GroupObject, visibility);
                }

            }
        }

        private bool test = false;
        [Inject]
        private Core.ControlPanel controlPanel { get; set; }

        private Blazorise.Modal modalAddNode;
        private DataGrid<Core.NodeSelect> datagridAddNode;

        private Blazorise.Modal modalDeleteGroup;
        private Blazorise.Modal modalRemoveNode;
        private Blazorise.Modal modalCaliberLux;
        private Blazorise.Modal modalHysteresis;
        private string modalCaption = "";


        private bool needSave;
        private bool nameToSave;        // element is change for name or description which need save or cancel
        private bool descriptionToSave;

        // elements for saving
        private string name;
        private string description;
        private int value;

        private int hysteresisMin;
        private int hysteresisMax;
        private int scada;

        private List<Core.NodeSelect> allNodes;
        private List<Core.NodeSelect> filteredAddNodes = new List<Core.NodeSelect>();
        private List<Core.NodeSelect> filteredRemoveNodes = new List<Core.NodeSelect>();

        /// <summary>
        /// Subscribes to all group events and copies the editable fields into local buffers.
        /// GroupObject must be set before the first render, since every line here dereferences it.
        /// </summary>
        protected override void OnInitialized()
        {           
            allNodes = new List<Core.NodeSelect>();
            // The slider's range is 10 to 100, so a group value below 10 is raised to the minimum.
            // For example, a Value of 0 shows the slider at 10.
            value = Math.Max(GroupObject.Value , 10);
            GroupObject.NameChanged += Group_NameChanged;
            GroupObject.DescriptionChanged += Group_DescriptionChanged;
            GroupObject.PowerChanged += Group_PowerChanged;
            GroupObject.ValueChanged += Group_ValueChanged;
            GroupObject.NodesChanged += Group_NodesChanged;
            GroupObject.AutoChanged += Group_AutoChanged;
            GroupObject.ScadaAddressChanged += Group_ScadaAddressChanged;
            GroupObject.ActualAutoValueChanged += Group_ActualAutoValueChanged;
            GroupObject.HysteresisBoundsChanged += Group_HysteresisBoundsChanged;
            GroupObject.RegulationPerformedChanges += Group_RegulationPerformedChanges;

            nameToSave = false;
            descriptionToSave = false;
            name = GroupObject.Name;
            description = GroupObject.Description;
            hysteresisMin = GroupObject.HysteresisMin;
            hysteresisMax = GroupObject.HysteresisMax;
            scada = GroupObject.ScadaAddress;
        }

        /// <summary>
        /// Method provides clear content of name textbox, when user make first left click with mouse
        /// </summary>
        private void NameFocused()
        {
            // A name still containing the default "Nová skupina" text is cleared on the first
            // focus so the user can type a fresh name. It is then marked as needing a save.
            if(name.Contains("Nová skupina"))
            {
                this.name = "";
                nameToSave = true;
            }
        }

        /// <summary>
        /// Shows modal for setting of hysteresis
        /// </summary>
        private void ShowHysteresisModal()
        {
            hysteresisMin = GroupObject.HysteresisMin;
            hysteresisMax = GroupObject.HysteresisMax;
            modalHysteresis.Show();
        }

        /// <summary>
        /// Method saves parameters for hysteresis to group
        /// </summary>
        private void HysteresisSave()
        {
            GroupObject.HysteresisMin = hysteresisMin;
            // The upper bound is never allowed below the minimum that GetAutoHysteresisMax derives
            // from the lower bound. This is the same clamp the modal's inputs apply, so a typed
            // value cannot bypass it.
            GroupObject.HysteresisMax = Math.Max(hysteresisMax, GroupObject.GetAutoHysteresisMax(hysteresisMin));
            controlPanel.SaveGroup(GroupObject);
            modalHysteresis.Hide();
        }

        /// <summary>
        /// Selects or diselects nodes, which are shown in grid
        /// </summary>
        private void CheckAddFiltered(bool value)
        {
            // filteredAddNodes holds only the rows that pass the grid's current filter. The header
            // checkbox therefore selects or clears just the visible rows.
            foreach (var item in filteredAddNodes)
            {
                item.IsSelected = value;
            }
            StateHasChanged();
        }


        /// <summary>
        /// Selects or diselects nodes, which are shown in grid
        /// </summary>
        private void CheckRemoveFiltered(bool value)
        {
            // Same rule as the add dialog: only the rows left by the current filter are changed.
            foreach (var item in filteredRemoveNodes)
            {
                item.IsSelected = value;
            }
            StateHasChanged();
        }

        /// <summary>
        /// Method resolves change of type controlling for group
        /// </summary>
        private void AutoChanged(bool value)
        {
            if (value)
            {
                // Auto mode starts the regulated level at 50 and switches the group on through the
                // control panel.
                GroupObject.Auto = 1;
                GroupObject.Value = 50;
                controlPanel.SetPowerGroup(GroupObject, Core.PowerState.ON);
            }
            else
            {
                GroupObject.Auto = 0;
                // Leaving auto mode only persists the flag and does not change the power state.
                controlPanel.SaveGroup(GroupObject);
            }
            StateHasChanged();
        }

        /// <summary>
        /// Method shows window for adding nodes into group
        /// </summary>
        private void ModalAddShow()
        {
            // allNodes and modalCaption are shared by all four dialogs, so each dialog rebuilds
            // them before showing.
            allNodes.Clear();
            filteredAddNodes.Clear();
            modalCaption = "Přidání prvku";
            foreach (var gw in controlPanel.Gateways)
            {
                foreach (var node in gw.Nodes)
                {
                    // The candidate list skips nodes already in the group and all luxmeters, which
                    // are added only through the luxmeter dialog.
                    if (GroupObject.Nodes.FindIndex(n => n.Id == node.Id) < 0 && node.Type != Core.NodeType.Ralrorex_Luxmeter)
                    {
                        allNodes.Add(new Core.NodeSelect(node) { IsSelected = false });
                    }
                }
            }
            modalAddNode.Show();
        }

        /// <summary>
        /// Method shows window for remove nodes into group
        /// </summary>
        private void ModalRemoveShow()
        {
            allNodes.Clear();
            filteredRemoveNodes.Clear();
            modalCaption = "Odebrání prvku";
            foreach (var node in GroupObject.Nodes.FindAll(n => n.Type != Core.NodeType.Ralrorex_Luxmeter))
            {
                allNodes.Add(new Core.NodeSelect(node) { IsSelected = false });
            }
            modalRemoveNode.Show();
        }

        /// <summary>
        /// Method shows window for adding luxmeters into group
        /// </summary>
        private void ModalAddLuxShow()
        {
            allNodes.Clear();
            filteredAddNodes.Clear();
            modalCaption = "Přidání luxmetru";
            foreach (var gw in controlPanel.Gateways)
            {
                foreach (var node in gw.Nodes)
                {
                    // Only luxmeters that are not yet in the group and have both calibration
                    // bounds set (greater than -1) are offered.
                    if (GroupObject.Nodes.FindIndex(n => n.Id == node.Id) < 0 &&
                        node.Type == Core.NodeType.Ralrorex_Luxmeter &&
                        node.CalibratedMin > -1 && node.CalibratedMax > -1)
                    {
                        allNodes.Add(new Core.NodeSelect(node));
                    }
                }
            }
            modalAddNode.Show();
        }

        /// <summary>
        /// Method shows window for removing luxmeters into group
        /// </summary>
        private void ModalRemoveLuxShow()
        {
            allNodes.Clear();
            filteredRemoveNodes.Clear();
            modalCaption = "Odebrání luxmetru";
            foreach (var node in GroupObject.Nodes.FindAll(n => n.Type == Core.NodeType.Ralrorex_Luxmeter))
            {
                allNodes.Add(new Core.NodeSelect(node));
            }
            modalRemoveNode.Show();
        }

        /// <summary>
        /// Method checks if name differs from group name
        /// </summary>
        private void NameChanged()
        {
            nameToSave = name != GroupObject.Name;
            // needSave is recomputed from all buffered fields, so editing one field back to its
            // stored value hides the save buttons only when no other field still differs.
            needSave = name != GroupObject.Name || description != GroupObject.Description || hysteresisMin != GroupObject.HysteresisMin || hysteresisMax != GroupObject.HysteresisMax || scada != GroupObject.ScadaAddress;
            StateHasChanged();
        }

        /// <summary>
        /// Method checks if scada registry differs from group
        /// </summary>
        private void ScadaChanged()
        {
            needSave = name != GroupObject.Name || description != GroupObject.Description || hysteresisMin != GroupObject.HysteresisMin || hysteresisMax != GroupObject.HysteresisMax || scada != GroupObject.ScadaAddress;
            StateHasChanged();
        }

        /// <summary>
        /// When slider is move, method updates elements Value
        /// </summary>
        private void ValueChanged(int value)
        {
            // Only the local buffer is updated while the slider moves. The group is written on
            // mouse-up, which avoids a save for every step.
            this.value = value;
        }

        /// <summary>
        /// Method save value of slider to GroupObject
        /// </summary>
        private void OnValueChanged()
        {
            // Commits the slider position to the group and persists it once the user releases the
            // mouse.
            GroupObject.Value = value;
            controlPanel.SaveGroup(GroupObject);
        }

        /// <summary>
        /// Method checks if description is new group description
        /// </summary>
        private void DescriptionChanged()
        {
            descriptionToSave = description != GroupObject.Description;
            needSave = name != GroupObject.Name || description != GroupObject.Description || hysteresisMin != GroupObject.HysteresisMin || hysteresisMax != GroupObject.HysteresisMax || scada != GroupObject.ScadaAddress;
            StateHasChanged();
        }


        private void AutoLuxValueChanged()
        {
            needSave = name != GroupObject.Name || description != GroupObject.Description || hysteresisMin != GroupObject.HysteresisMin || hysteresisMax != GroupObject.HysteresisMax || scada != GroupObject.ScadaAddress;
            StateHasChanged();
        }

        /// <summary>
        /// Method saves all elements bundle into Group object
        /// </summary>
        private void Save()
        {
            // The flag is cleared first so the save buttons disappear even though the group's
            // change events trigger further re-renders.
            needSave = false;
            GroupObject.Name = name;
            GroupObject.Description = description;
            GroupObject.HysteresisMin = hysteresisMin;
            GroupObject.HysteresisMax = hysteresisMax;
            GroupObject.ScadaAddress = scada;
            controlPanel.SaveGroup(GroupObject);            
            StateHasChanged();
        }

        /// <summary>
        /// Method cancel all elements bundle into Group object
        /// </summary>
        private void Cancel()
        {
            needSave = false;

            // Restores every buffer from the group, discarding all unsaved edits at once.
            name = GroupObject.Name;
            description = GroupObject.Description;
            hysteresisMin = GroupObject.HysteresisMin;
            hysteresisMax = GroupObject.HysteresisMax;
            scada = GroupObject.ScadaAddress;
            StateHasChanged();
        }

        /// <summary>
        /// Method cancel all element of group name
        /// </summary>
        private void NameCancel()
        {
            nameToSave = false;
            name = GroupObject.Name;
            StateHasChanged();
        }

        /// <summary>
        /// Method cancel all element of group description
        /// </summary>
        private void DescriptionCancel()
        {
            descriptionToSave = false;
            description = GroupObject.Description; 
            StateHasChanged();
        }

        /// <summary>
        /// Method saves those elements, which necessary to save for group name
        /// </summary>
        private void NameSave()
        {
            nameToSave = false;
            GroupObject.Name = name;
            controlPanel.SaveGroup(GroupObject);            
        }

        /// <summary>
        /// Method saves those elements, which necessary to save for group description
        /// </summary>
        private void DescriptionSave()
        {
            descriptionToSave = false;
            GroupObject.Description = description;
            controlPanel.SaveGroup(GroupObject);            
        }

        /// <summary>
        /// Method add selected nodes to group
        /// </summary>
        private void AddNode()
        {
            // The selected rows are copied to a separate list before any group changes are made.
            // The loop therefore does not depend on allNodes while nodes are added.
            var lst = allNodes.FindAll(n => n.IsSelected);
            foreach (var node in lst)
            {
                controlPanel.AddToGroup(GroupObject, node.Node);
            }            
            modalAddNode.Hide();
        }

        /// <summary>
        /// Method remove selected nodes to group
        /// </summary>
        private void RemoveNode()
        {
            // Same snapshot rule as AddNode, applied to removal.
            var lst = allNodes.FindAll(n => n.IsSelected);
            foreach (var node in lst)
            {
                controlPanel.RemoveFromGroup(GroupObject, node.Node);
            }
            modalRemoveNode.Hide();
        }

        /// <summary>
        /// Method set power level 
        /// </summary>
        private void SetPowerGroup(Core.PowerState power)
        {
            controlPanel.SetPowerGroup(GroupObject, power);
        }

        /// <summary>
        /// Method deletes group
        /// </summary>
        private void DeleteGroup()
        {
            controlPanel.RemoveGroup(GroupObject);
            modalDeleteGroup.Hide();
        }

        /// <summary>
        /// Group Object, when name changed
        /// </summary>
        private void Group_NameChanged(Core.Group sender)
        {
            nameToSave = false;
            // An external name change overwrites the local buffer, discarding any unsaved edit to
            // the name.
            name = sender.Name;

            // Group events may be raised outside the Blazor renderer's synchronization context, so
            // the re-render is marshalled through InvokeAsync instead of calling StateHasChanged
            // directly. The other Group_* handlers below follow the same rule.
            InvokeAsync(() => StateHasChanged());
        }

        /// <summary>
        /// Group Object, when description changed
        /// </summary>
        private void Group_DescriptionChanged(Core.Group sender)
        {
            descriptionToSave = false;
            // An external description change overwrites the local buffer, discarding any unsaved
            // edit to the description.
            description = sender.Description;

            InvokeAsync(() => StateHasChanged());
        }

        /// <summary>
        /// Group Object, when power changed
        /// </summary>
        private void Group_PowerChanged(Core.Group sender)
        {
            InvokeAsync(() => StateHasChanged());
        }

        /// <summary>
        /// Group Object, when value changed
        /// </summary>
        private void Group_ValueChanged(Core.Group sender)
        {
            InvokeAsync(() => StateHasChanged());
        }

        /// <summary>
        /// Group Object, when regulation changed
        /// </summary>
        private void Group_RegulationPerformedChanges(Core.Group sender)
        {
            InvokeAsync(() => StateHasChanged());
        }

        /// <summary>
        /// Group Object, when nodes are changed
        /// </summary>
        private void Group_NodesChanged(Core.Group sender)
        {
            InvokeAsync(() => StateHasChanged());
        }

        /// <summary>
        /// Group Object, when auto mode changed
        /// </summary>
        private void Group_AutoChanged(Core.Group sender)
        {
            InvokeAsync(() => StateHasChanged());
        }

        /// <summary>
        /// Group Object, when scada registry is changed
        /// </summary>
        private void Group_ScadaAddressChanged(Core.Group sender)
        {
            InvokeAsync(() => StateHasChanged());
        }

        /// <summary>
        /// Group Object, when actual auto value is changed
        /// </summary>
        private void Group_ActualAutoValueChanged(Core.Group sender)
        {
            InvokeAsync(() => StateHasChanged());
        }

        /// <summary>
        /// Group Object, when regulation bounds are changed
        /// </summary>
        private void Group_HysteresisBoundsChanged(Core.Group sender)
        {
            InvokeAsync(() => StateHasChanged());
        }

        /// <summary>
        /// Detaches every handler attached in OnInitialized. Without this, the group keeps
        /// references to a disposed component and keeps calling StateHasChanged on it. Any event
        /// added in OnInitialized must also be removed here.
        /// </summary>
        void IDisposable.Dispose()
        {
            GroupObject.NameChanged -= Group_NameChanged;
            GroupObject.DescriptionChanged -= Group_DescriptionChanged;
            GroupObject.PowerChanged -= Group_PowerChanged;
            GroupObject.ValueChanged -= Group_ValueChanged;
            GroupObject.NodesChanged -= Group_NodesChanged;
            GroupObject.AutoChanged -= Group_AutoChanged;
            GroupObject.ScadaAddressChanged -= Group_ScadaAddressChanged;
            GroupObject.ActualAutoValueChanged -= Group_ActualAutoValueChanged;
            GroupObject.HysteresisBoundsChanged -= Group_HysteresisBoundsChanged;
            GroupObject.RegulationPerformedChanges -= Group_RegulationPerformedChanges;

        }
    }
}
