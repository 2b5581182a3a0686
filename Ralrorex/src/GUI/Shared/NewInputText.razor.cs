/*
 * Text box that forwards edits, Enter presses and focus loss to optional callbacks from the
 * parent. The typed text is kept in the local field and reported only through OnChange, not
 * through a ValueChanged binding.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Ralrorex.Core;

namespace Ralrorex.GUI.Shared
{
    public partial class NewInputText
    {



        private string value;
        [Parameter] public string Value {
            get {
                return value;
            }
            set {
                this.value = value;
            }
        }

        [Parameter] public string Placeholder { get; set; }
        [Parameter] public System.Action<string> OnChange { get; set; }
        [Parameter] public System.Action OnEnter { get; set; }
        [Parameter] public System.Action OnFocusOut { get; set; }
        [Parameter] public bool IsPassword { get; set; }
        [Parameter] public bool Disabled { get; set; }


        private void Change(ChangeEventArgs  e) {
            // The field is updated before the callback, so Value already holds the new text when
            // OnChange runs.
            value = e.Value.ToString();
            OnChange?.Invoke(value);
        }

        private void KeyDown(KeyboardEventArgs e) {
            if (e.Code == "Enter" || e.Code == "NumpadEnter") {
                OnEnter?.Invoke();
            }
        }

        private void FocusOut() {
            OnFocusOut?.Invoke();
        }
    }
}
