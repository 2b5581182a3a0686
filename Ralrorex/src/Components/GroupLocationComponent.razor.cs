/*
 * Renders one group as a positioned marker on a scaled floorplan and turns mouse and touch
 * gestures on it into moves, power switches and value changes. The marker's screen position is
 * CenterPoint plus drawLocation, where drawLocation is the group's Location multiplied by Scale;
 * OnInitialized, OnParametersSet and the LocationChanged handler recompute it. The render chooses
 * among three layouts in order: EditMode, then Group.ContainsDali, then a plain on/off pair. The
 * first two layouts switch to a large capturing overlay while isMouseDown is true. Press handlers
 * set isMouseDown and mouseDownButtonOn, move handlers update drawLocation or the local value, and
 * release handlers commit the result to the GroupLocation, the Group or the injected ControlPanel
 * before clearing the flags. Group events raised outside the render cycle are marshalled back with
 * InvokeAsync, and Dispose removes the three subscriptions made in OnInitialized.
 */
using Blazorise;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using NLog;
using Ralrorex.Core;
using System;
using System.Collections.Concurrent;
using System.Drawing;
using System.Linq;
using Icon = Blazorise.Icon;

namespace Ralrorex.Components
{
    /// <summary>
    /// Implements IDisposable so the Blazor renderer calls Dispose when the component leaves the
    /// tree, which is where the event subscriptions are removed.
    /// </summary>
    public class GroupLocationComponent : ComponentBase, IDisposable
    {
        /// <summary>
        /// Its Group is read for Name, Value and ContainsDali and has Value and Power written by
        /// the release handlers; its Location is overwritten when an edit-mode drag ends.
        /// </summary>
        [Parameter] public GroupLocation GroupLocationObject { get; set; }
        /// <summary>
        /// Pixel offset added to every drawn position; it is not multiplied by Scale.
        /// </summary>
        [Parameter] public PointF CenterPoint { get; set; }
        /// <summary>
        /// Pixels per Location unit. Location is multiplied by it for drawing, and pixel drag
        /// deltas are divided by it before being stored, so a zero Scale turns a drop into infinite
        /// or NaN coordinates.
        /// </summary>
        [Parameter] public float Scale { get; set; }
        /// <summary>
        /// When true, the marker is only a draggable label and offers no power or value actions.
        /// </summary>
        [Parameter] public bool EditMode { get; set; }
        /// <summary>
        /// Receives SetPowerGroup right after the Group's Power property is assigned.
        /// </summary>
        [Inject] private ControlPanel controlPanel { get; set; }

        /// <summary>
        /// On button for the value-carrying layout, which shows the number instead of an icon; it
        /// differs from PlainOnButtonStyle only in top padding and text colour.
        /// </summary>
        private const string OnButtonStyle = "\r\n cursor:pointer;\r\n  float:left;\r\n  width: 51px;\r\n  height: 35px;\r\n  margin-left:10px;\r\n  margin-right:5px;\r\n  padding: 1px 0px 5px 0px;\r\n  border-style: solid;\r\n  border-width: 4px;\r\n  border-color: black;\r\n  border-radius: 10px;\r\n  background-color: lime;\r\n  color: black;\r\n  text-shadow: -1px 0 black, 0 1px black, 1px 0 black, 0 -1px black;\r\n  text-align: center;";
        private const string PlainOnButtonStyle = "\r\n cursor:pointer;\r\n  float:left;\r\n  width: 51px;\r\n  height: 35px;\r\n  margin-left:10px;\r\n  margin-right:5px;\r\n  padding: 2px 0px 5px 0px;\r\n  border-style: solid;\r\n  border-width: 4px;\r\n  border-color: black;\r\n  border-radius: 10px;\r\n  background-color: lime;\r\n  color: yellow;\r\n  text-shadow: -1px 0 black, 0 1px black, 1px 0 black, 0 -1px black;\r\n  text-align: center;";
        private const string OffButtonStyle = "\r\n cursor:pointer;\r\n float: left;\r\n  width: 51px;\r\n  height: 35px;\r\n  margin-left: 5px;\r\n  margin-right: 10px;\r\n  padding: 2px 0px 5px 0px;\r\n  border-style: solid;\r\n  border-width: 4px;\r\n  border-color: black;\r\n  border-radius: 10px;\r\n  background-color: orangered;\r\n  color: whitesmoke;\r\n  text-align: center;\r\n";
        private const string ValueStyle = "vertical-align: middle; font-size: 1.25rem; line-height: 1.5rem;";
        private const string ButtonRowStyle = "position:absolute; bottom: 7px;";
        /// <summary>
        /// Font Awesome class name passed to the Blazorise Icon component's Name parameter.
        /// </summary>
        private const string PowerIcon = "fas fa-power-off";

