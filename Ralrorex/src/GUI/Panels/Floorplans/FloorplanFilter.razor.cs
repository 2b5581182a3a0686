/*
 * Holds one Filter for either floorplan groups or floorplan items and hands that same instance to
 * the parent through FilterChanged after every change.
 */
using System;
using Microsoft.AspNetCore.Components;
using Ralrorex.Core;
using Ralrorex.GUI.Shared;

namespace Ralrorex.GUI.Panels.Floorplans
{
    public partial class FloorplanFilter
    {
        [Inject]
        private GuiTextManager guiTextManager { get; set; }
        [Inject]
        private ControlPanel controlPanel { get; set; }

        [Parameter]
        public bool Group { get; set; }
        [Parameter]
        public Action<Filter> FilterChanged { get; set; }

        private bool collapsed = true;
        private Filter filter;

        protected override void OnInitialized()
        {
            // Group is read only here, so changing that parameter later does not switch the
            // filter's context.
            filter = new Filter(Group ? Filter.Context.FloorplanGroups : Filter.Context.FloorplanItems, true);
        }

        private void Collapse()
        {
            collapsed = !collapsed;
            StateHasChanged();
        }
        private void ChooseAll()
        {
            foreach (var item in filter.GetItems())
            {
                filter.SetValue(item, true);
            }
            // The loop has just turned these two on as well, so they are switched back off:
            // choosing all leaves description display and the disconnected-only restriction
            // disabled.
            filter.SetValue(Filter.Item.ShowDescription, false);
            filter.SetValue(Filter.Item.OnlyDisconnected, false);
            FilterChanged?.Invoke(filter);
        }
        private void CheckedChanged(Filter.Item item, bool value)
        {
            filter.SetValue(item, value);
            FilterChanged?.Invoke(filter);
        }
    }
}
