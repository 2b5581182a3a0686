/*
 * Hosts the floorplan panel, tracking which floorplan is selected and letting the user add, edit
 * and remove floorplans with an uploaded background image. The cascaded ClientDevice drives it:
 * its context's selected floorplan id picks the floorplan, and its raised actions open the add and
 * edit dialogs or switch edit mode. Handlers stay attached to the device and to the selected
 * floorplan while they are current, and each change re-renders through InvokeAsync. Uploads arrive
 * through the File_* events into a MemoryStream, which AddFloorplan or EditFloorplan then copy
 * into the files folder under a new unique name. The filter chosen at initialization decides,
 * through the GetVisibility overloads, which nodes or groups are shown.
 */
using Microsoft.AspNetCore.Components;
using NLog;
using Ralrorex.Core;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Ralrorex.GUI.Panels.Floorplans
{
    public partial class Floorplan : ComponentBase, System.IDisposable
    {
        /// <summary>
        /// Read only once, in OnInitialized, to pick the filter context, so changing it later does
        /// not rebuild the filter.
        /// </summary>
        [Parameter]
        public bool Groups { get; set; } = false;
        [CascadingParameter(Name = "ClientDevice")]
        public ClientDevice ClientDevice
        {
            get { return this.clientDevice; }
            set
            {
                // Setting the same device again does nothing, so re-rendering the cascade neither
                // re-subscribes nor re-selects.
                if (this.clientDevice != value)
                {
                    if (this.clientDevice != null)
                    {
                        this.clientDevice.Context.SelectedFloorplanIdChanged -= this.ClientDeviceContext_FloorplanIdChanged;
                        this.clientDevice.Context.ActionRaised -= this.ClientDeviceContext_ActionRaised;
                        this.clientDevice.UserExtensionChanged -= this.ClientDevice_UserExtensionChanged;
                    }

                    this.clientDevice = value;

                    if (this.clientDevice != null)
                    {
                        this.clientDevice.Context.SelectedFloorplanIdChanged += this.ClientDeviceContext_FloorplanIdChanged;
                        this.clientDevice.Context.ActionRaised += this.ClientDeviceContext_ActionRaised;
                        this.clientDevice.UserExtensionChanged += this.ClientDevice_UserExtensionChanged;

                        // A new device may point at another floorplan, so the selection is
                        // recomputed from its context right away.
                        this.SelectFloorplan();
                    }
                }
            }
        }

        #region PRIVATE_FIELDS

        [Inject]
        private JBlazor.PathConfig pathConfig { get; set; }
        [Inject]
        private JBlazor.NotificationState notificationState { get; set; }
        [Inject]
        private ControlPanel controlPanel { get; set; }
        [Inject]
        private GuiTextManager guiTextManager { get; set; }

        private ClientDevice clientDevice;
        private FloorplanButtons floorplanButtons;
        private FloorplanBackground floorplanBackground;
        /// <summary>
        /// Dialog references that the action handlers and the add, edit and remove methods show and
        /// hide.
        /// </summary>
        private Shared.NewModal addFloorplan, editFloorplan, confirmRemove;
        private Core.Floorplan selectedFloorplan;
        /// <summary>
        /// Hold the values the add and edit dialogs work on; newFloorplanFile is the stored image
        /// name, replaced by a generated name once an upload is written.
        /// </summary>
        private string newFloorplanName, newFloorplanFile;
        private string streamFileType;
        private bool isFileReady;
        /// <summary>
        /// The last finished upload, together with streamFileType, its extension taken from the
        /// uploaded name, including the dot.
        /// </summary>
        private MemoryStream stream;
        private bool editMode;
        private Core.Filter filter;

        #endregion

        protected override void OnInitialized()
        {
            // With Groups true the filter works on groups, otherwise on individual nodes, matching
            // the GetVisibility overload used.
            this.filter = new Core.Filter(this.Groups ? Filter.Context.FloorplanGroups : Filter.Context.FloorplanItems, true);
        }

        #region PRIVATE_METHODS

        /*
         * Floorplan background events
         */
        private void Floorplan_PositionChangeStarted() => this.floorplanButtons.Collapse(true);
        /// <summary>
        /// Start and finish bracket a position change, collapsing the buttons while it runs and
        /// restoring them afterwards.
        /// </summary>
        private void Floorplan_PositionChangeFinished() => this.floorplanButtons.Collapse(false);


        /*
         * Floorplan buttons events
         */
        private void EditModeChanged(bool value)
        {
            this.editMode = value;

            // Leaving edit mode saves the selected floorplan through the control panel; entering
            // it saves nothing.
            if (!this.editMode)
                this.controlPanel.SaveFloorplan(this.selectedFloorplan);

            this.StateHasChanged();
        }


        /*
         * Floorplan filter events
         */
        private void FilterChanged(Core.Filter filter)
        {
            // The filter is replaced, not merged, so the GetVisibility checks on the next render
            // use only the new one.
            this.filter = filter;
            this.StateHasChanged();
        }


        /*
         * Floorplan events
         */
        private bool GetVisibility(Node node)
        {
            // Each enabled check adds one result and the node is shown only if every result is
            // true.
            List<bool> visibilities = new List<bool>();

            // With OnlyDisconnected on, a connected node is hidden whatever its type.
            if (this.filter.GetValue(Filter.Item.OnlyDisconnected))
                visibilities.Add(!node.Connected);

            if (node.Type == NodeType.Microrisc_DaliBridge)
                visibilities.Add(this.filter.GetValue(Filter.Item.MicroriscDaliBridge));
            else if (node.Type == NodeType.Ralrorex_DaliBridge)
                visibilities.Add(this.filter.GetValue(Filter.Item.RalrorexDaliBridge));
            else if (node.Type == NodeType.Ralrorex_PowerSwitch)
            {
                // A power switch is filtered by what is connected to it; any other device value
                // adds nothing here.
                if (node.ConnectedDevice == Device.LIGHT)
                    visibilities.Add(this.filter.GetValue(Filter.Item.PowerSwitchLight));
                else if (node.ConnectedDevice == Device.PLUG)
                    visibilities.Add(this.filter.GetValue(Filter.Item.PowerSwitchPlug));
                else if (node.ConnectedDevice == Device.CLIMA)
                    visibilities.Add(this.filter.GetValue(Filter.Item.PowerSwitchClima));
                else if (node.ConnectedDevice == Device.UNKNOWN)
                    visibilities.Add(this.filter.GetValue(Filter.Item.PowerSwitchUnknown));
            }
            else if (node.Type == NodeType.Ralrorex_Luxmeter)
                visibilities.Add(this.filter.GetValue(Filter.Item.Luxmeter));

            foreach (bool visibility in visibilities)
                if (!visibility)
                    return false;

            // An empty list means no check applied, for example an unlisted node type with
            // OnlyDisconnected off, and the node is hidden. With OnlyDisconnected on and Luxmeter
            // on, a connected luxmeter gives [false, true] and is hidden.
            return visibilities.Count > 0;
        }
        private bool GetVisibility(Group group)
        {
            // Unlike the node overload, one true result is enough to show the group.
            List<bool> visibilities = new List<bool>();

            if (this.filter.GetValue(Filter.Item.HasDaliBridge))
                visibilities.Add(group.ContainsDali);

            // With both this and HasDaliBridge on, every group passes one of the two checks and is
            // shown.
            if (this.filter.GetValue(Filter.Item.HasOnlyPowerSwitch))
                visibilities.Add(!group.ContainsDali);

            // Only an Auto value of exactly 1 counts as regulated by luxmeters.
            if (this.filter.GetValue(Filter.Item.RegulatedByLuxmeters))
                visibilities.Add(group.Auto == 1);

            foreach (bool visibility in visibilities)
                if (visibility)
                    return true;

            // With no group filter enabled the list is empty and every group is hidden.
            return false;
        }

        private void SelectFloorplan()
        {
            // Kept so the floorplan event handlers can be moved off the previous selection.
            Core.Floorplan lastSelectedFloorplan = this.selectedFloorplan;

            if (this.clientDevice != null)
            {
                //Get last viewed Floorplan
                this.selectedFloorplan = this.controlPanel.Floorplans.Find(f => f.Id == this.clientDevice.Context.SelectedFloorplanId);
                // An id matching no floorplan falls back to the first one; with no floorplans the
                // selection becomes null.
                if (this.selectedFloorplan == null && this.controlPanel.Floorplans.Count > 0)
                    this.selectedFloorplan = this.controlPanel.Floorplans.First();
            }
            else
            {
                //Get first Floorplan
                if (this.selectedFloorplan == null && this.controlPanel.Floorplans.Count > 0)
                    this.selectedFloorplan = this.controlPanel.Floorplans.First();
                else
                    this.selectedFloorplan = null;
            }

            // With no previous selection the new one is simply subscribed; when the id changes the
            // handlers move from the old floorplan to the new one, and the same id keeps the
            // existing handlers.
            if (lastSelectedFloorplan == null)
            {
                if (this.selectedFloorplan != null)
                {
                    this.selectedFloorplan.GroupsAdded += this.SelectedFloorplan_GroupsAdded;
                    this.selectedFloorplan.NodesAdded += this.SelectedFloorplan_NodesAdded;
                    this.selectedFloorplan.GroupsRemoved += this.SelectedFloorplan_GroupsRemoved;
                    this.selectedFloorplan.NodesRemoved += this.SelectedFloorplan_NodesRemoved;
                }
            }
            else if (this.selectedFloorplan != null && this.selectedFloorplan.Id != lastSelectedFloorplan.Id)
            {
                if (lastSelectedFloorplan != null)
                {
                    lastSelectedFloorplan.GroupsAdded -= this.SelectedFloorplan_GroupsAdded;
                    lastSelectedFloorplan.NodesAdded -= this.SelectedFloorplan_NodesAdded;
                    lastSelectedFloorplan.GroupsRemoved -= this.SelectedFloorplan_GroupsRemoved;
                    lastSelectedFloorplan.NodesRemoved -= this.SelectedFloorplan_NodesRemoved;
                }

                if (this.selectedFloorplan != null)
                {
                    this.selectedFloorplan.GroupsAdded += this.SelectedFloorplan_GroupsAdded;
                    this.selectedFloorplan.NodesAdded += this.SelectedFloorplan_NodesAdded;
                    this.selectedFloorplan.GroupsRemoved += this.SelectedFloorplan_GroupsRemoved;
                    this.selectedFloorplan.NodesRemoved += this.SelectedFloorplan_NodesRemoved;
                }
            }
        }

        /// <summary>
        /// Runs as async void, so the awaited copy finishes before the floorplan is created, but
        /// the caller cannot await it.
        /// </summary>
        private async void AddFloorplan()
        {
            if (this.stream != null)
            {
                try
                {
                    //Storage file
                    this.newFloorplanFile = $"{System.Guid.NewGuid().ToString()}{this.streamFileType.ToLower()}";
                    string newFilePath = System.IO.Path.Combine(this.pathConfig.FilesFolder, this.newFloorplanFile);
                    using (FileStream newFile = System.IO.File.Create(newFilePath))
                    {
                        await this.stream.CopyToAsync(newFile);
                        newFile.Close();
                    }
                }
                catch (System.Exception e)
                {
                    LogManager.GetCurrentClassLogger().Error($"Floorplan.razor.AddFloorplan(): {e.Message}");
                    // Any failure in naming, creating or copying falls back to the placeholder
                    // image so the floorplan is still added.
                    this.newFloorplanFile = "noimage.png";
                }
            }

            //Add Floorplan
            Core.Floorplan floorplan = new Core.Floorplan(this.newFloorplanName, "", this.newFloorplanFile);
            // Without a stream the name kept in newFloorplanFile is stored as is.
            this.controlPanel.AddFloorplan(floorplan);

            //User changes
            this.addFloorplan.Hide();
            // SelectFloorplan resolves the selection from the device context, so the new floorplan
            // becomes selected only if the context or the fallback leads to it.
            this.SelectFloorplan();
            this.StateHasChanged();
        }
        private async void EditFloorplan()
        {
            //Floorplan file changed
            if (this.newFloorplanFile != this.selectedFloorplan.File && this.stream != null)
            {
                try
                {
                    //Storage file
                    this.newFloorplanFile = $"{System.Guid.NewGuid().ToString()}{this.streamFileType.ToLower()}";
                    string newFilePath = System.IO.Path.Combine(this.pathConfig.FilesFolder, this.newFloorplanFile);
                    using (FileStream newFile = System.IO.File.Create(newFilePath))
                    {
                        await this.stream.CopyToAsync(newFile);
                        newFile.Close();
                    }
                }
                catch (System.Exception e)
                {
                    LogManager.GetCurrentClassLogger().Error($"Floorplan.razor.EditFloorplan(): {e.Message}");
                    // A failed write replaces the image with the placeholder instead of keeping
                    // the old file.
                    this.newFloorplanFile = "noimage.png";
                }
            }

            //Update Floorplan
            this.selectedFloorplan.Name = this.newFloorplanName;
            this.selectedFloorplan.File = this.newFloorplanFile;
            this.controlPanel.SaveFloorplan(this.selectedFloorplan);

            //User changes
            this.editFloorplan.Hide();
            // The background is refreshed directly because the name or image file may have
            // changed.
            this.floorplanBackground.Refresh();
        }
        private void RemoveFloorplan()
        {
            //Remove Floorplan
            this.controlPanel.RemoveFloorplan(this.selectedFloorplan);

            //User changes
            this.confirmRemove.Hide();
            this.editFloorplan.Hide();
            // The removed floorplan may still be selected, so the selection is recomputed before
            // re-rendering.
            this.SelectFloorplan();
            this.StateHasChanged();
        }


        /*
         * File events
         */
        private void File_LoadingStarted(Blazorise.IFileEntry fileEntry)
        {
            // The name is set as soon as loading starts and set again when loading finishes.
            this.newFloorplanFile = fileEntry.Name;
        }
        private void File_LoadingProgressed(Blazorise.IFileEntry fileEntry, int percentage)
        {
            // Ready only at 100 percent or more; every progress step triggers a re-render.
            this.isFileReady = percentage >= 100;
            this.StateHasChanged();
        }
        private void File_LoadingFinished(Blazorise.IFileEntry fileEntry, MemoryStream memoryStream)
        {
            this.newFloorplanFile = fileEntry.Name;
            // The stream is kept only once loading has finished, so the add and edit methods write
            // nothing for an unfinished upload.
            this.stream = memoryStream;
            this.streamFileType = Path.GetExtension(fileEntry.Name);
        }


        /*
         * ClientDevice events
         */
        private void ClientDeviceContext_ActionRaised(Context.Action action)
        {
            if (action == Context.Action.FloorplanAdd)
            {
                // Each add starts from an empty name, the placeholder image and no uploaded
                // stream, so a cancelled upload, or none, leaves the placeholder.
                this.newFloorplanName = "";
                this.newFloorplanFile = "noimage.png";
                this.stream = null;
                this.addFloorplan.Show();
            }
            else if (action == Context.Action.FloorplanEdit)
            {
                // The dialog starts from the selected floorplan's current values, so saving
                // without changes keeps them.
                this.newFloorplanName = this.selectedFloorplan.Name;
                this.newFloorplanFile = this.selectedFloorplan.File;
                this.editFloorplan.Show();
            }
            else if (action == Context.Action.FloorplanStartEdit)
            {
                // Starting and stopping edit mode from the device only set the flag; unlike
                // EditModeChanged, stopping here does not save.
                this.editMode = true;
                this.StateHasChanged();
            }
            else if (action == Context.Action.FloorplanStopEdit)
            {
                this.editMode = false;
                this.StateHasChanged();
            }
        }
        /// <summary>
        /// Device and floorplan events can arrive outside the renderer's context, so
        /// StateHasChanged is marshalled through InvokeAsync.
        /// </summary>
        private void ClientDevice_UserExtensionChanged() => this.InvokeAsync(() => this.StateHasChanged());
        private void ClientDeviceContext_FloorplanIdChanged(int id)
        {
            // Reselecting also moves the floorplan event handlers to the new selection.
            this.SelectFloorplan();
            this.InvokeAsync(() => this.StateHasChanged());
        }


        /*
         * Selected Floorplan events
         */
        private void SelectedFloorplan_GroupsAdded() => this.InvokeAsync(() => this.StateHasChanged());
        private void SelectedFloorplan_NodesAdded() => this.InvokeAsync(() => this.StateHasChanged());
        private void SelectedFloorplan_GroupsRemoved() => this.InvokeAsync(() => this.StateHasChanged());
        private void SelectedFloorplan_NodesRemoved() => this.InvokeAsync(() => this.StateHasChanged());

        #endregion

        #region IDISPOSABLE

        void System.IDisposable.Dispose()
        {
            // The device outlives the page: its floorplan id changes, actions and user extension
            // changes must not reach a removed instance (a FloorplanEdit there has no selected
            // floorplan and threw, ending the circuit), nor the floorplan's changes.
            this.ClientDevice = null;
            // Setting ClientDevice to null only detaches the device handlers, so the selected
            // floorplan's handlers are removed here.
            if (this.selectedFloorplan != null)
            {
                this.selectedFloorplan.GroupsAdded -= this.SelectedFloorplan_GroupsAdded;
                this.selectedFloorplan.NodesAdded -= this.SelectedFloorplan_NodesAdded;
                this.selectedFloorplan.GroupsRemoved -= this.SelectedFloorplan_GroupsRemoved;
                this.selectedFloorplan.NodesRemoved -= this.SelectedFloorplan_NodesRemoved;
            }
        }
        #endregion
    }
}
