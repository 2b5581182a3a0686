/*
 * Slider that turns step buttons, mouse drags and touch drags into whole-step values between Min
 * and Max. After rendering, the track width is measured in the browser and divided into stepCount
 * segments. A drag keeps a preview in changingValue from the pointer's horizontal offset, and
 * GetStyle lays out the filled track and thumb from it. New values are only reported through
 * ValueChanged, so Value changes when the parent passes it back.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Ralrorex.Core;
using System;
using System.Drawing;

namespace Ralrorex.GUI.Shared
{
    public partial class NewSlider
    {

        [Inject] private IJSRuntime js { get; set; }

        [Parameter] public int Min { get; set; }
        [Parameter] public int Max { get; set; }
        [Parameter] public int Step { get; set; }
        [Parameter] public int Value { get; set; }
        [Parameter] public System.Action<int> ValueChanged { get; set; }
        [CascadingParameter (Name = "ClientDevice")] public ClientDevice ClientDevice { get; set; }

        private bool waiting = false;

        private bool isMoving = false;
        private bool isTouch = false;
        private bool isTouchEnded = false;
        private int changingValue = 0;
        private PointF mousePoint;
        private string guid = System.Guid.NewGuid().ToString();


        private int width;
        private int stepCount;


        protected override async void OnAfterRender(bool firstRender) {
            

            if (firstRender) {
                // The element is found by this instance's guid, so several sliders on one page are
                // measured separately.
                var wh = await js.InvokeAsync<int>("getElementWidth", guid);
                width = wh;
                stepCount = (Max - Min) / Step;

                StateHasChanged();
            }

            // A width of zero or less is measured again on each later render until a positive one
            // arrives.
            if (width <= 0) {
                var wh = js.InvokeAsync<int>("getElementWidth", guid);
                width = await wh;
                stepCount = (Max - Min) / Step;
            }
        }

        public void SetWaiting(bool wait) {
            waiting = wait;
            InvokeAsync(() => StateHasChanged());
        }

        private void Up() {
            if (!waiting) {
                // Up and Down never assign Value and only report the clamped neighbour; e.g. Value
                // 95, Step 10 and Max 100 report 100.
                var val = System.Math.Min(Max, Value + Step);
                ValueChanged?.Invoke(val);
            }
        }
        private void Down() {
            if (!waiting) {
                var val = System.Math.Max(Min, Value - Step);
                ValueChanged?.Invoke(val);
            }
        }
        private void Div_MouseDown(MouseEventArgs e) {
            // After a touch has ended, the mouse handlers are ignored until the next mouse up, so
            // mouse events a browser emulates after a touch don't start a second drag.
            if (!isTouch && !isTouchEnded) {
                mousePoint = new System.Drawing.PointF(Convert.ToSingle(e.ScreenX), Convert.ToSingle(e.ScreenY));
                isMoving = true;
                changingValue = Value;
                StateHasChanged();
            }
        }
        private void Div_MouseUp() {
            if (!isTouch && !isTouchEnded) {
                ValueChanged?.Invoke(changingValue);

                isMoving = false;
                StateHasChanged();
            } else {
                // A mouse up after a touch clears the flag, so the next mouse down starts a drag
                // normally.
                isTouchEnded = false;
            }
        }
        private void Div_MouseMove(MouseEventArgs e) {
            

            if (isMoving) {
                var lastValue = changingValue;
                // The offset is measured from the drag start against Value, with width / stepCount
                // (fractional) pixels per step. Example: width 300, stepCount 10, Step 10, Value 20,
                // moved 75px: 75/30*10 = 25, giving 45.
                changingValue = (Convert.ToInt32(System.Math.Min(System.Math.Max(Value + (((((e.ScreenX) - mousePoint.X) / ((double)width / stepCount)) * (Step))), Min), Max)));
                // Snaps toward zero to a multiple of Step counted from zero, not from Min: 45
                // becomes 40 and -45 becomes -40.
                changingValue -= changingValue % Step;

                if (lastValue != changingValue) {
                    StateHasChanged();
                }
            }
        }


        private void Div_TouchStart(TouchEventArgs e) {
            // Only the first touch point is tracked.
            mousePoint = new System.Drawing.PointF(Convert.ToSingle(e.Touches [0].ScreenX), Convert.ToSingle(e.Touches [0].ScreenY));
            isTouch = true;
            isMoving = true;
            changingValue = Value;
            StateHasChanged();
        }

        private void Div_TouchEnd() {
            if (isTouch) {
                ValueChanged?.Invoke(changingValue);

                isTouch = false;
                // Stays true until Div_MouseUp clears it.
                isTouchEnded = true;
                isMoving = false;
                StateHasChanged();
            }
        }
        private void Div_TouchMove(TouchEventArgs e) {
            if (isTouch) {


                var lastValue = changingValue;
                // Same calculation as the mouse drag, using the first touch's horizontal position.
                changingValue = (Convert.ToInt32(System.Math.Min(System.Math.Max(Value + (((((e.Touches [0].ScreenX) - mousePoint.X) / ((double)width / stepCount)) * (Step))), Min), Max)));
                changingValue -= changingValue % Step;

                if (lastValue != changingValue) {
                    StateHasChanged();
                }
            }
        }

        private string GetStyle() {
            // A Step of zero or less is replaced by 1 here, before the divisions below.
            if (Step <= 0) Step = 1;

            int fr;
            if (isMoving) {
                // fr counts whole steps from Min, and follows the drag preview while moving.
                fr = (changingValue - Min) / (Step);
            } else {
                fr = (Value - Min) / (Step);
            }

            // stepCount stays 0 until the width has been measured after the first render, so no
            // layout is emitted before that.
            if (stepCount == 0) return "";

            // When fr is 0 the first column has zero width. Otherwise the columns are filled
            // track, 1.3rem thumb and rest; e.g. stepCount 10 and fr 3 give the first column three
            // tenths of the width left after the thumb.
            if (fr == 0) return $"grid-template-columns: 0px 1.3rem calc(100% - 1.3rem);";
            else return $"grid-template-columns: calc(((100% - 1.3rem) / {stepCount}) * {fr}) 1.3rem calc(((100% - 1.3rem) / {stepCount}) * {stepCount - fr});";
        }
    }
}
