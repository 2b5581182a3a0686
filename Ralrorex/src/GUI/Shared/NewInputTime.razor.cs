/*
 * Time input that parses the browser's text into a TimeSpan and reports it through ValueChanged.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;

namespace Ralrorex.GUI.Shared
{
    public partial class NewInputTime
    {
        [Parameter] public System.TimeSpan Value { get; set; }
        [Parameter] public System.Action<System.TimeSpan> ValueChanged { get; set; }

        private void Change(ChangeEventArgs  e) {

            // Null or unparseable text is ignored, leaving both Value and the parent untouched.
            if (!System.TimeSpan.TryParse(e.Value?.ToString(), out var parsed)) return;
            Value = parsed;
            ValueChanged?.Invoke(Value);
        }

    }
}
