/*
 * Renders one dimmable node on a floorplan and turns pointer input into power and level commands.
 * A press starts a 200 ms one-shot timer. Releasing before it fires toggles power. Holding until
 * it fires opens a slider, and a horizontal drag then sets a pending level between 10 and 100. On
 * release the level is rounded to a multiple of ten and written to the node, and it is sent
 * through the control panel only if the node is on. Node events keep the pending level and the
 * waiting and disconnected flags in step, and every re-render from those events or the timer goes
 * through InvokeAsync.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Globalization;
using System.Linq;
using System.Security.Claims;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using JBlazor;
using NLog;
using Ralrorex.Core;
using System.Drawing;

namespace Ralrorex.GUI.Panels.Floorplans
{
    public partial class FloorplanNodeDali : IDisposable
    {
        [Inject]
        private NotificationState notificationState { get; set; }
        [Inject]
        private GuiTextManager guiTextManager { get; set; }
        [Inject]
        private ControlPanel controlPanel { get; set; }

        [Parameter]
        public Node Node { get; set; }
        [Parameter]
        public Point Location { get; set; }
        [CascadingParameter(Name = "ClientDevice")]
        public ClientDevice ClientDevice { get; set; }
        [CascadingParameter(Name = "User")]
        public ClaimsPrincipal User { get; set; }
        [Parameter]
        public bool Description { get; set; }

        private Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Set once a command has gone to the control panel or a power change was reported; cleared
        /// by PowerLoaded or ConnectedChanged events.
        /// </summary>
        bool waiting = false;
        /// <summary>
        /// True from the moment the hold timer fires until the press is released; while true the
        /// plain icon is hidden and OnParametersSet leaves the dragged level alone.
        /// </summary>
        bool showSlider = false;
        System.Timers.Timer timer;
        /// <summary>
        /// Marks a touch press that TouchStart accepted, so touch move and end act only on such a
        /// press.
        /// </summary>
        bool isTouch = false;
        /// <summary>
        /// Set after a touch ends or is refused; while set, the mouse down and up handlers ignore
        /// their events, so mouse events arriving after a touch do not act on the node a second
        /// time.
        /// </summary>
        bool isTouchEnded = false;
        /// <summary>
        /// Level shown while dragging, kept between 10 and 100; it reaches Node.Value only on
        /// release.
        /// </summary>
        double changingValue = 0;
        /// <summary>
        /// Screen position of the press, used as the origin for measuring drag distance.
        /// </summary>
        PointF mousePoint;
        private bool disconnected = false;

        /// <summary>
        /// Once per instance (Floorplan keys each FloorplanNode by its location), so a parent
        /// render adds no further timer or node handlers.
        /// </summary>
        protected override void OnInitialized()
        {
            // The timer tells a tap from a hold; with AutoReset false, Elapsed fires at most once
            // per Start.
            timer = new System.Timers.Timer(200);
            timer.Elapsed += Timer_Elapsed;
            timer.AutoReset = false;

            Node.PowerChanged += Node_PowerChanged;
            Node.ConnectedChanged += Node_ConnectedChanged;
            Node.PowerLoaded += Node_PowerLoaded;
            Node.ValueChanged += Node_ValueChanged;
            Node.ValueLoaded += Node_ValueLoaded;
        }

        protected override void OnParametersSet()
        {
            // While the slider is open, a parent render must not snap the dragged level back to
            // the stored value.
            if (!showSlider)
            {
                changingValue = Node.Value;
            }

            disconnected = !Node.Connected;
        }

        /// <summary>
        /// Returns true when any control panel group containing this node has Auto equal to 1; such
        /// nodes refuse manual input.
        /// </summary>
        bool IsInAutoRegulation()
        {
            bool inAutoRegulation = false;

            var groups = controlPanel.Groups.FindAll(g => g.Contains(Node));
            if (groups != null)
            {
                foreach (var group in groups)
                {
                    if (group.Auto == 1)
                    {
                        inAutoRegulation = true;
                    }
                }
            }

            return inAutoRegulation;
        }

        void Div_MouseDown(MouseEventArgs e)
        {
            if (!isTouch && !isTouchEnded)
            {
                if (IsInAutoRegulation())
                {
                    // Shows warning text 203 in the panel's language and drops the press, so no
                    // timer starts.
                    notificationState.AddNotification(guiTextManager.GetTextFirstUpper(203, controlPanel.Settings.Language), NotificationStyle.Warning, 2000);
                    return;
                }

                mousePoint = new PointF(Convert.ToSingle(e.ScreenX), Convert.ToSingle(e.ScreenY));
                showSlider = false;
                // If the button is released within 200 ms, MouseUp stops this timer and toggles
                // power instead.
                timer.Start();
            }
        }

        void Div_MouseUp()
        {
            // Auto regulation is checked again here because it may have been switched on since the
            // press.
            if (!isTouch && !isTouchEnded && !IsInAutoRegulation())
            {
                if (showSlider)
                {
                    showSlider = false;
                    // Math.Round uses its default to-even rule, so 73 becomes 70, 75 becomes 80
                    // and 65 becomes 60.
                    Node.Value = Convert.ToInt32(Math.Round(changingValue/10)*10); // value must be in dozens
                    // When the node is off, the new level is only stored on Node and not sent.
                    if (Node.Power == PowerState.ON)
                    {
                        waiting = true;
                        controlPanel.SetNodeHAL(Node);
                        StateHasChanged();
                    }
                }
                else
                {
                    // Short press: toggle power, and stop the timer so Elapsed cannot open the
                    // slider afterwards.
                    SwitchPower();
                    timer.Stop();
                }
            }
        }

        void Div_MouseMove(MouseEventArgs e)
        {
            if (!IsInAutoRegulation())
            {
                double oldValue = changingValue;
                // Each 1.5rem of horizontal drag moves the level by 10 from the stored value,
                // clamped to 10..100; with PxInRem 16, dragging 48 px right from 50 gives 50 +
                // 48/24*10 = 70.
                changingValue = Math.Min(Math.Max(Node.Value + (((e.ScreenX - mousePoint.X) / (ClientDevice.PxInRem * 1.5)) * 10), 10), 100);
                // Re-renders only when the clamped value actually moved, so dragging past a limit
                // causes no renders.
                if (oldValue != changingValue)
                {
                    StateHasChanged();
                }
            }
        }

        void Div_TouchStart(TouchEventArgs e)
        {
            if (IsInAutoRegulation())
            {
                notificationState.AddNotification(guiTextManager.GetTextFirstUpper(203, controlPanel.Settings.Language), NotificationStyle.Warning, 2000);
                // Marks the touch as ended so the mouse events that follow this refused touch are
                // ignored as well.
                isTouchEnded = true;
                return;
            }
            // Only the first touch point is used as the drag origin.
            mousePoint = new PointF(Convert.ToSingle(e.Touches[0].ScreenX), Convert.ToSingle(e.Touches[0].ScreenY));
            isTouch = true;
            timer.Start();
        }

        void Div_TouchEnd()
        {
            // A touch refused in TouchStart never set isTouch, so its end does nothing here.
            if (isTouch)
            {
                if (showSlider)
                {
                    showSlider = false;
                    Node.Value = Convert.ToInt32(Math.Round(changingValue / 10) * 10); // value must be in dozens
                    if (Node.Power == PowerState.ON)
                    {
                        waiting = true;
                        controlPanel.SetNodeHAL(Node);
                        StateHasChanged();
                    }
                }
                else
                {
                    SwitchPower();
                    timer.Stop();
                }
                isTouch = false;
                isTouchEnded = true;
            }
        }

        void Div_TouchMove(TouchEventArgs e)
        {
            if (isTouch)
            {
                double oldValue = changingValue;
                changingValue = Math.Min(Math.Max(Node.Value + (((e.Touches[0].ScreenX - mousePoint.X) / (ClientDevice.PxInRem * 1.5)) * 10), 10), 100);
                if (oldValue != changingValue)
                {
                    StateHasChanged();
                }
            }
        }

        /// <summary>
        /// Runs on a timer thread, so the render is marshalled through InvokeAsync; the pending
        /// level is reset to the stored value before the slider appears.
        /// </summary>
        void Timer_Elapsed(object sender, EventArgs e)
        {
            showSlider = true;
            changingValue = Node.Value;
            InvokeAsync(() => { StateHasChanged(); });
        }

        /// <summary>
        /// Any state other than ON becomes ON; the node is then sent to the control panel and shown
        /// as waiting until a PowerLoaded or ConnectedChanged event clears the flag.
        /// </summary>
        void SwitchPower()
        {
            if (Node.Power == PowerState.ON)
            {
                Node.Power = PowerState.OFF;
            }
            else
            {
                Node.Power = PowerState.ON;
            }
            controlPanel.SetNodeHAL(Node);
            waiting = true;
            StateHasChanged();
        }

        /// <summary>
        /// Disconnection takes precedence over power, and any power state other than ON or OFF also
        /// falls back to the warning class.
        /// </summary>
        string GetStateClass()
        {
            if (!Node.Connected)
            {
                return "node-warn";
            }
            else if (Node.Power == PowerState.ON)
            {
                return "node-on";
            }
            else if (Node.Power == PowerState.OFF)
            {
                return "node-off";
            }
            return "node-warn";
        }

        void Node_PowerChanged(Node node)
        {
            // A reported power change also marks the node as waiting, until PowerLoaded clears the
            // flag.
            waiting = true;
            InvokeAsync(() => { StateHasChanged(); });
        }

        void Node_ConnectedChanged(Node node)
        {
            waiting = false;
            disconnected = !Node.Connected;
            InvokeAsync(() => { StateHasChanged(); });
        }

        void Node_PowerLoaded(Node node)
        {
            waiting = false;
            InvokeAsync(() => { StateHasChanged(); });
        }

        void Node_ValueChanged(Node node)
        {
            // External level changes overwrite the pending level unconditionally, even during a
            // drag.
            changingValue = Node.Value;
            InvokeAsync(() => { StateHasChanged(); });
        }

        void Node_ValueLoaded(Node node)
        {
            changingValue = Node.Value;
            InvokeAsync(() => { StateHasChanged(); });
        }

        /// <summary>
        /// With slider set, the icon sits inside the slider at 1.5rem per 10 above 10, so 10 is at
        /// 0rem and 100 at 13.5rem; otherwise the icon is offset 1.5rem up and left of Location and
        /// hidden while the slider is open.
        /// </summary>
        string GetIconStyle(bool slider)
        {
            if (slider)
            {
                return $"left: calc({((changingValue - 10) / 10 * 1.5).ToString(CultureInfo.InvariantCulture)}rem - 1px);" + 
                    $"top: -2px;";
            }
            else
            {
                return $"left: calc({Location.X}px - 1.5rem);" +
                    $"top: calc({Location.Y}px - 1.5rem);" +
                    $"{(showSlider ? "visibility: hidden;" : "")}";
            }
        }

        /// <summary>
        /// The fixed slider is shifted left by Node.Value/10*1.5rem so the thumb for the stored
        /// level lands near the node: with value 50 the slider starts 7.5rem left of Location.X,
        /// and its thumb at 6rem inside ends 1.5rem left of it, where the plain icon sits.
        /// </summary>
        string GetSliderStyle()
        {
            string topOffset = "";
            string leftOffset = "";
            // Outside the Kiosk role, the top menu height and left menu width CSS variables are
            // added to the fixed position.
            if(!User.IsInRole("Kiosk")){
                topOffset = " + var(--top-menu-height)";
                leftOffset = " + var(--left-menu-width)";
            }
            return $"position:fixed;" +
                $"left: calc({Location.X}px - {((Node.Value / 10) * 1.5).ToString(CultureInfo.InvariantCulture)}rem{leftOffset});" + 
                $"top: calc({Location.Y}px - 1.5rem + 1px{topOffset});";
        }

        /// <summary>
        /// Unhooks the node and timer handlers so events raised after disposal no longer reach this
        /// component.
        /// </summary>
        void IDisposable.Dispose()
        {
            if (Node != null)
            {
                Node.PowerChanged -= Node_PowerChanged;
                Node.ConnectedChanged -= Node_ConnectedChanged;
                Node.PowerLoaded -= Node_PowerLoaded;
                Node.ValueChanged -= Node_ValueChanged;
                Node.ValueLoaded -= Node_ValueLoaded;
            }

            if (timer != null)
            {
                timer.Elapsed -= Timer_Elapsed;
                timer.Dispose();
            }
        }
    }
}
