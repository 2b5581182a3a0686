/*
 * A clickable filter entry that flips its own Checked value, reports the new value and re-renders.
 */
using System;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;

namespace Ralrorex.GUI.Panels.Floorplans
{
    public partial class FloorplanFilterItem
    {
        [Parameter]
        public string Text { get; set; }
        [Parameter]
        public bool Checked { get; set; }
        [Parameter]
        public Action<bool> CheckedChanged { get; set; }

        private void OnCLick()
        {
            // The local flip shows the change at once, before the parent passes Checked back down.
            Checked = !Checked;
            CheckedChanged?.Invoke(Checked);
            StateHasChanged();
        }
    }
}
