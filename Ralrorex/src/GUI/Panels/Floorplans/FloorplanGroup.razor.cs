/*
 * Draws a floorplan group at a scaled position around a cascaded central point and, in edit mode,
 * lets it be dragged by mouse or touch. Drag moves update drawPoint, an offset in unscaled
 * floorplan units. The new location is written to GroupLocation only when the drag ends, between
 * the PositionChangeStarted and PositionChangeFinished callbacks. A touch raises its own events
 * and is then followed by mouse events, so shared flags keep one gesture from being committed
 * twice. The component re-renders whenever GroupLocation reports a location change.
 */
using System;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Ralrorex.Core;
using Action = System.Action;

namespace Ralrorex.GUI.Panels.Floorplans
{
    public partial class FloorplanGroup : ComponentBase, IDisposable
    {
        [Inject]
        private ControlPanel controlPanel { get; set; }

        [CascadingParameter(Name = "CentralPoint")]
        public System.Drawing.PointF CentralPoint { get; set; }
        [CascadingParameter(Name = "Scale")]
        public double Scale { get; set; }

        [Parameter]
        public GroupLocation GroupLocation { get; set; }
        [Parameter]
        public bool EditMode 
        {
            get => editMode;
            set
            {
                editMode = value;
                if (editMode)
                {
                    // Entering edit mode starts the drag from the stored location, so the first
                    // move is measured from where the group is drawn.
                    drawPoint = GroupLocation.Location;
                }
            }
        }
        [Parameter]
        public Action<System.Drawing.PointF> LocationChanged { get; set; }
        [Parameter]
        public Action PositionChangeStarted { get; set; }
        [Parameter]
        public Action PositionChangeFinished { get; set; }

        private bool editMode;

        private bool isMouseDown;

        /// <summary>
        /// isTouch is true while a touch is in progress; isTouchEnded stays true from the touch end
        /// until the next mouse up.
        /// </summary>
        private bool isTouch;
        private bool isTouchEnded;

        //Drag & Drop Group
        System.Drawing.PointF mousePoint;
        /// <summary>
        /// mousePoint is the last pointer position in screen pixels; drawPoint is the group
        /// position being edited, in floorplan units before scaling.
        /// </summary>
        System.Drawing.PointF drawPoint;

        protected override void OnInitialized()
        {
            // The subscription is removed in Dispose, so the GroupLocation does not keep calling a
            // removed component.
            GroupLocation.LocationChanged += GroupLocation_LocationChanged;
        }

        private void Div_MouseDown(MouseEventArgs e)
        {
            if (e.Button == 0)
            {
                isMouseDown = true;

                // After a touch, isTouchEnded stays true until the next mouse up, so the mouse
                // events that follow a touch do not start or commit the drag a second time.
                if(!isTouch && !isTouchEnded)
                {
                    mousePoint = new System.Drawing.PointF(Convert.ToSingle(e.ScreenX), Convert.ToSingle(e.ScreenY));

                    PositionChangeStarted?.Invoke();
                }
            }
        }

        private void Div_MouseUp()
        {
            isMouseDown = false;
            if(!isTouch && !isTouchEnded)
            {
                GroupLocation.Location = drawPoint;

                PositionChangeFinished?.Invoke();
            }
            else
            {
                // This mouse up follows a touch that Div_TouchEnd already committed, so it only
                // clears the flag.
                isTouchEnded = false;
            }
        }

        private void Div_MouseMove(MouseEventArgs e)
        {
            if (isMouseDown)
            {
                // Screen-pixel movement is divided by Scale to get floorplan units: with Scale 2,
                // moving 10px right gives mousePoint.X - ScreenX = -10, so drawPoint.X grows by 5.
                drawPoint = new System.Drawing.PointF
                    (Convert.ToSingle(drawPoint.X - (mousePoint.X - e.ScreenX) / Scale),
                    Convert.ToSingle(drawPoint.Y - (mousePoint.Y - e.ScreenY) / Scale));

                // Each move is measured from the previous event, not from where the drag began.
                mousePoint = new System.Drawing.PointF(Convert.ToSingle(e.ScreenX), Convert.ToSingle(e.ScreenY));
            }
        }