        /// <summary>
        /// Local copy of Group.Value shown on the on button. Drags change it here first, and it is
        /// written back to the Group only on release, so the Group sees at most one assignment per
        /// gesture. Only the move handlers clamp it, to the range 10..100.
        /// </summary>
        private int value;
        /// <summary>
        /// Set once a drag has changed value. It forces the commit on release even when value has
        /// returned to the Group's value.
        /// </summary>
        private bool moved;
        /// <summary>
        /// True between a press and its release. It selects the overlay layout in BuildRenderTree
        /// and gates both move handlers.
        /// </summary>
        private bool isMouseDown;
        /// <summary>
        /// True while the press began on the value-carrying on button. It enables value dragging
        /// and the floating "- value +" readout, and it makes a release on the off button commit
        /// value instead of switching the group off.
        /// </summary>
        private bool mouseDownButtonOn;
        /// <summary>
        /// Screen position from the latest press or move event. The release handlers use it as the
        /// drop point.
        /// </summary>
        private PointF mousePoint;
        /// <summary>
        /// Reference point for deltas. It holds the press position for drags and is reset after
        /// each 10-step value change and after each drop.
        /// </summary>
        private PointF mousePointStart;
        /// <summary>
        /// Pixel offset of the marker from CenterPoint. It equals Location times Scale except
        /// during an edit-mode drag, when it follows the pointer directly.
        /// </summary>
        private PointF drawLocation;
        private readonly Logger logger = LogManager.GetCurrentClassLogger();
        private bool showName = false;

