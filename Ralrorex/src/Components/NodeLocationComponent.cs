/*
 * Renders one node as an absolutely positioned marker on a scaled floor plan, and turns presses
 * and drags on that marker into node changes. A luxmeter node shows its reading, and any other
 * node shows a light, plug or climate marker, or a DALI marker with a numeric level. In edit mode
 * a drag moves the marker and its stored location. Outside edit mode a tap toggles power, and a
 * horizontal drag on a DALI node steps its level. OnInitialized subscribes to the node's events so
 * each change triggers a re-render on the component dispatcher, and Dispose removes the same
 * handlers.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using NLog;
using Ralrorex.Core;
using System;
using System.Drawing;

namespace Ralrorex.Components
{
    public class NodeLocationComponent : ComponentBase, IDisposable
    {
        /// <summary>
        /// Supplies both the node whose state is drawn and controlled and the stored location in
        /// unscaled floor-plan units, and it must be set before OnInitialized runs.
        /// </summary>
        [Parameter]
        public NodeLocation NodeLocationObject { get; set; }
        [Parameter]
        public PointF CenterPoint { get; set; }
        /// <summary>
        /// Multiplies the stored location to get pixels. The edit-mode drop divides by it, so a
        /// zero scale would turn the saved location into infinity or NaN.
        /// </summary>
        [Parameter]
        public float Scale { get; set; }
        [Parameter]
        public bool EditMode { get; set; }
        [Parameter]
        public bool ShowLabel { get; set; }

        private NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Set when the node raises PowerChanged and cleared on PowerLoaded. While it is set, a
        /// non-edit light is drawn grey with a wait cursor and its handlers only swallow events.
        /// </summary>
        private bool powerChanging = false;
        /// <summary>
        /// The level shown and edited locally for DALI nodes. It is copied from the node at start
        /// and on ValueChanged, stepped in tens by drags, and written back on release.
        /// </summary>
        private int value = 0;
        /// <summary>
        /// Records that a non-edit drag changed the local level during the current press. A release
        /// then sends the level instead of toggling power.
        /// </summary>
        private bool moved = false;
        /// <summary>
        /// Latest pointer position in screen pixels. Move handlers use it to compute the change
        /// since the previous event.
        /// </summary>
        private PointF mousePoint;
        /// <summary>
        /// Pointer position at press time. In edit mode it stays fixed until release, and in
        /// non-edit mode it is moved forward after each ten-unit level step.
        /// </summary>
        private PointF mousePointStart;
        /// <summary>
        /// Marker offset in pixels from CenterPoint, normally the stored location times Scale.
        /// Edit-mode moves shift it live, before the stored location is updated.
        /// </summary>
        private PointF drawLocation;
        /// <summary>
        /// True while a press is in progress. While it is set, the dragging variants of the markup
        /// are rendered and move events are acted on.
        /// </summary>
        private bool isMouseDown;
        private bool showName = false;

        /// <summary>
        /// Uses several cursor declarations because a browser keeps the last one it supports, so
        /// older engines fall back to their prefixed grab cursor.
        /// </summary>
        private const string GrabStyle = "background-color: lightgray; cursor: move; cursor: grab; cursor: -moz-grab; cursor: -webkit-grab;";
        /// <summary>
        /// Yellow glow for powered-on lights, repeated with vendor prefixes so older browsers also
        /// draw the shadow.
        /// </summary>
        private const string GlowStyle = "-webkit-box-shadow: 0px 0px 18px 22px yellow; -moz-box-shadow: 0px 0px 18px 22px yellow; box-shadow: 0px 0px 18px 22px yellow;";

        /// <summary>
        /// Chooses the luxmeter or the light markup on every render, based only on the node type.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            if (this.NodeLocationObject.Node.Type == NodeType.Ralrorex_Luxmeter)
            {
                BuildLuxTree(builder);
            }
            else
            {
                BuildLightTree(builder);
            }
        }

        /// <summary>
        /// Draws the luxmeter marker, positioned 50 px left and 20 px above the computed centre.
        /// Branches are checked in order: edit-mode drag, edit mode, powered and connected, then
        /// the dashed placeholder.
        /// </summary>
        private void BuildLuxTree(RenderTreeBuilder builder)
        {
            if (EditMode)
            {
                if (isMouseDown)
                {
                    // The overlay puts the node div inside a 250 px padding box. Left is
                    // GetLeft()-300+250 = GetLeft()-50 and top is GetTop()-270+250 = GetTop()-20,
                    // which matches the static position. Each CloseElement closes one of the two
                    // open elements.
                    OpenDragOverlay(builder, 0, 300, 270, 540, 570, false);
                    builder.OpenElement(20, "div");
                    builder.AddAttribute(21, "style", GrabStyle);
                    builder.AddAttribute(22, "class", "floorplan-lux");
                    AddNodeHandlers(builder, 23, true);
                    builder.AddMarkupContent(35, "<span>----</span>");
                    builder.CloseElement();
                    builder.CloseElement();
                    return;
                }
                // Edit mode always shows the name label in grey, whatever ShowLabel is.
                AddLabel(builder, 40, "black", "lightgray");
                builder.OpenElement(41, "div");
                builder.AddAttribute(42, "style", "top: " + (GetTop() - 20) + "px; left: " + (GetLeft() - 50) + "px; " + GrabStyle);
                builder.AddAttribute(43, "class", "floorplan-lux");
                AddNodeHandlers(builder, 44, true);
                builder.AddMarkupContent(56, "<span>----</span>");
                builder.CloseElement();
                return;
            }
            // A live reading is shown only when the node is both powered and connected. Otherwise
            // the final branch draws an orange placeholder.
            if (this.NodeLocationObject.Node.Power == PowerState.ON && this.NodeLocationObject.Node.Connected)
            {
                if (ShowLabel)
                {
                    AddLabel(builder, 60, "black", "yellow");
                }
                builder.OpenElement(61, "div");
                // Orange here means the meter is powered but not calibrated, and yellow means it
                // is calibrated.
                builder.AddAttribute(62, "style", "left: " + (GetLeft() - 50) + "px; top: " + (GetTop() - 20) + "px; background-color: " + (this.NodeLocationObject.Node.IsCalibrated ? "yellow" : "orange") + "; color: black; cursor: pointer;");
                builder.AddAttribute(63, "class", "floorplan-lux");
                AddNodeHandlers(builder, 64, true);
                builder.OpenElement(76, "span");
                builder.OpenElement(77, "span");
                // Readings above 2000 are capped in the display. For example, 2350 shows ">2000",
                // while 2000 itself is shown as the number.
                builder.AddContent(78, this.NodeLocationObject.Node.Value > 2000 ? ">2000" : NodeLocationObject.Node.Value);
                builder.CloseElement();
                builder.AddMarkupContent(79, "<span style=\"margin-left:0.2rem;\">lx</span>");
                builder.CloseElement();
                builder.CloseElement();
                return;
            }
            // Covers a luxmeter that is off or disconnected: no reading, only dashes.
            if (ShowLabel)
            {
                AddLabel(builder, 80, "black", "orange");
            }
            builder.OpenElement(81, "div");
            builder.AddAttribute(82, "style", "left: " + (GetLeft() - 50) + "px; top: " + (GetTop() - 20) + "px; background-color: orange; color: whitesmoke; cursor: pointer;");
            builder.AddAttribute(83, "class", "floorplan-lux");
            AddNodeHandlers(builder, 84, true);
            builder.AddMarkupContent(96, "<span>----</span>");
            builder.CloseElement();
        }

        /// <summary>
        /// Draws the light-type marker centred by a 25 px offset. Precedence is edit mode, pending
        /// power change, disconnected, powered on, then off. DALI bridges show the local level
        /// instead of an icon.
        /// </summary>
        private void BuildLightTree(RenderTreeBuilder builder)
        {
            // Both DALI bridge types take the numeric-level path, both here and in the release
            // handlers.
            bool isDali = this.NodeLocationObject.Node.Type == NodeType.Microrisc_DaliBridge || this.NodeLocationObject.Node.Type == NodeType.Ralrorex_DaliBridge;
            string left = (GetLeft() - 25) + "px";
            string top = (GetTop() - 25) + "px";

            if (EditMode)
            {
                if (isMouseDown)
                {
                    // As with the luxmeter, 275 px offsets minus 250 px padding put the node div
                    // at GetLeft()-25 and GetTop()-25. It passes false so release events reach
                    // only the node div.
                    OpenDragOverlay(builder, 100, 275, 275, 550, 550, false);
                    builder.OpenElement(120, "div");
                    builder.AddAttribute(121, "style", GrabStyle);
                    builder.AddAttribute(122, "class", "floorplan-light");
                    AddNodeHandlers(builder, 123, true);
                    AddDeviceIcon(builder, 135);
                    builder.CloseElement();
                    builder.CloseElement();
                    return;
                }
                AddLabel(builder, 140, "black", "lightgray");
                builder.OpenElement(141, "div");
                builder.AddAttribute(142, "style", "top: " + top + "; left: " + left + "; " + GrabStyle);
                builder.AddAttribute(143, "class", "floorplan-light");
                AddNodeHandlers(builder, 144, true);
                AddDeviceIcon(builder, 156);
                builder.CloseElement();
                return;
            }
            // A pending power change takes precedence over the connected and power state. Passing
            // false to AddNodeHandlers keeps stop-propagation and prevent-default but registers no
            // callbacks, so presses are ignored until PowerLoaded.
            if (powerChanging)
            {
                if (ShowLabel)
                {
                    AddLabel(builder, 160, "black", "lightgray");
                }
                builder.OpenElement(161, "div");
                builder.AddAttribute(162, "style", "left: " + left + "; top: " + top + "; background-color: lightgray; cursor:wait;");
                builder.AddAttribute(163, "class", "floorplan-light");
                AddNodeHandlers(builder, 164, false);
                if (isDali)
                {
                    builder.OpenElement(176, "span");
                    builder.AddContent(177, value);
                    builder.CloseElement();
                }
                else
                {
                    AddDeviceIcon(builder, 178);
                }
                builder.CloseElement();
                return;
            }
            // A disconnected node shows a warning icon but keeps active handlers. Release handlers
            // then skip the power toggle because Connected is false.
            if (!this.NodeLocationObject.Node.Connected)
            {
                if (ShowLabel)
                {
                    AddLabel(builder, 180, "black", "orange");
                }
                builder.OpenElement(181, "div");
                builder.AddAttribute(182, "style", "left: " + left + "; top: " + top + "; background-color: orange; cursor: pointer;");
                builder.AddAttribute(183, "class", "floorplan-light");
                AddNodeHandlers(builder, 184, true);
                AddIcon(builder, 196, "fas fa-exclamation");
                builder.CloseElement();
                return;
            }
            if (this.NodeLocationObject.Node.Power == PowerState.ON)
            {
                if (isDali)
                {
                    // During a non-edit press on a DALI node, the overlay captures moves so a
                    // horizontal drag can step the level. Its release handlers finish the press
                    // even when the pointer leaves the small marker.
                    if (isMouseDown)
                    {
                        // True adds mouseup and touchend to the overlay, so releasing anywhere in
                        // the 550 px area reaches the release handlers.
                        OpenDragOverlay(builder, 200, 275, 275, 550, 550, true);
                        builder.OpenElement(220, "div");
                        builder.AddAttribute(221, "style", "background-color: lime; color:black; cursor: pointer; " + GlowStyle);
                        builder.AddAttribute(222, "class", "floorplan-light");
                        AddNodeHandlers(builder, 223, true);
                        builder.OpenElement(235, "span");
                        builder.AddContent(236, value);
                        builder.CloseElement();
                        builder.CloseElement();
                        builder.CloseElement();
                        // The badge is emitted after both elements close, so it is a sibling of
                        // the overlay. Its z-index 1002 sits above the overlay's 1000.
                        AddValueBadge(builder, 240, "black", "lime");
                        return;
                    }
                    if (ShowLabel)
                    {
                        AddLabel(builder, 250, "black", "lime");
                    }
                    builder.OpenElement(251, "div");
                    builder.AddAttribute(252, "style", "left: " + left + "; top: " + top + "; background-color: lime; color:black; cursor: pointer; " + GlowStyle);
                    builder.AddAttribute(253, "class", "floorplan-light");
                    AddNodeHandlers(builder, 254, true);
                    builder.OpenElement(266, "span");
                    builder.AddContent(267, value);
                    builder.CloseElement();
                    builder.CloseElement();
                    return;
                }
                if (ShowLabel)
                {
                    AddLabel(builder, 270, "black", "lime");
                }
                Device device = this.NodeLocationObject.Node.ConnectedDevice;
                builder.OpenElement(271, "div");
                // Plugs and climate units are drawn without the glow, and every other device type
                // gets it.
                builder.AddAttribute(272, "style", "left: " + left + "; top: " + top + "; background-color: lime; color:yellow; text-shadow: -1px 0 black, 0 1px black, 1px 0 black, 0 -1px black; cursor: pointer; " + (device != Device.PLUG && device != Device.CLIMA ? GlowStyle : ""));
                builder.AddAttribute(273, "class", "floorplan-light");
                AddNodeHandlers(builder, 274, true);
                AddDeviceIcon(builder, 286);
                builder.CloseElement();
                return;
            }
            // Covers a connected DALI node that is off: same drag behaviour as the on state, in
            // orangered without the glow.
            if (isDali)
            {
                if (isMouseDown)
                {
                    OpenDragOverlay(builder, 300, 275, 275, 550, 550, true);
                    builder.OpenElement(320, "div");
                    builder.AddAttribute(321, "style", "background-color: orangered; color:whitesmoke; cursor: pointer;");
                    builder.AddAttribute(322, "class", "floorplan-light");
                    AddNodeHandlers(builder, 323, true);
                    builder.OpenElement(335, "span");
                    builder.AddContent(336, value);
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();
                    AddValueBadge(builder, 340, "whitesmoke", "orangered");
                    return;
                }
                if (ShowLabel)
                {
                    AddLabel(builder, 350, "whitesmoke", "orangered");
                }
                builder.OpenElement(351, "div");
                builder.AddAttribute(352, "style", "left: " + left + "; top: " + top + "; background-color: orangered; color: whitesmoke; cursor: pointer;");
                builder.AddAttribute(353, "class", "floorplan-light");
                AddNodeHandlers(builder, 354, true);
                builder.OpenElement(366, "span");
                builder.AddContent(367, value);
                builder.CloseElement();
                builder.CloseElement();
                return;
            }
            if (ShowLabel)
            {
                // Null text colour omits the colour rule, so the label inherits the surrounding
                // text colour.
                AddLabel(builder, 370, null, "orangered");
            }
            builder.OpenElement(371, "div");
            builder.AddAttribute(372, "style", "left: " + left + "; top: " + top + "; background-color: orangered; cursor: pointer;");
            builder.AddAttribute(373, "class", "floorplan-light");
            AddNodeHandlers(builder, 374, true);
            AddDeviceIcon(builder, 386);
            builder.CloseElement();
        }

        /// <summary>
        /// Draws the node name in a 200 px box centred horizontally and placed 60 px above the
        /// marker centre.
        /// </summary>
        private void AddLabel(RenderTreeBuilder builder, int seq, string textColor, string background)
        {
            // The region gives the nested elements their own sequence numbers 0–4, so they cannot
            // clash with the caller's numbers.
            builder.OpenRegion(seq);
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "style", "position: absolute; " + (textColor != null ? "color: " + textColor + "; " : "") + "top: " + (GetTop() - 60) + "px; left: " + (GetLeft() - 100) + "px; height: 30px; width: 200px; text-align: center;");
            builder.OpenElement(2, "span");
            builder.AddAttribute(3, "style", "background-color: " + background + "; border: 1px solid black; padding:3px;");
            builder.AddContent(4, this.NodeLocationObject.Node.Name);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseRegion();
        }

        /// <summary>
        /// Shows the local level as "- value +" in the same place as the name label, so it replaces
        /// the label while a DALI drag is active.
        /// </summary>
        private void AddValueBadge(RenderTreeBuilder builder, int seq, string textColor, string background)
        {
            builder.OpenRegion(seq);
            builder.OpenElement(0, "div");
            // The z-index 1002 keeps the badge above the drag overlay, which uses 1000.
            builder.AddAttribute(1, "style", "position:absolute; display:flex; color:" + textColor + "; top: " + (GetTop() - 60) + "px; left: " + (GetLeft() - 100) + "px; height: 30px; width: 200px; justify-content: center; z-index:1002;");
            builder.OpenElement(2, "span");
            builder.AddAttribute(3, "style", "align-self: center; background-color: " + background + "; padding: 3px; border: 2px solid black; border-radius: 3px;");
            builder.AddContent(4, "- " + value + " +");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseRegion();
        }

        /// <summary>
        /// Opens, but does not close, a large transparent div that catches move events during a
        /// press. Callers nest the node div inside it and then close both. It uses sequence numbers
        /// seq to seq+13, which is why callers start their next element at seq+20.
        /// </summary>
        private void OpenDragOverlay(RenderTreeBuilder builder, int seq, int leftOffset, int topOffset, int height, int width, bool withReleaseHandlers)
        {
            builder.OpenElement(seq, "div");
            // Width and height exclude the 250 px padding on each side, so a 550 px box covers
            // 1050 px around the marker.
            builder.AddAttribute(seq + 1, "style", "position:absolute; left: " + (GetLeft() - leftOffset) + "px; top: " + (GetTop() - topOffset) + "px; height: " + height + "px; width:" + width + "px; padding:250px; z-index: 1000;");
            if (withReleaseHandlers)
            {
                AddHandler<MouseEventArgs>(builder, seq + 2, "onmouseup", Node_OnMouseUp);
                AddHandler<TouchEventArgs>(builder, seq + 5, "ontouchend", Node_OnTouchEnd);
            }
            AddHandler<MouseEventArgs>(builder, seq + 8, "onmousemove", Node_OnMouseMove);
            AddHandler<TouchEventArgs>(builder, seq + 11, "ontouchmove", Node_OnTouchMove);
        }

        /// <summary>
        /// Registers press and release handlers in blocks of three numbers each (seq to seq+11).
        /// This is why callers skip 12 sequence numbers, for example 23 to 35.
        /// </summary>
        private void AddNodeHandlers(RenderTreeBuilder builder, int seq, bool active)
        {
            // When active is false, AddHandler still stops propagation and prevents default, so
            // the marker swallows the events without acting on them.
            AddHandler<MouseEventArgs>(builder, seq, "onmousedown", active ? Node_OnMouseDown : null);
            AddHandler<TouchEventArgs>(builder, seq + 3, "ontouchstart", active ? Node_OnTouchStart : null);
            AddHandler<MouseEventArgs>(builder, seq + 6, "onmouseup", active ? Node_OnMouseUp : null);
            AddHandler<TouchEventArgs>(builder, seq + 9, "ontouchend", active ? Node_OnTouchEnd : null);
        }

        /// <summary>
        /// Uses three sequence numbers: the callback itself, stop-propagation, then
        /// prevent-default. The last two are added even when the handler is null.
        /// </summary>
        private void AddHandler<T>(RenderTreeBuilder builder, int seq, string eventName, Action<T> handler)
        {
            if (handler != null)
            {
                builder.AddAttribute(seq, eventName, EventCallback.Factory.Create<T>(this, handler));
            }
            // Stop-propagation keeps presses from reaching floor-plan elements underneath.
            // Prevent-default stops the browser from selecting text or scrolling on touch.
            builder.AddEventStopPropagationAttribute(seq + 1, eventName, true);
            builder.AddEventPreventDefaultAttribute(seq + 2, eventName, true);
        }

        /// <summary>
        /// Picks the icon from the connected device: plug, snowflake for climate, or lightbulb for
        /// any other value.
        /// </summary>
        private void AddDeviceIcon(RenderTreeBuilder builder, int seq)
        {
            string iconName;
            switch (this.NodeLocationObject.Node.ConnectedDevice)
            {
                case Device.PLUG:
                    iconName = "fas fa-plug";
                    break;
                case Device.CLIMA:
                    iconName = "fas fa-snowflake";
                    break;
                default:
                    iconName = "fa-lightbulb";
                    break;
            }
            AddIcon(builder, seq, iconName);
        }

        private void AddIcon(RenderTreeBuilder builder, int seq, string iconName)
        {
            builder.OpenComponent<Blazorise.Icon>(seq);
            builder.AddAttribute(seq + 1, "Name", (object)iconName);
            builder.CloseComponent();
        }

        /// <summary>
        /// Runs once, before the first render. It copies the node's level into the local value and
        /// computes the pixel offset.
        /// </summary>
        protected override void OnInitialized()
        {
            value = NodeLocationObject.Node.Value;
            drawLocation = new PointF(this.NodeLocationObject.Location.X * this.Scale, this.NodeLocationObject.Location.Y * this.Scale);
            // Every subscription here has a matching removal in Dispose. Adding a new event needs
            // both, or the node would keep a reference to a disposed component.
            this.NodeLocationObject.Node.NameChanged += this.Node_NameChanged;
            this.NodeLocationObject.Node.DescriptionChanged += this.Node_DescriptionChanged;
            this.NodeLocationObject.Node.DeviceChanged += this.Node_DeviceChanged;
            this.NodeLocationObject.Node.ConnectedChanged += this.Node_Changed;
            this.NodeLocationObject.Node.ConnectedLoaded += this.Node_Changed;
            this.NodeLocationObject.Node.PowerChanged += this.Node_PowerChanged;
            this.NodeLocationObject.Node.PowerLoaded += this.Node_PowerLoaded;
            this.NodeLocationObject.Node.ValueChanged += this.Node_ValueChanged;
            this.NodeLocationObject.Node.ValueLoaded += this.Node_ValueLoaded;
            this.NodeLocationObject.LocationChanged += this.NodeLocation_LocationChanged;
        }

        /// <summary>
        /// Returns true when any group with Auto equal to 1 lists this node's Id. Clicks and
        /// releases then show a warning instead of changing the node.
        /// </summary>
        bool IsInAutoGroup()
        {
            foreach (Group group in this.controlPanel.Groups)
            {
                if (group.Auto == 1 && group.Nodes.FindIndex(n => n.Id == this.NodeLocationObject.Node.Id) >= 0) return true;
            }
            return false;
        }

        /// <summary>
        /// Recomputes the pixel offset when the parent passes new parameters, such as a changed
        /// Scale. This also throws away any unsaved edit-mode drag offset.
        /// </summary>
        protected override void OnParametersSet()
        {
            drawLocation = new PointF(this.NodeLocationObject.Location.X * this.Scale, this.NodeLocationObject.Location.Y * this.Scale);
            StateHasChanged();
        }

        string GetStyle()
        {
            if (this.NodeLocationObject.Node.Type == NodeType.Ralrorex_Luxmeter)
            {
                return "floorplan-lux";
            }
            else
            {
                return "floorplan-light";
            }
        }

        /// <summary>
        /// Rounds the summed float with Convert.ToInt32, which rounds halves to even. For example,
        /// 10.5 becomes 10 and 11.5 becomes 12.
        /// </summary>
        int GetTop()
        {
            return Convert.ToInt32(CenterPoint.Y + drawLocation.Y);
        }
        int GetLeft()
        {
            return Convert.ToInt32(CenterPoint.X + drawLocation.X);
        }

        /// <summary>
        /// Toggles power for a connected, non-luxmeter node that is not in an automatic group, then
        /// sends the node to the control panel.
        /// </summary>
        private void Node_OnClick(EventArgs e)
        {
            if (this.NodeLocationObject.Node.Type != NodeType.Ralrorex_Luxmeter)
            {
                if (IsInAutoGroup())
                {
                    this.notificationState.AddNotification("Tento prvek je automaticky řízen skupinou", JBlazor.NotificationStyle.Warning, 2000);
                    return;
                }
                if (this.NodeLocationObject.Node.Connected)
                {
                    if (this.NodeLocationObject.Node.Power == PowerState.ON)
                    {
                        this.NodeLocationObject.Node.Power = PowerState.OFF;
                    }
                    else
                    {
                        this.NodeLocationObject.Node.Power = PowerState.ON;
                    }
                    this.controlPanel.SetNodeHAL(this.NodeLocationObject.Node);
                }
            }
        }

        /// <summary>
        /// Only the primary button (Button 0) starts a press. Other buttons clear isMouseDown and
        /// leave the recorded points unchanged.
        /// </summary>
        private void Node_OnMouseDown(MouseEventArgs e)
        {
            isMouseDown = e.Button == 0;
            if (isMouseDown)
            {
                this.mousePoint = new PointF(Convert.ToSingle(e.ScreenX), Convert.ToSingle(e.ScreenY));
                this.mousePointStart = new PointF(mousePoint.X, mousePoint.Y);
            }
        }

        /// <summary>
        /// Touch has no button check: the first touch point always starts a press and sets both
        /// recorded positions.
        /// </summary>
        private void Node_OnTouchStart(TouchEventArgs e)
        {
            isMouseDown = true;
            if (isMouseDown)
            {
                this.mousePoint = new PointF(Convert.ToSingle(e.Touches[0].ScreenX), Convert.ToSingle(e.Touches[0].ScreenY));
                this.mousePointStart = new PointF(mousePoint.X, mousePoint.Y);
            }
        }
        private void Node_OnMouseUp(MouseEventArgs e)
        {
            // A release without a press does nothing. Only a primary-button release ends the press.
            // Another button's release leaves the press active and clears the moved flag.
            if (!isMouseDown)
            {
                return;
            }
            isMouseDown = isMouseDown ? e.Button != 0 : isMouseDown;
            if (isMouseDown == true)
            {
                moved = false;
                return;
            }
            // The drop adds the unscaled drag distance to the stored location. With Scale 2, a
            // start X of 100 and a last X of 160, Location.X grows by (160-100)/2 = 30.
            if (EditMode)
            {
                this.NodeLocationObject.Location = new PointF(Convert.ToSingle(this.NodeLocationObject.Location.X - ((mousePointStart.X - this.mousePoint.X) / Scale)), Convert.ToSingle(this.NodeLocationObject.Location.Y - ((mousePointStart.Y - this.mousePoint.Y) / Scale)));
            }
            else if (this.NodeLocationObject.Node.Type == NodeType.Microrisc_DaliBridge || this.NodeLocationObject.Node.Type == NodeType.Ralrorex_DaliBridge)
            {
                if (IsInAutoGroup())
                {
                    this.notificationState.AddNotification("Tento prvek je automaticky řízen skupinou", JBlazor.NotificationStyle.Warning, 2000);
                }
                else if (this.NodeLocationObject.Node.Connected)
                {
                    // With the level unchanged and no drag step, the release counts as a tap and
                    // toggles power. Otherwise the new level is stored on the node and sent only
                    // while the node is on.
                    if (this.NodeLocationObject.Node.Value == value && !moved)
                    {
                        if (this.NodeLocationObject.Node.Power == PowerState.ON)
                        {
                            this.NodeLocationObject.Node.Power = PowerState.OFF;
                        }
                        else
                        {
                            this.NodeLocationObject.Node.Power = PowerState.ON;
                        }
                        this.controlPanel.SetNodeHAL(this.NodeLocationObject.Node);
                    }
                    else
                    {
                        this.NodeLocationObject.Node.Value = value;
                        if (this.NodeLocationObject.Node.Power == PowerState.ON)
                        {
                            this.controlPanel.SetNodeHAL(this.NodeLocationObject.Node);
                        }
                    }
                }
            }
            else if (this.NodeLocationObject.Node.Type != NodeType.Ralrorex_Luxmeter)
            {
                if (IsInAutoGroup())
                {
                    this.notificationState.AddNotification("Tento prvek je automaticky řízen skupinou", JBlazor.NotificationStyle.Warning, 2000);
                }
                else if (this.NodeLocationObject.Node.Connected)
                {
                    if (this.NodeLocationObject.Node.Power == PowerState.ON)
                    {
                        this.NodeLocationObject.Node.Power = PowerState.OFF;
                    }
                    else
                    {
                        this.NodeLocationObject.Node.Power = PowerState.ON;
                    }
                    this.controlPanel.SetNodeHAL(this.NodeLocationObject.Node);
                }

            }
            moved = false;
        }

        /// <summary>
        /// Works like the mouse release, but with no button check and no early return. Any touch
        /// end clears the press and acts, even without a prior touchstart.
        /// </summary>
        private void Node_OnTouchEnd(TouchEventArgs e)
        {
            isMouseDown = false;
            if (EditMode)
            {
                this.NodeLocationObject.Location = new PointF(Convert.ToSingle(this.NodeLocationObject.Location.X - ((mousePointStart.X - this.mousePoint.X) / Scale)), Convert.ToSingle(this.NodeLocationObject.Location.Y - ((mousePointStart.Y - this.mousePoint.Y) / Scale)));
            }
            else if (this.NodeLocationObject.Node.Type == NodeType.Microrisc_DaliBridge || this.NodeLocationObject.Node.Type == NodeType.Ralrorex_DaliBridge)
            {
                if (IsInAutoGroup())
                {
                    this.notificationState.AddNotification("Tento prvek je automaticky řízen skupinou", JBlazor.NotificationStyle.Warning, 2000);
                }
                else if (this.NodeLocationObject.Node.Connected)
                {
                    if (this.NodeLocationObject.Node.Value == value && !moved)
                    {
                        if (this.NodeLocationObject.Node.Power == PowerState.ON)
                        {
                            this.NodeLocationObject.Node.Power = PowerState.OFF;
                        }
                        else
                        {
                            this.NodeLocationObject.Node.Power = PowerState.ON;
                        }
                        this.controlPanel.SetNodeHAL(this.NodeLocationObject.Node);
                    }
                    else
                    {
                        this.NodeLocationObject.Node.Value = value;
                        if (this.NodeLocationObject.Node.Power == PowerState.ON)
                        {
                            this.controlPanel.SetNodeHAL(this.NodeLocationObject.Node);
                        }
                    }
                }
            }
            else if (this.NodeLocationObject.Node.Type != NodeType.Ralrorex_Luxmeter)
            {
                if (IsInAutoGroup())
                {
                    this.notificationState.AddNotification("Tento prvek je automaticky řízen skupinou", JBlazor.NotificationStyle.Warning, 2000);
                }
                else if (this.NodeLocationObject.Node.Connected)
                {
                    if (this.NodeLocationObject.Node.Power == PowerState.ON)
                    {
                        this.NodeLocationObject.Node.Power = PowerState.OFF;
                    }
                    else
                    {
                        this.NodeLocationObject.Node.Power = PowerState.ON;
                    }
                    this.controlPanel.SetNodeHAL(this.NodeLocationObject.Node);
                }

            }
            moved = false;
        }

        /// <summary>
        /// Acts only during a press. In edit mode it shifts the marker live, and otherwise it steps
        /// a DALI level. It then saves the position and re-renders through InvokeAsync.
        /// </summary>
        private void Node_OnMouseMove(MouseEventArgs e)
        {
            if (isMouseDown)

            {
                if (EditMode)
                {
                    // Adds the movement since the previous event. For example, a drawLocation.X of
                    // 40, a previous X of 200 and a current X of 215 give 55.
                    drawLocation = new PointF(Convert.ToSingle(drawLocation.X - (this.mousePoint.X - e.ScreenX)), Convert.ToSingle(drawLocation.Y - (this.mousePoint.Y - e.ScreenY)));
                }
                else
                {
                    // Compares the press point with the previous event's position, not the current
                    // one. A step fires only after more than 10 px of horizontal travel.
                    if (Math.Abs(mousePointStart.X - mousePoint.X) > 10)
                    {
                        // Dragging right raises the level and dragging left lowers it, by 10 per
                        // step, clamped to 10–100. For example, a start of 100, a previous X of
                        // 112 and a level of 50 give Sign(-12) = -1, so the level becomes 60.
                        value = Math.Max(10, Math.Min(100, value - Math.Sign(mousePointStart.X - mousePoint.X) * 10));
                        // Moving the reference point to the current position means the next step
                        // needs another 10 px or more of travel.
                        this.mousePointStart = new PointF(Convert.ToSingle(e.ScreenX), Convert.ToSingle(e.ScreenY));
                        moved = true;
                    }
                }
                this.mousePoint = new PointF(Convert.ToSingle(e.ScreenX), Convert.ToSingle(e.ScreenY));
                InvokeAsync(() =>
                {
                    StateHasChanged();
                });

            }
        }
        /// <summary>
        /// Touch version of the move handler, using the first touch point with the same edit-mode
        /// and level-step logic.
        /// </summary>
        private void Node_OnTouchMove(TouchEventArgs e)
        {
            if (isMouseDown)

            {
                if (EditMode)
                {
                    drawLocation = new PointF(Convert.ToSingle(drawLocation.X - (this.mousePoint.X - e.Touches[0].ScreenX)), Convert.ToSingle(drawLocation.Y - (this.mousePoint.Y - e.Touches[0].ScreenY)));
                }
                else
                {
                    if (Math.Abs(mousePointStart.X - mousePoint.X) > 10)
                    {
                        value = Math.Max(10, Math.Min(100, value - Math.Sign(mousePointStart.X - mousePoint.X) * 10));
                        this.mousePointStart = new PointF(Convert.ToSingle(e.Touches[0].ScreenX), Convert.ToSingle(e.Touches[0].ScreenY));
                        moved = true;
                    }
                }
                this.mousePoint = new PointF(Convert.ToSingle(e.Touches[0].ScreenX), Convert.ToSingle(e.Touches[0].ScreenY));
                InvokeAsync(() =>
                {
                    StateHasChanged();
                });

            }
        }
        /// <summary>
        /// Writes the local level to the node only when it differs, and sends it to the control
        /// panel only while the node is on.
        /// </summary>
        private void OnValueChanged()
        {
            if (value != this.NodeLocationObject.Node.Value)
            {
                this.NodeLocationObject.Node.Value = value;
                if (this.NodeLocationObject.Node.Power == PowerState.ON)
                {
                    this.controlPanel.SetNodeHAL(this.NodeLocationObject.Node);
                }

            }

        }

        /// <summary>
        /// Handles both ConnectedChanged and ConnectedLoaded. InvokeAsync runs the re-render on the
        /// component's dispatcher whatever thread raises the event, and any exception from
        /// StateHasChanged is discarded.
        /// </summary>
        private void Node_Changed(Node sender)
        {

            InvokeAsync(() =>
            {
                try
                {
                    StateHasChanged();
                }
                catch { }
            });

        }

        private void Node_NameChanged(Node sender)
        {
            InvokeAsync(() =>
            {
                try
                {
                    StateHasChanged();
                }
                catch { }
            });

        }
        private void Node_DescriptionChanged(Node sender)
        {
            InvokeAsync(() =>
            {
                try
                {
                    StateHasChanged();
                }
                catch { }
            });
        }
        private void Node_DeviceChanged(Node sender)
        {
            InvokeAsync(() =>
            {
                try
                {

                    StateHasChanged();

                }
                catch { }
            });

        }

        /// <summary>
        /// Marks a power change as pending so the light renders in the grey wait state until
        /// PowerLoaded clears the flag.
        /// </summary>
        private void Node_PowerChanged(Node sender)
        {
            powerChanging = true;
            InvokeAsync(() =>
            {
                try
                {

                    StateHasChanged();

                }
                catch { }
            });

        }

        /// <summary>
        /// Overwrites the local level with the node's value, which discards any level a drag has
        /// stepped but not yet released.
        /// </summary>
        private void Node_ValueChanged(Node sender)
        {
            value = this.NodeLocationObject.Node.Value;
            InvokeAsync(() =>
            {
                try
                {

                    StateHasChanged();

                }
                catch { }
            });

        }

        private void Node_ValueLoaded(Node sender)
        {
            InvokeAsync(() =>
            {
                try
                {

                    StateHasChanged();
                }
                catch { }

            });

        }

        /// <summary>
        /// Clears the pending flag set by PowerChanged, so the marker returns to its normal
        /// power-state colours and handlers.
        /// </summary>
        private void Node_PowerLoaded(Node sender)
        {
            powerChanging = false;
            InvokeAsync(() =>
            {
                try
                {
                    StateHasChanged();

                }
                catch { }


            });

        }
        /// <summary>
        /// Recomputes the pixel offset from the new stored location, replacing any live drag
        /// offset, and then re-renders.
        /// </summary>
        private void NodeLocation_LocationChanged(object sender, EventArgs e)
        {
            drawLocation = new PointF(this.NodeLocationObject.Location.X * Scale, this.NodeLocationObject.Location.Y * Scale);
            InvokeAsync(() =>
           {
               try
               {

                   StateHasChanged();
               }
               catch { }

           });
        }

        /// <summary>
        /// Removes the same handlers OnInitialized added, but only when the node is non-null.
        /// </summary>
        void IDisposable.Dispose()
        {
            if (this.NodeLocationObject.Node != null)
            {
                this.NodeLocationObject.Node.NameChanged -= this.Node_NameChanged;
                this.NodeLocationObject.Node.DescriptionChanged -= this.Node_DescriptionChanged;
                this.NodeLocationObject.Node.DeviceChanged -= this.Node_DeviceChanged;
                this.NodeLocationObject.Node.ConnectedChanged -= this.Node_Changed;
                this.NodeLocationObject.Node.ConnectedLoaded -= this.Node_Changed;
                this.NodeLocationObject.Node.PowerChanged -= this.Node_PowerChanged;
                this.NodeLocationObject.Node.PowerLoaded -= this.Node_PowerLoaded;
                this.NodeLocationObject.Node.ValueChanged -= this.Node_ValueChanged;
                this.NodeLocationObject.Node.ValueLoaded -= this.Node_ValueLoaded;
                this.NodeLocationObject.LocationChanged -= this.NodeLocation_LocationChanged;
            }
        }
        /// <summary>
        /// Injected services: notificationState shows the automatic-group warning, and controlPanel
        /// provides Groups and receives node changes through SetNodeHAL.
        /// </summary>
        [Inject]
        private JBlazor.NotificationState notificationState { get; set; }
        [Inject]
        private ControlPanel controlPanel { get; set; }
    }
}