        private void Div_TouchStart(TouchEventArgs e)
        {
            isMouseDown = true;
            isTouchEnded = false;
            isTouch = true;
            // Only the first touch point is followed; any further fingers are ignored.
            mousePoint = new System.Drawing.PointF(Convert.ToSingle(e.Touches[0].ScreenX), Convert.ToSingle(e.Touches[0].ScreenY));

            PositionChangeStarted?.Invoke();
        }

        private void Div_TouchEnd()
        {
            isTouch = false;
            isTouchEnded = true;
            isMouseDown = false;
            // Unlike a mouse up, the touch end always commits, and isTouchEnded makes the mouse
            // events that follow it skip committing again.
            GroupLocation.Location = drawPoint;

            PositionChangeFinished?.Invoke();
        }

        private void Div_TouchMove(TouchEventArgs e)
        {
            if (isMouseDown)
            {
                drawPoint = new System.Drawing.PointF
                    (Convert.ToSingle(drawPoint.X -
                    (mousePoint.X - e.Touches[0].ScreenX) / Scale),
                    Convert.ToSingle(drawPoint.Y -
                    (mousePoint.Y - e.Touches[0].ScreenY) / Scale));

                mousePoint = new System.Drawing.PointF(Convert.ToSingle(e.Touches[0].ScreenX), Convert.ToSingle(e.Touches[0].ScreenY));
            }
        }

        private System.Drawing.Point GetLocation()
        {
            if (GroupLocation != null)
            {
                if (editMode)
                {
                    // In edit mode the unsaved drawPoint is drawn: with CentralPoint.X 400,
                    // drawPoint.X 50 and Scale 2, the left position is 400 + 50 * 2 = 500.
                    return new System.Drawing.Point(Convert.ToInt32(CentralPoint.X + drawPoint.X * Scale), Convert.ToInt32(CentralPoint.Y + drawPoint.Y * Scale));

                }

                return new System.Drawing.Point
                    (Convert.ToInt32(CentralPoint.X + GroupLocation.Location.X * Scale),
                    Convert.ToInt32(CentralPoint.Y + GroupLocation.Location.Y * Scale));
            }

            // Without a GroupLocation the group is placed far outside the visible area.
            return new System.Drawing.Point(-1000, -1000);
        }

        private string GetCssTop()
        {
            if (GroupLocation != null)
            {
                // Unlike GetLocation, this uses the stored location even in edit mode, and centres
                // a 3rem element by subtracting half its size.
                return "calc(" + Convert.ToInt32(CentralPoint.Y + GroupLocation.Location.Y * Scale) + "px - 1.5rem)";
            }

            return "-1000px;";
        }

        private string GetCssLeft()
        {
            if (GroupLocation != null)
            {
                return "calc(" + Convert.ToInt32(CentralPoint.X + GroupLocation.Location.X * Scale) + "px - 1.5rem)";
            }

            return "-1000px;";
        }

        private string GetGroupStyle()
        {
            var point = GetLocation();
            // The 5.5rem offsets centre the group's box on the point, and while the pointer is
            // held the raised z-index keeps the dragged group above the others.
            return "left: calc(" + point.X + "px - 5.5rem);" +
                "top: calc(" + point.Y + "px - 5.5rem);" +
                (isMouseDown ? "z-index:10;" : "");
        }

        private void GroupLocation_LocationChanged(object sender, EventArgs e)
        {
            // InvokeAsync runs the re-render on the component's dispatcher, as the event may be
            // raised outside the rendering context.
            InvokeAsync(() =>
            {
                StateHasChanged();
            });
        }

        void IDisposable.Dispose()
        {
            GroupLocation.LocationChanged -= GroupLocation_LocationChanged;
        }
    }
}