        /// <summary>
        /// Hand-written render tree. Every sequence number is a fixed literal unique to its call
        /// site, so the diff can match frames between renders. AddMouseEvent and AddTouchEvent each
        /// consume three numbers, which is why the literals skip by three after them. Any new frame
        /// needs its own unused literal, not a computed one.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // Edit layout: a grey label only, which is dragged as a whole.
            if (EditMode)
            {
                // While a press is active, the marker is wrapped in a 640 by 600 pixel overlay
                // placed around it at z-index 1000, so move events keep arriving after the pointer
                // leaves the small marker.
                if (isMouseDown)
                {
                    builder.OpenElement(0, "div");
                    builder.AddAttribute(1, "style", "position:absolute;\r\n            left: " + (GetLeft() - 320).ToString() + "px;\r\n            top: " + (GetTop() - 300).ToString() + "px;\r\n            height: 600px;\r\n            width:640px;\r\n            padding:250px;\r\n            z-index: 1000;");
                    // In this layout the move handlers sit on the overlay and the release handlers
                    // sit only on the inner marker.
                    AddMouseEvent(builder, 2, "onmousemove", Group_OnMouseMove);
                    AddTouchEvent(builder, 5, "ontouchmove", Group_OnTouchMove);
                    builder.OpenElement(8, "div");
                    builder.AddAttribute(9, "style", "background-color: lightgray;\r\n             color: whitesmoke;\r\n             cursor: pointer;");
                    builder.AddAttribute(10, "class", "floorplan-group");
                    AddMouseEvent(builder, 11, "onmousedown", Group_OnMouseDown);
                    AddTouchEvent(builder, 14, "ontouchstart", Group_OnTouchStart);
                    AddMouseEvent(builder, 17, "onmouseup", Group_OnMouseUp);
                    AddTouchEvent(builder, 20, "ontouchend", Group_OnTouchEnd);
                    builder.OpenElement(23, "div");
                    builder.AddAttribute(24, "class", "floorplan-group-label");
                    builder.AddContent(25, GroupLocationObject.Group.Name);
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();
                }
                else
                {
                    // Resting position: the box is drawn 70px left of and 50px above the computed
                    // point.
                    builder.OpenElement(26, "div");
                    builder.AddAttribute(27, "style", "left: " + (GetLeft() - 70).ToString() + "px;\r\n             top: " + (GetTop() - 50).ToString() + "px;\r\n             background-color: lightgray;\r\n             color: whitesmoke;\r\n             cursor: pointer;");
                    builder.AddAttribute(28, "class", "floorplan-group");
                    AddMouseEvent(builder, 29, "onmousedown", Group_OnMouseDown);
                    AddTouchEvent(builder, 32, "ontouchstart", Group_OnTouchStart);
                    AddMouseEvent(builder, 35, "onmouseup", Group_OnMouseUp);
                    AddTouchEvent(builder, 38, "ontouchend", Group_OnTouchEnd);
                    builder.OpenElement(41, "div");
                    builder.AddAttribute(42, "class", "floorplan-group-label");
                    builder.AddContent(43, GroupLocationObject.Group.Name);
                    builder.CloseElement();
                    builder.CloseElement();
                }
            }
            else if (GroupLocationObject.Group.ContainsDali)
            {
                // Value layout while pressed. The overlay here also has release handlers, so
                // letting go anywhere over it ends the gesture through Group_OnMouseUp or
                // Group_OnTouchEnd.
                if (isMouseDown)
                {
                    builder.OpenElement(44, "div");
                    builder.AddAttribute(45, "style", "position:absolute;\r\n            left: " + (GetLeft() - 320).ToString() + "px;\r\n            top: " + (GetTop() - 300).ToString() + "px;\r\n            height: 600px;\r\n            width:640px;\r\n            padding:250px;\r\n            cursor:pointer;\r\n            z-index: 1000;");
                    AddMouseEvent(builder, 46, "onmouseup", Group_OnMouseUp);
                    AddTouchEvent(builder, 49, "ontouchend", Group_OnTouchEnd);
                    AddMouseEvent(builder, 52, "onmousemove", Group_OnMouseMove);
                    AddTouchEvent(builder, 55, "ontouchmove", Group_OnTouchMove);
                    builder.OpenElement(58, "div");
                    builder.AddAttribute(59, "style", "background-color: #0095d4;\r\n             color: whitesmoke;\r\n             cursor:pointer;\r\n             ");
                    builder.AddAttribute(60, "class", "floorplan-group");
                    AddMouseEvent(builder, 61, "onmousedown", Group_OnMouseDown);
                    AddTouchEvent(builder, 64, "ontouchstart", Group_OnTouchStart);
                    AddMouseEvent(builder, 67, "onmouseup", Group_OnMouseUp);
                    AddTouchEvent(builder, 70, "ontouchend", Group_OnTouchEnd);
                    builder.OpenElement(73, "div");
                    builder.AddAttribute(74, "class", "floorplan-group-label");
                    builder.AddContent(75, GroupLocationObject.Group.Name);
                    builder.CloseElement();
                    builder.AddMarkupContent(76, "\r\n     ");
                    builder.OpenElement(77, "div");
                    builder.AddAttribute(78, "style", ButtonRowStyle);
                    builder.OpenElement(79, "div");
                    builder.AddAttribute(80, "style", OnButtonStyle);
                    // Pressing this on button sets mouseDownButtonOn, which arms horizontal value
                    // dragging; releasing over it still switches the group on.
                    AddMouseEvent(builder, 81, "onmousedown", GroupButtonOn_OnMouseDown);
                    AddTouchEvent(builder, 84, "ontouchstart", GroupButtonOn_OnTouchStart);
                    AddMouseEvent(builder, 87, "onmouseup", GroupOn_OnMouseUp);
                    AddTouchEvent(builder, 90, "ontouchend", GroupOn_OnTouchEnd);
                    builder.OpenElement(93, "div");
                    builder.AddAttribute(94, "style", ValueStyle);
                    // Shows the local value, so drag steps appear before they are committed to the
                    // Group.
                    builder.AddContent(95, value);
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(96, "\r\n      ");
                    builder.OpenElement(97, "div");
                    builder.AddAttribute(98, "style", OffButtonStyle);
                    // The off button uses the generic press handler, so pressing here never arms
                    // value dragging.
                    AddMouseEvent(builder, 99, "onmousedown", GroupButton_OnMouseDown);
                    AddTouchEvent(builder, 102, "ontouchstart", GroupButton_OnTouchStart);
                    AddMouseEvent(builder, 105, "onmouseup", GroupOff_OnMouseUp);
                    AddTouchEvent(builder, 108, "ontouchend", GroupOff_OnTouchEnd);
                    builder.OpenComponent<Icon>(111);
                    builder.AddAttribute(112, "Name", (object)PowerIcon);
                    builder.CloseComponent();
                    builder.CloseElement();
                    // The clearing div ends the float of the two buttons so the row keeps its
                    // height.
                    builder.AddMarkupContent(113, "\r\n      <div style=\"clear:both;\"></div>");
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();
                    // Readout floating 35px above the marker at z-index 1002, shown only while a
                    // drag that started on the on button is in progress.
                    if (mouseDownButtonOn)
                    {
                        builder.OpenElement(114, "div");
                        builder.AddAttribute(115, "style", "position:absolute;\r\n                display:flex;                \r\n                  color:black;\r\n                  top: " + (GetTop() - 35).ToString() + "px;\r\n                  left: " + (GetLeft() - 130).ToString() + "px;\r\n                  height: 30px;\r\n                  width: 200px;\r\n                  justify-content: center;\r\n                  z-index:1002;\r\n                  ");
                        builder.OpenElement(116, "span");
                        builder.AddAttribute(117, "style", "align-self: center;\r\n                    background-color: lime;\r\n                    padding: 3px;\r\n                    border: 2px solid black;\r\n                    border-radius: 3px;");
                        builder.AddMarkupContent(118, "\r\n      - ");
                        builder.AddContent(119, value);
                        builder.AddMarkupContent(120, " +\r\n     ");
                        builder.CloseElement();
                        builder.CloseElement();
                    }
                }
                else
                {
                    // Value layout at rest: the same marker and buttons without the overlay. A
                    // press on any part sets isMouseDown, and the next render switches to the
                    // overlay layout.
                    builder.OpenElement(121, "div");
                    builder.AddAttribute(122, "style", "left: " + (GetLeft() - 70).ToString() + "px;\r\n             top: " + (GetTop() - 50).ToString() + "px;\r\n             background-color: #0095d4;\r\n             color: whitesmoke;\r\n             ");
                    builder.AddAttribute(123, "class", "floorplan-group");
                    AddMouseEvent(builder, 124, "onmousedown", Group_OnMouseDown);
                    AddTouchEvent(builder, 127, "ontouchstart", Group_OnTouchStart);
                    AddMouseEvent(builder, 130, "onmouseup", Group_OnMouseUp);
                    AddTouchEvent(builder, 133, "ontouchend", Group_OnTouchEnd);
                    builder.OpenElement(136, "div");
                    builder.AddAttribute(137, "class", "floorplan-group-label");
                    builder.AddContent(138, GroupLocationObject.Group.Name);
                    builder.CloseElement();
                    builder.AddMarkupContent(139, "\r\n    ");
                    builder.OpenElement(140, "div");
                    builder.AddAttribute(141, "style", ButtonRowStyle);
                    builder.OpenElement(142, "div");
                    builder.AddAttribute(143, "style", OnButtonStyle);
                    AddMouseEvent(builder, 144, "onmousedown", GroupButtonOn_OnMouseDown);
                    AddTouchEvent(builder, 147, "ontouchstart", GroupButtonOn_OnTouchStart);
                    AddMouseEvent(builder, 150, "onmouseup", GroupOn_OnMouseUp);
                    AddTouchEvent(builder, 153, "ontouchend", GroupOn_OnTouchEnd);
                    builder.OpenElement(156, "div");
                    builder.AddAttribute(157, "style", ValueStyle);
                    builder.AddContent(158, value);
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(159, "\r\n     ");
                    builder.OpenElement(160, "div");
                    builder.AddAttribute(161, "style", OffButtonStyle);
                    AddMouseEvent(builder, 162, "onmousedown", GroupButton_OnMouseDown);
                    AddTouchEvent(builder, 165, "ontouchstart", GroupButton_OnTouchStart);
                    AddMouseEvent(builder, 168, "onmouseup", GroupOff_OnMouseUp);
                    AddTouchEvent(builder, 171, "ontouchend", GroupOff_OnTouchEnd);
                    builder.OpenComponent<Icon>(174);
                    builder.AddAttribute(175, "Name", (object)PowerIcon);
                    builder.CloseComponent();
                    builder.CloseElement();
                    builder.AddMarkupContent(176, "\r\n     <div style=\"clear:both;\"></div>");
                    builder.CloseElement();
                    builder.CloseElement();
                }
            }
            else
            {
                // Plain layout: on and off icon buttons with no value and no overlay. The marker
                // itself has no press handlers, so it cannot be dragged.
                builder.OpenElement(177, "div");
                builder.AddAttribute(178, "style", "left: " + (GetLeft() - 70).ToString() + "px;\r\n             top: " + (GetTop() - 50).ToString() + "px;\r\n             background-color: #0095d4;\r\n             color: whitesmoke;\r\n             ");
                builder.AddAttribute(179, "class", "floorplan-group");
                builder.OpenElement(180, "div");
                builder.AddAttribute(181, "class", "floorplan-group-label");
                builder.AddContent(182, GroupLocationObject.Group.Name);
                builder.CloseElement();
                builder.AddMarkupContent(183, "\r\n   ");
                builder.OpenElement(184, "div");
                builder.AddAttribute(185, "style", ButtonRowStyle);
                builder.OpenElement(186, "div");
                builder.AddAttribute(187, "style", PlainOnButtonStyle);
                // The on button here uses the generic press handler, so mouseDownButtonOn stays
                // false and a release over the off button always switches the group off.
                AddMouseEvent(builder, 188, "onmousedown", GroupButton_OnMouseDown);
                AddTouchEvent(builder, 191, "ontouchstart", GroupButton_OnTouchStart);
                AddMouseEvent(builder, 194, "onmouseup", GroupOn_OnMouseUp);
                AddTouchEvent(builder, 197, "ontouchend", GroupOn_OnTouchEnd);
                builder.OpenComponent<Icon>(200);
                builder.AddAttribute(201, "Name", (object)PowerIcon);
                builder.CloseComponent();
                builder.CloseElement();
                builder.AddMarkupContent(202, "\r\n    ");
                builder.OpenElement(203, "div");
                builder.AddAttribute(204, "style", OffButtonStyle);
                AddMouseEvent(builder, 205, "onmousedown", GroupButton_OnMouseDown);
                AddTouchEvent(builder, 208, "ontouchstart", GroupButton_OnTouchStart);
                AddMouseEvent(builder, 211, "onmouseup", GroupOff_OnMouseUp);
                AddTouchEvent(builder, 214, "ontouchend", GroupOff_OnTouchEnd);
                builder.OpenComponent<Icon>(217);
                builder.AddAttribute(218, "Name", (object)PowerIcon);
                builder.CloseComponent();
                builder.CloseElement();
                builder.AddMarkupContent(219, "\r\n    <div style=\"clear:both;\"></div>");
                builder.CloseElement();
                builder.CloseElement();
            }
        }

