/*
 * Renders one group on a floorplan as a tile with its name, a main icon showing its value rounded
 * to tens, and an off button, and lets the user switch the group on or change its value. A press
 * on the main icon starts a one-shot 200 ms timer: releasing before it fires switches the group
 * on, while letting it fire opens a horizontal slider whose drag sets a value from 10 to 100 that
 * is written to the group on release. The mouse and touch paths share the timer, the start point
 * and the live value, and flags stop mouse handling after a touch. Group events and the timer can
 * arrive off the render thread, so they re-render through InvokeAsync. When the group's Auto flag
 * is 1, presses only show a warning.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Ralrorex.Core;
using System;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Security.Claims;
using Action = System.Action;

namespace Ralrorex.GUI.Panels.Floorplans
{
    public class FloorplanGroupDali : ComponentBase, IDisposable
    {
        /// <summary>
        /// True while the slider is open; only the timer sets it, and press or release clears it,
        /// while true the main icon is hidden.
        /// </summary>
        private bool showSlider = false;
        private System.Timers.Timer timer;
        private bool isTouch = false;
        /// <summary>
        /// Once set, the mouse handlers skip their press and release logic, so mouse events a
        /// browser may emit after a touch don't switch the group a second time.
        /// </summary>
        private bool isTouchEnded = false;
        private bool isMouseDown = false;
        /// <summary>
        /// Live value while dragging, clamped to 10..100; it is also the value shown on the icon
        /// and resynced from Group.Value when the slider opens or the group reports a change.
        /// </summary>
        private double changingValue;
        /// <summary>
        /// Screen point where the press began; drags are measured from it.
        /// </summary>
        private PointF mousePoint;
        private bool disconnected = false;
        [Parameter] public Group Group { get; set; }
        [Parameter] public Point Location { get; set; }
        [Parameter] public bool EditMode { get; set; }
        [CascadingParameter(Name = "ClientDevice")] public ClientDevice ClientDevice { get; set; }
        [CascadingParameter(Name = "User")] public ClaimsPrincipal User { get; set; }
        [Inject] private GuiTextManager guiTextManager { get; set; }
        [Inject] private JBlazor.NotificationState notificationState { get; set; }
        [Inject] private ControlPanel controlPanel { get; set; }

        protected override void BuildRenderTree(RenderTreeBuilder __builder)
        {
            __builder.OpenElement(0, "div");
            __builder.AddAttribute(1, "class", "_new-floorplan-group-dali");
            __builder.AddAttribute(2, "style", this.GetGroupStyle());
            __builder.OpenElement(3, "div");
            __builder.AddAttribute(4, "class", "floorplan-group-name");
            __builder.OpenElement(5, "div");
            __builder.AddContent(6, Group.Name);
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(7, "\r\n ");
            __builder.OpenElement(8, "div");
            __builder.AddAttribute(9, "class", "floorplan-group-buttons");
            if (showSlider)
            {
                __builder.OpenElement(10, "div");
                __builder.AddAttribute(11, "class", "floorplan-group-slider");
                __builder.AddAttribute(12, "style", this.GetSliderStyle());
                __builder.AddMarkupContent(13, "<div>-</div>\r\n    ");
                __builder.AddMarkupContent(14, "<div>+</div>\r\n    ");
                // The knob carries the only onmousemove handler, so mouse drags are tracked only
                // while the pointer is over the slider's knob.
                __builder.OpenElement(15, "div");
                __builder.AddAttribute(16, "class", "floorplan-group-icon node-on");
                __builder.AddAttribute(17, "style", this.GetIconStyle(true));
                __builder.AddAttribute(18, "onmousedown", EventCallback.Factory.Create<MouseEventArgs>(this, new Action<MouseEventArgs>(this.Div_MouseDown)));
                __builder.AddEventStopPropagationAttribute(19, "onmousedown", true);
                __builder.AddAttribute(20, "onmouseup", EventCallback.Factory.Create<MouseEventArgs>(this, new Action(this.Div_MouseUp)));
                __builder.AddEventStopPropagationAttribute(21, "onmouseup", true);
                __builder.AddAttribute(22, "onmousemove", EventCallback.Factory.Create<MouseEventArgs>(this, new Action<MouseEventArgs>(this.Div_MouseMove)));
                __builder.AddEventStopPropagationAttribute(23, "onmousemove", true);
                __builder.AddMarkupContent(24, "<div class=\"floorplan-group-icon node-on\"><div class=\"ralrorex-icon\">l</div></div>\r\n     <div class=\"floorplan-group-move-frame\"></div>");
                __builder.CloseElement();
                __builder.CloseElement();
            }
            __builder.OpenElement(25, "div");
            __builder.AddAttribute(26, "class", "floorplan-group-icon node-on");
            // Hidden, not removed, while the slider is open, so the tile keeps its layout.
            __builder.AddAttribute(26, "style", this.GetIconStyle(false));
            __builder.AddAttribute(27, "onmousedown", EventCallback.Factory.Create<MouseEventArgs>(this, new Action<MouseEventArgs>(this.Div_MouseDown)));
            __builder.AddEventStopPropagationAttribute(28, "onmousedown", true);
            __builder.AddAttribute(29, "onmouseup", EventCallback.Factory.Create<MouseEventArgs>(this, new Action(this.Div_MouseUp)));
            __builder.AddEventStopPropagationAttribute(30, "onmouseup", true);
            __builder.AddAttribute(31, "ontouchstart", EventCallback.Factory.Create<TouchEventArgs>(this, new Action<TouchEventArgs>(this.Div_TouchStart)));
            __builder.AddEventStopPropagationAttribute(32, "ontouchstart", true);
            __builder.AddAttribute(33, "ontouchend", EventCallback.Factory.Create<TouchEventArgs>(this, new Action(this.Div_TouchEnd)));
            __builder.AddEventStopPropagationAttribute(34, "ontouchend", true);
            __builder.AddAttribute(35, "ontouchmove", EventCallback.Factory.Create<TouchEventArgs>(this, new Action<TouchEventArgs>(this.Div_TouchMove)));
            __builder.AddMarkupContent(36, "<div class=\"ralrorex-icon\">l</div>\r\n   ");
            __builder.OpenElement(37, "div");
            __builder.AddAttribute(38, "class", "floorplan-group-dali-value");
            // Math.Round rounds halves to even, so a live value of 65 shows as 60 and 75 shows as
            // 80.
            __builder.AddContent(39, Math.Round(this.changingValue / 10.0) * 10.0);
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(40, "\r\n  ");
            __builder.OpenElement(41, "div");
            __builder.AddAttribute(42, "class", "floorplan-group-icon node-warn");
            // In Auto mode SwitchPower ignores OFF without a warning, so this click does nothing.
            __builder.AddAttribute(43, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SwitchPower(PowerState.OFF)));
            __builder.AddMarkupContent(44, "<div class=\"ralrorex-icon\">s</div>");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
        }

        #region lifecycle

        protected override void OnInitialized()
        {
            // One-shot timer: AutoReset is false, so it fires at most once per Start, and the
            // press handlers restart it.
            timer = new System.Timers.Timer(200);
            timer.Elapsed += Timer_Elapsed;
            timer.AutoReset = false;
            this.changingValue = Group.Value;
            Group.PowerChanged += Group_PowerChanged;
            Group.ValueChanged += Group_ValueChanged;
        }

        #endregion

        #region events

        private void Div_MouseDown(MouseEventArgs e)
        {
            isMouseDown = true;
            // Skipped during or after a touch, so only real mouse presses start the timer.
            if (isTouch == false && isTouchEnded == false)
            {
                if (Group.Auto == 1)
                {
                    notificationState.AddNotification(guiTextManager.GetTextFirstUpper(203, controlPanel.Settings.Language), JBlazor.NotificationStyle.Warning, 2000);
                }
                else
                {
                    // Opening a fresh press: the slider is closed and the timer decides between a
                    // click and a drag.
                    mousePoint = new PointF(Convert.ToSingle(e.ScreenX), Convert.ToSingle(e.ScreenY));
                    showSlider = false;
                    timer.Start();
                }
            }
        }
        private void Div_MouseUp()
        {
            // In Auto mode nothing happens here, not even the isMouseDown reset; the press already
            // showed a warning.
            if (Group.Auto == 0)
            {
                isMouseDown = false;
                if (isTouch == false && isTouchEnded == false)
                {
                    if (showSlider)
                    {
                        showSlider = false;
                        StateHasChanged();

                        // Same half-to-even rounding as the display, so the stored value matches
                        // what the icon showed.
                        Group.Value = Convert.ToInt32(Math.Round(changingValue / 10) * 10);
                        SwitchPower(PowerState.ON);
                    }
                    else
                    {
                        // Released before the 200 ms timer fired: treated as a click that switches
                        // the group on at its current value.
                        SwitchPower(PowerState.ON);
                        timer.Stop();
                    }
                }
            }
        }
        private void Div_MouseMove(MouseEventArgs e)
        {
            if (isMouseDown)
            {
                double oldChangingValue = changingValue;
                // The offset is taken from Group.Value, not the last live value, so the drag is
                // absolute from the start point; with PxInRem 16 one step of 10 is 24 px, and from
                // 50 a 36 px move right gives 65, clamped to 10..100.
                changingValue = Math.Min(Math.Max(Group.Value + ((double)e.ScreenX - mousePoint.X) / (ClientDevice.PxInRem * 1.5) * 10, 10), 100);

                // Re-renders only on a real change, so moves past a clamp limit cost no render.
                if (oldChangingValue != changingValue)
                {
                    StateHasChanged();
                }
            }
        }

        private void Div_TouchStart(TouchEventArgs e)
        {
            if (Group.Auto == 1)
            {
                notificationState.AddNotification(guiTextManager.GetTextFirstUpper(203, controlPanel.Settings.Language), JBlazor.NotificationStyle.Warning, 2000);
                // Set even when the press is refused, which also stops the mouse handlers from
                // acting on this gesture.
                isTouchEnded = true;
            }
            else
            {
                // Only the first touch point is used, for the start point here and for the drag.
                mousePoint = new PointF(Convert.ToSingle(e.Touches[0].ScreenX), Convert.ToSingle(e.Touches[0].ScreenY));
                isTouch = true;
                timer.Start();
            }
        }

        private void Div_TouchEnd()
        {
            if (Group.Auto == 0)
            {
                if (showSlider)
                {
                    showSlider = false;

                    Group.Value = Convert.ToInt32(Math.Round(changingValue / 10) * 10);
                    SwitchPower(PowerState.ON);
                }
                else
                {
                    SwitchPower(PowerState.ON);
                    timer.Stop();
                }
                // Marks the touch as finished so the mouse handlers stay idle for the mouse events
                // that may follow it.
                isTouch = false;
                isTouchEnded = true;
            }
        }

        private void Div_TouchMove(TouchEventArgs e)
        {
            if (Group.Auto == 0)
            {
                double oldChangingValue = changingValue;
                // Same formula as the mouse drag, but gated only by the Auto flag, so it runs even
                // before the slider is open.
                changingValue = Math.Min(Math.Max(Group.Value + ((double)e.Touches[0].ScreenX - mousePoint.X) / (ClientDevice.PxInRem * 1.5) * 10, 10), 100);

                if (oldChangingValue != changingValue)
                {
                    StateHasChanged();
                }
            }
        }


        /// <summary>
        /// Runs on a thread pool thread when the press lasts 200 ms; it opens the slider starting
        /// at the group's current value.
        /// </summary>
        private void Timer_Elapsed(object sender, EventArgs e)
        {
            showSlider = true;
            changingValue = Group.Value;
            // StateHasChanged must run on the renderer's context, hence InvokeAsync from the timer
            // thread.
            InvokeAsync(() =>
            {
                StateHasChanged();
            });
        }

        private void SwitchPower(PowerState powerState)
        {
            // Auto mode blocks manual control; only an ON request warns, an OFF request is dropped
            // silently.
            if (Group.Auto == 1)
            {
                if (powerState == PowerState.ON)
                {
                    notificationState.AddNotification(guiTextManager.GetTextFirstUpper(203, controlPanel.Settings.Language), JBlazor.NotificationStyle.Warning, 2000);
                }
            }
            else
            {
                // The notification below reads Group.Value after this call, so it reports the
                // value in place when the group was switched.
                controlPanel.SetPowerGroup(Group, powerState);
                if (powerState == PowerState.ON)
                {
                    notificationState.AddNotification($"{Group.Name} ON ({Group.Value}%)", JBlazor.NotificationStyle.Info, 2000);
                }
                else
                {
                    notificationState.AddNotification($"{Group.Name} OFF", JBlazor.NotificationStyle.Info, 2000);
                }
                StateHasChanged();
            }
        }

        private void Group_PowerChanged(Group group)
        {
            // The group can raise this from outside the render context, so the re-render is
            // marshalled.
            InvokeAsync(() =>
            {
                StateHasChanged();
            });
        }

        private void Group_ValueChanged(Group group)
        {
            // Keeps the displayed value in step with changes made elsewhere.
            changingValue = Group.Value;
            InvokeAsync(() =>
            {
                StateHasChanged();
            });
        }

        private string GetGroupStyle()
        {
            // Shifts the tile 5.5rem up and left from Location.
            return $"left: calc({Location.X}px - 5.5rem);top: calc({Location.Y}px - 5.5rem);";
        }

        private string GetIconStyle(bool slider)
        {
            string dptStyle = showSlider && slider == false ? "visibility: hidden;" : "";

            // Knob offset is 1.5rem per step of 10: 10 gives 0rem and 100 gives 13.5rem.
            if (slider)
                return $"position: absolute; left: calc({((changingValue - 10) / 10 * 1.5).ToString(CultureInfo.InvariantCulture)}rem - 1px);top: 1px;";

            return dptStyle;
        }

        private string GetSliderStyle()
        {
            string paddingTop = "";
            string paddingLeft = "";
            // position:fixed measures from the viewport, so for users not in the Kiosk role the
            // menu sizes from the CSS variables are added to Location.
            if (User.IsInRole("Kiosk") == false)
            {
                paddingTop = " + var(--top-menu-height)";
                paddingLeft = " + var(--left-menu-width)";
            }

            // Moves the slider left by 1.5rem per 10 of the group's value, the knob's own scale,
            // so the knob at the current value lands near the same point whatever the value.
            return $"position:fixed;left: calc({Location.X}px - 1.8rem - 1px - {(Group.Value / 10 * 1.5).ToString(CultureInfo.InvariantCulture)}rem{paddingLeft});top: calc({Location.Y}px + 0.6rem{paddingTop});";
        }

        void IDisposable.Dispose()
        {
            // Unsubscribes so the group no longer calls into this component after it is removed;
            // both checks cover disposal before OnInitialized ran.
            if (Group != null)
            {
                Group.PowerChanged -= Group_PowerChanged;
                Group.ValueChanged -= Group_ValueChanged;
            }
            if (timer != null)
            {
                timer.Elapsed -= Timer_Elapsed;
            }
        }

        #endregion
    }
}
