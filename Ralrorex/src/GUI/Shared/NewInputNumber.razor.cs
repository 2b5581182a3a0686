/*
 * Numeric text box that keeps an int and its text form in step, filters typed text down to a
 * leading signed integer, steps the number with the arrow keys, and clamps it into Min..Max only
 * when focus leaves. Every path that changes the number assigns Value, whose setter rewrites the
 * text, and then reports through ValueChanged. Typing also raises OnInput.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using System.Text.RegularExpressions;

namespace Ralrorex.GUI.Shared
{
    public partial class NewInputNumber
    {
        private string strValue;
        private int value;
        public string StrValue {
            get {
                return strValue;
            }
            set {
                // Typed text goes through Change rather than being stored directly, so the shown
                // text always comes from Value.
                Change(value);
            }
        }
        [Parameter] public int Value { 
            get {
                return value;
            }
            set {
                this.value = value;
                this.strValue = value.ToString();
            }
        }
        [Parameter] public EventCallback<int> ValueChanged { get; set; }
        [Parameter] public System.Action<int> OnEnter { get; set; }
        [Parameter] public EventCallback<int> OnInput { get; set; }
        [Parameter] public System.Action<int> OnFocusOut { get; set; }

        [Parameter] public int Min { get; set; }
        [Parameter] public int Max { get; set; }
        [Parameter] public bool AllowOverflow { get; set; } = true;

        private Regex regex = new Regex(@"-?[0-9]*");

        private async void Change(string changeValue) {
            // Keeps only the first match of an optional minus followed by digits, e.g. "-5x"
            // becomes "-5".
            changeValue = regex.Match(changeValue).Value;

            if (changeValue != Value.ToString()) {
                try {
                    // If parsing fails, Value keeps its old number, but both callbacks below still
                    // run.
                    Value = int.Parse(changeValue);
                } catch { }

                await ValueChanged.InvokeAsync(value);
                await OnInput.InvokeAsync(value);
            }
        }

        private async void KeyDown(KeyboardEventArgs e) {
            

            if (e.Code == "Enter" || e.Code == "NumpadEnter") {
                OnEnter?.Invoke(value);
            } else if (e.Code == "ArrowUp") {
                if (!e.ShiftKey) {
                    // Arrow steps are not clamped; Min and Max are applied only on focus out.
                    Value++;
                    await ValueChanged.InvokeAsync(value);
                }
            } else if (e.Code == "ArrowDown") {
                if (!e.ShiftKey) {
                    Value--;
                    await ValueChanged.InvokeAsync(value);
                }
            }
        }

        private async void FocusOut() {
            
            
            // Example: with Min 0 and Max 10, a value of 15 becomes 10 and -3 becomes 0.
            Value = System.Math.Min(System.Math.Max(Min, value), Max);


            await ValueChanged.InvokeAsync(value);
            OnFocusOut?.Invoke(value);
        }
    }
}