        /// <summary>
        /// Attaches a mouse handler together with stopPropagation and preventDefault for the same
        /// event, using sequence, sequence+1 and sequence+2. This keeps an outer element's handler
        /// for that event from also firing and suppresses browser defaults such as text selection.
        /// </summary>
        private void AddMouseEvent(RenderTreeBuilder builder, int sequence, string eventName, Action<MouseEventArgs> handler)
        {
            builder.AddAttribute(sequence, eventName, EventCallback.Factory.Create<MouseEventArgs>(this, handler));
            builder.AddEventStopPropagationAttribute(sequence + 1, eventName, true);
            builder.AddEventPreventDefaultAttribute(sequence + 2, eventName, true);
        }

        /// <summary>
        /// Touch counterpart of AddMouseEvent with the same three-number use. Here preventDefault
        /// keeps browser touch handling such as scrolling out of the gesture.
        /// </summary>
        private void AddTouchEvent(RenderTreeBuilder builder, int sequence, string eventName, Action<TouchEventArgs> handler)
        {
            builder.AddAttribute(sequence, eventName, EventCallback.Factory.Create<TouchEventArgs>(this, handler));
            builder.AddEventStopPropagationAttribute(sequence + 1, eventName, true);
            builder.AddEventPreventDefaultAttribute(sequence + 2, eventName, true);
        }

