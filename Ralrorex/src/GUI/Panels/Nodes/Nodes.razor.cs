using Microsoft.AspNetCore.Components;
using Ralrorex.Core;
using System;
using System.Collections.Generic;

namespace Ralrorex.GUI.Panels.Nodes
{
    public partial class Nodes : ComponentBase, IDisposable
    {
        [Inject] private ControlPanel controlPanel { get; set; }

        List<Ralrorex.Core.Node> nodes;

        protected override void OnInitialized()
        {
            this.nodes = controlPanel.GetNodes();

            controlPanel.NodesChanged += ControlPanel_NodesChanged;
        }

        private void ControlPanel_NodesChanged()
        {
            this.nodes = controlPanel.GetNodes();
            InvokeAsync(StateHasChanged);
        }

        void IDisposable.Dispose()
        {
            controlPanel.NodesChanged -= ControlPanel_NodesChanged;
        }
    }
}
