/*
 * Toggle switch that flips its Value on click and reports the new state through ValueChanged,
 * unless SetWaiting(true) has blocked it.
 */
using Microsoft.AspNetCore.Components;
using Ralrorex.Core;

namespace Ralrorex.GUI.Shared
{
    public partial class NewSwitch
    {
        [Inject] private GuiTextManager guiTextManager { get; set; }
        [Inject] private ControlPanel controlPanel { get; set; }

        public enum SwitchStyle
        {
            Normal,
            OnOff
        }
        [Parameter] public bool Value { get; set; }
        [Parameter] public System.Action<bool> ValueChanged { get; set; }
        [Parameter] public SwitchStyle Style { get; set; }


        private bool waiting = false;

        private void SwitchValue() {
            if (!waiting) {
                Value = !Value;
                ValueChanged?.Invoke(Value);
            }
        }
        public void SetWaiting(bool wait) {
            waiting = wait;
            // InvokeAsync queues the re-render, so SetWaiting can be called from outside the
            // component's render context.
            InvokeAsync(() => StateHasChanged());
        }
    }
}