        /// <summary>
        /// Runs once per component instance, so each of the three subscriptions is made once here
        /// on the object held at this moment and taken off in Dispose.
        /// </summary>
        protected override void OnInitialized()
        {
            value = GroupLocationObject.Group.Value;
            drawLocation = new PointF(GroupLocationObject.Location.X * Scale, GroupLocationObject.Location.Y * Scale);
            GroupLocationObject.Group.NameChanged += Group_NameChanged;
            GroupLocationObject.Group.ValueChanged += Group_ValueChanged;
            GroupLocationObject.LocationChanged += GroupLocation_LocationChanged;
        }

        /// <summary>
        /// Recomputes drawLocation whenever the parent passes parameters, picking up a new Scale or
        /// Location. This also discards any drag offset not yet committed.
        /// </summary>
        protected override void OnParametersSet()
        {
            drawLocation = new PointF(GroupLocationObject.Location.X * Scale, GroupLocationObject.Location.Y * Scale);
            StateHasChanged();
        }

        /// <summary>
        /// Convert.ToInt32 rounds the float sum to the nearest int, with halves going to even: a
        /// CenterPoint.Y of 200 and a drawLocation.Y of 37.5 give 238.
        /// </summary>
        private int GetTop() => Convert.ToInt32(CenterPoint.Y + drawLocation.Y);
        private int GetLeft() => Convert.ToInt32(CenterPoint.X + drawLocation.X);

