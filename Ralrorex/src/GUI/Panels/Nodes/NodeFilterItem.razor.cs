using Microsoft.AspNetCore.Components;
using System;

namespace Ralrorex.GUI.Panels.Nodes
{
    public partial class NodeFilterItem : ComponentBase
    {
        [Parameter] public string Text { get; set; }
        [Parameter] public bool Checked { get; set; }
        [Parameter] public Action<bool> CheckedChanged { get; set; }

        private void OnCLick()
        {
            Checked = !Checked;

            CheckedChanged?.Invoke(Checked);

            StateHasChanged();
        }
    }
}
