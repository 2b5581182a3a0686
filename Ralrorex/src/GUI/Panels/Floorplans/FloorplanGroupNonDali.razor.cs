/*
 * Renders an on/off floor-plan widget for one group, positioned from Location, with the group name
 * above two buttons. Each button click calls SwitchPower with ON or OFF. In manual mode
 * SwitchPower asks the control panel to switch the group, posts a notification and re-renders; in
 * automatic mode it only posts a warning. OnInitialized subscribes to the group's power events,
 * which re-render through InvokeAsync, and Dispose removes that subscription and the timer
 * handler.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Ralrorex.Core;
using System;
using System.Drawing;
using System.Globalization;
using System.Security.Claims;
using Action = System.Action;

namespace Ralrorex.GUI.Panels.Floorplans
{
    /// <summary>
    /// Plain on/off widget without a brightness value; both buttons go through SwitchPower.
    /// </summary>
    public class FloorplanGroupNonDali : ComponentBase, IDisposable
    {
        private bool showSlider = false;
        private System.Timers.Timer timer;
        private bool isTouch = false;
        private bool isTouchEnded = false;
        private double changingValue;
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

        /// <summary>
        /// The two buttons share the same icon markup and differ only in their CSS class and the
        /// power state their click sends.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder __builder)
        {
            __builder.OpenElement(0, "div");
            __builder.AddAttribute(1, "class", "_new-floorplan-group-nondali");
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
            __builder.OpenElement(10, "div");
            __builder.AddAttribute(11, "class", "floorplan-group-icon node-on");
            __builder.AddAttribute(12, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SwitchPower(PowerState.ON)));
            __builder.AddMarkupContent(13, "<div class=\"ralrorex-icon\">s</div>");
            __builder.CloseElement();
            __builder.AddMarkupContent(14, "\r\n  ");
            __builder.OpenElement(15, "div");
            __builder.AddAttribute(16, "class", "floorplan-group-icon node-warn");
            __builder.AddAttribute(17, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SwitchPower(PowerState.OFF)));
            __builder.AddMarkupContent(18, "<div class=\"ralrorex-icon\">s</div>");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
        }

        #region lifecycle

        protected override void OnInitialized()
        {
            // One-shot 500 ms timer: with AutoReset false, Elapsed fires once for each Start call.
            timer = new System.Timers.Timer(500);
            timer.Elapsed += Timer_Elapsed;
            timer.AutoReset = false;
            // The working value starts at the group's current value.
            this.changingValue = Group.Value;
            // Only power changes are followed, since nothing here displays a value.
            Group.PowerChanged += Group_PowerChanged;
        }

        #endregion

        #region events


        /// <summary>
        /// Runs on a timer thread. It flags the slider as shown and resets the working value to the
        /// group's value, then queues a render through InvokeAsync.
        /// </summary>
        private void Timer_Elapsed(object sender, EventArgs e)
        {
            showSlider = true;
            changingValue = Group.Value;
            InvokeAsync(() =>
            {
                StateHasChanged();
            });
        }

        /// <summary>
        /// Unlike the dimmable widget, automatic mode warns for both on and off.
        /// </summary>
        private void SwitchPower(PowerState powerState)
        {
            // Any Auto value other than 1 takes the manual branch.
            if (Group.Auto == 1)
            {
                notificationState.AddNotification(guiTextManager.GetTextFirstUpper(203, controlPanel.Settings.Language), JBlazor.NotificationStyle.Warning, 2000);
            }
            else
            {
                // The group is switched before the notification is posted. The render that follows
                // runs on the click handler's context, so no InvokeAsync is needed here.
                controlPanel.SetPowerGroup(Group, powerState);
                if (powerState == PowerState.ON)
                {
                    // Notifications carry no percentage because this group has no brightness
                    // value.
                    notificationState.AddNotification($"{Group.Name} ON", JBlazor.NotificationStyle.Success, 2000);
                }
                else
                {
                    notificationState.AddNotification($"{Group.Name} OFF", JBlazor.NotificationStyle.Success, 2000);
                }
                StateHasChanged();
            }


        }

        /// <summary>
        /// Group events can arrive off the renderer's thread, so rendering goes through
        /// InvokeAsync.
        /// </summary>
        private void Group_PowerChanged(Group group)
        {
            InvokeAsync(() =>
            {
                StateHasChanged();
            });
        }

        private string GetGroupStyle()
        {
            // The widget is offset 5.5rem left and up from Location.
            return $"left: calc({Location.X}px - 5.5rem);top: calc({Location.Y}px - 5.5rem);";
        }

        /// <summary>
        /// In slider mode the knob sits 1.5rem to the right for every 10% above 10, so 50 gives (50
        /// - 10) / 10 * 1.5 = 6rem, less 1px. InvariantCulture keeps the decimal point a dot in the
        /// CSS, so the value reads 4.5 and not 4,5.
        /// </summary>
        private string GetIconStyle(bool slider)
        {
            if (slider)
                return $"left: calc({((changingValue - 10) / 10 * 1.5).ToString(CultureInfo.InvariantCulture)}rem - 1px);top: -2px;";

            // Otherwise the icon is placed 1.5rem left and up from Location.
            return $"left: calc({Location.X}px - 1.5rem);top: calc({Location.Y}px - 1.5rem);";
        }

        /// <summary>
        /// Users outside the Kiosk role get the menu width and height added, because fixed
        /// positioning counts from the viewport and these users see the menus.
        /// </summary>
        private string GetSliderStyle()
        {
            string paddingTop = "";
            string paddingLeft = "";
            if (User.IsInRole("Kiosk") == false)
            {
                paddingTop = " + var(--top-menu-height)";
                paddingLeft = " + var(--left-menu-width)";
            }
            // The slider is shifted left by the knob offset of the current value, so a value of 50
            // moves it 7.5rem left.
            return $"position:fixed;left: calc({Location.X}px - {(Group.Value / 10 * 1.5).ToString(CultureInfo.InvariantCulture)}rem{paddingLeft});top: calc({Location.Y}px - 1.5rem + 1px{paddingTop});";
        }

        /// <summary>
        /// Detaches from the group so it stops calling into this component after disposal.
        /// </summary>
        void IDisposable.Dispose()
        {
            // Group and timer are checked because they are set only by the parameters and
            // OnInitialized.
            if (Group != null)
            {
                Group.PowerChanged -= Group_PowerChanged;
            }
            if (timer != null)
            {
                timer.Elapsed -= Timer_Elapsed;
            }
        }

        #endregion
    }
}