        /// <summary>
        /// Only re-renders, because the name is read from the Group during rendering. InvokeAsync
        /// runs StateHasChanged on the renderer's dispatcher, which is required when the event is
        /// raised from another thread.
        /// </summary>
        private void Group_NameChanged(Group sender)
        {
            InvokeAsync(() =>
            {
                StateHasChanged();
            });
        }
        /// <summary>
        /// Refreshes the local value before re-rendering. This also overwrites a drag value that
        /// has not been committed yet.
        /// </summary>
        private void Group_ValueChanged(Group sender)
        {
            value = GroupLocationObject.Group.Value;
            InvokeAsync(() =>
            {
                StateHasChanged();
            });
        }

        /// <summary>
        /// Recomputes the pixel offset from the new Location. Any exception thrown by the re-render
        /// is swallowed.
        /// </summary>
        private void GroupLocation_LocationChanged(object sender, EventArgs e)
        {
            drawLocation = new PointF(GroupLocationObject.Location.X * Scale, GroupLocationObject.Location.Y * Scale);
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
        /// Only the primary button (Button 0) starts a press, and any other button clears
        /// isMouseDown. Both points take the screen position, so the first move delta is measured
        /// from here.
        /// </summary>
        private void Group_OnMouseDown(MouseEventArgs e)
        {
            isMouseDown = e.Button == 0;
            if (isMouseDown)
            {
                mousePoint = new PointF(Convert.ToSingle(e.ScreenX), Convert.ToSingle(e.ScreenY));
                mousePointStart = new PointF(mousePoint.X, mousePoint.Y);
            }
        }

        /// <summary>
        /// A touch always counts as a press, and only the first touch point is used.
        /// </summary>
        private void Group_OnTouchStart(TouchEventArgs e)
        {
            isMouseDown = true;
            if (isMouseDown)
            {
                mousePoint = new PointF(Convert.ToSingle(e.Touches[0].ScreenX), Convert.ToSingle(e.Touches[0].ScreenY));
                mousePointStart = new PointF(mousePoint.X, mousePoint.Y);
            }
        }

        /// <summary>
        /// Records only that a press is active; mousePointStart and mousePoint are left as they
        /// are.
        /// </summary>
        private void GroupButton_OnMouseDown(MouseEventArgs e)
        {
            isMouseDown = e.Button == 0;
        }
        private void GroupButton_OnTouchStart(TouchEventArgs e)
        {
            isMouseDown = true;
        }

        /// <summary>
        /// Press on the value-carrying on button. It arms value dragging only for the primary
        /// button.
        /// </summary>
        private void GroupButtonOn_OnMouseDown(MouseEventArgs e)
        {
            isMouseDown = e.Button == 0;
            if (isMouseDown)
            {
                mouseDownButtonOn = true;
            }
        }
        private void GroupButtonOn_OnTouchStart(TouchEventArgs e)
        {
            isMouseDown = true;
            mouseDownButtonOn = true;
        }

        /// <summary>
        /// isMouseDown stays true only if it was set and the released button is not the primary
        /// one, so a release with no recorded press is also handled. In edit mode the pixel drag is
        /// converted to Location units: with Scale 2, start X 100, last X 140 and Location.X 30,
        /// the new X is 30 - (100 - 140) / 2 = 50, matching the dragged drawLocation of 60 + 40 =
        /// 100 = 50 × 2. The flags are cleared either way.
        /// </summary>
        private void Group_OnMouseUp(MouseEventArgs e)
        {
            isMouseDown = isMouseDown ? e.Button != 0 : isMouseDown;
            if (!isMouseDown)
            {
                if (EditMode)
                {
                    GroupLocationObject.Location = new PointF(
                        Convert.ToSingle(GroupLocationObject.Location.X - (mousePointStart.X - mousePoint.X) / Scale),
                        Convert.ToSingle(GroupLocationObject.Location.Y - (mousePointStart.Y - mousePoint.Y) / Scale));
                    // Resetting the start point means a second release with no moves in between
                    // adds zero.
                    mousePointStart = new PointF(mousePoint.X, mousePoint.Y);
                }
                else
                {
                    if (GroupLocationObject.Group.ContainsDali)
                    {
                        // moved forces the assignment even when value equals the Group's, for
                        // example after a drag that went from 50 to 60 and back to 50.
                        if (GroupLocationObject.Group.Value != value || moved)
                        {
                            GroupLocationObject.Group.Value = value;
                        }
                    }
                }
            }
            moved = false;
            mouseDownButtonOn = false;
        }

        /// <summary>
        /// A touch end always ends the press, so its branch is always taken. The drop point comes
        /// from the mousePoint stored by the last touchmove; this event's touch list is not read.
        /// </summary>
        private void Group_OnTouchEnd(TouchEventArgs e)
        {
            isMouseDown = false;
            if (!isMouseDown)
            {
                if (EditMode)
                {
                    GroupLocationObject.Location = new PointF(
                        Convert.ToSingle(GroupLocationObject.Location.X - (mousePointStart.X - mousePoint.X) / Scale),
                        Convert.ToSingle(GroupLocationObject.Location.Y - (mousePointStart.Y - mousePoint.Y) / Scale));
                    mousePointStart = new PointF(mousePoint.X, mousePoint.Y);
                }
                else
                {
                    if (GroupLocationObject.Group.ContainsDali)
                    {
                        if (GroupLocationObject.Group.Value != value || moved)
                        {
                            GroupLocationObject.Group.Value = value;
                        }
                    }
                }
            }
            moved = false;
            mouseDownButtonOn = false;
        }

        /// <summary>
        /// Switches the group on by setting Power on the Group and sending the same state through
        /// ControlPanel.SetPowerGroup. A value drag that ends over this button also switches the
        /// group on and clears moved without writing value to the Group.
        /// </summary>
        private void GroupOn_OnMouseUp(MouseEventArgs e)
        {
            isMouseDown = isMouseDown ? e.Button != 0 : isMouseDown;
            if (!isMouseDown)
            {
                GroupLocationObject.Group.Power = PowerState.ON;
                controlPanel.SetPowerGroup(GroupLocationObject.Group, PowerState.ON);
            }
            moved = false;
            mouseDownButtonOn = false;
        }

        /// <summary>
        /// Touch counterpart of GroupOn_OnMouseUp, where a touch end is always treated as a
        /// release.
        /// </summary>
        private void GroupOn_OnTouchEnd(TouchEventArgs e)
        {
            isMouseDown = false;
            if (!isMouseDown)
            {
                GroupLocationObject.Group.Power = PowerState.ON;
                controlPanel.SetPowerGroup(GroupLocationObject.Group, PowerState.ON);
            }
            moved = false;
            mouseDownButtonOn = false;
        }

        /// <summary>
        /// If the press started on the on button, a release here ends a value drag: the value
        /// layout writes value when it changed or moved is set, and Power is left as it is.
        /// Otherwise the group is switched off through both the Group and ControlPanel.
        /// </summary>
        private void GroupOff_OnMouseUp(MouseEventArgs e)
        {
            isMouseDown = isMouseDown ? e.Button != 0 : isMouseDown;
            if (!isMouseDown)
            {
                if (mouseDownButtonOn)
                {
                    if (GroupLocationObject.Group.ContainsDali && (GroupLocationObject.Group.Value != value || moved))
                    {
                        GroupLocationObject.Group.Value = value;
                    }
                }
                else
                {
                    GroupLocationObject.Group.Power = PowerState.OFF;
                    controlPanel.SetPowerGroup(GroupLocationObject.Group, PowerState.OFF);
                }
            }
            moved = false;
            mouseDownButtonOn = false;
        }

        /// <summary>
        /// Touch counterpart of GroupOff_OnMouseUp, where a touch end always counts as the release.
        /// </summary>
        private void GroupOff_OnTouchEnd(TouchEventArgs e)
        {
            isMouseDown = false;
            if (!isMouseDown)
            {
                if (mouseDownButtonOn)
                {
                    if (GroupLocationObject.Group.ContainsDali && (GroupLocationObject.Group.Value != value || moved))
                    {
                        GroupLocationObject.Group.Value = value;
                    }
                }
                else
                {
                    GroupLocationObject.Group.Power = PowerState.OFF;
                    controlPanel.SetPowerGroup(GroupLocationObject.Group, PowerState.OFF);
                }
            }
            moved = false;
            mouseDownButtonOn = false;
        }

        /// <summary>
        /// Ignored unless a press is active. In edit mode drawLocation follows the pointer pixel
        /// for pixel, while Location itself changes only on release.
        /// </summary>
        private void Group_OnMouseMove(MouseEventArgs e)
        {
            if (isMouseDown)
            {
                if (EditMode)
                {
                    drawLocation = new PointF(
                               Convert.ToSingle(drawLocation.X - (mousePoint.X - e.ScreenX)),
                               Convert.ToSingle(drawLocation.Y - (mousePoint.Y - e.ScreenY)));
                }
                else 
                {
                    // The value step compares mousePointStart with the previous move's mousePoint,
                    // not with this event. Example: start X 100, previous X 112 and value 50 give
                    // a delta of -12, which exceeds 10 with sign -1, so value becomes 60.
                    // Rightward drags raise value and leftward drags lower it, clamped to 10..100.
                    if (GroupLocationObject.Group.ContainsDali && mouseDownButtonOn && Math.Abs(mousePointStart.X - mousePoint.X) > 1 * 10)
                    {
                        value = Math.Max(10, Math.Min(100, value - Math.Sign(mousePointStart.X - mousePoint.X) * 10));
                        // Restarting the reference at this event means each further step needs
                        // more than another 10 pixels of travel.
                        mousePointStart = new PointF(Convert.ToSingle(e.ScreenX), Convert.ToSingle(e.ScreenY));
                        moved = true;
                    }
                }
                // mousePoint takes the latest position on every move, which the edit-mode release
                // uses as the drop point.
                mousePoint = new PointF(Convert.ToSingle(e.ScreenX), Convert.ToSingle(e.ScreenY));
                // Redraws the moved marker or the new value through the renderer's dispatcher.
                InvokeAsync(() =>
                {
                    StateHasChanged();
                });
            }
        }

        /// <summary>
        /// Touch counterpart of Group_OnMouseMove using the first touch point, with the same
        /// 10-pixel step and clamping.
        /// </summary>
        private void Group_OnTouchMove(TouchEventArgs e)
        {
            if (isMouseDown)
            {
                if (EditMode)
                {
                    drawLocation = new PointF(
                             Convert.ToSingle(drawLocation.X - (mousePoint.X - e.Touches[0].ScreenX)),
                             Convert.ToSingle(drawLocation.Y - (mousePoint.Y - e.Touches[0].ScreenY)));
                }
                else
                {
                    if (GroupLocationObject.Group.ContainsDali && mouseDownButtonOn && Math.Abs(mousePointStart.X - mousePoint.X) > 1 * 10)
                    {
                        value = Math.Max(10, Math.Min(100, value - Math.Sign(mousePointStart.X - mousePoint.X) * 10));
                        mousePointStart = new PointF(Convert.ToSingle(e.Touches[0].ScreenX), Convert.ToSingle(e.Touches[0].ScreenY));
                        moved = true;
                    }
                }
                mousePoint = new PointF(Convert.ToSingle(e.Touches[0].ScreenX), Convert.ToSingle(e.Touches[0].ScreenY));
                InvokeAsync(() =>
                {
                    StateHasChanged();
                });
            }
        }

        /// <summary>
        /// Removes the handlers added in OnInitialized, so the Group and GroupLocation stop holding
        /// this component and no longer trigger its re-render after removal.
        /// </summary>
        void IDisposable.Dispose()
        {
            GroupLocationObject.Group.NameChanged -= Group_NameChanged;
            GroupLocationObject.Group.ValueChanged -= Group_ValueChanged;
            GroupLocationObject.LocationChanged -= GroupLocation_LocationChanged;
        }
    }
}
