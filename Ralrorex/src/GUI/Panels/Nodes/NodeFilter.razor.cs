using Microsoft.AspNetCore.Components;
using Ralrorex.Core;
using Ralrorex.GUI.Shared;
using System;

namespace Ralrorex.GUI.Panels.Nodes
{
    public partial class NodeFilter : ComponentBase
    {
        [Inject] private GuiTextManager guiTextManager { get; set; }
        [Inject] private ControlPanel controlPanel { get; set; }

        [Parameter] public Action<Filter> FilterChanged { get; set; }

        private Filter filter;
        private bool collapsed = true;

        protected override void OnInitialized()
        {
            this.filter = new Filter(Filter.Context.Nodes, true);
        }

        private void Collapse()
        {
            collapsed = !collapsed;
            StateHasChanged();
        }

        private void ChooseAll()
        {
            foreach (Filter.Item item in filter.GetItems())
            {
                filter.SetValue(item, true);
            }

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
