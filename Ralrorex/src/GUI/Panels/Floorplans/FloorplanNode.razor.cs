/*
 * Places one node marker on a scaled floorplan and, in edit mode, lets the user drag it with mouse
 * or touch. A floor position in NodeLocation.Location becomes pixels as CentralPoint plus the
 * location times Scale. A drag runs the other way: screen deltas are divided by Scale and added
 * into drawPoint. drawPoint is seeded when EditMode turns on, updated on each move, and written
 * back to NodeLocation.Location on mouse-up or touch-end, between PositionChangeStarted and
 * PositionChangeFinished. Outside edit mode, drawing is handed to a child component chosen by node
 * type, and a LocationChanged subscription keeps the marker redrawn.
 */
using JBlazor;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Ralrorex.Core;
using System;
using System.Drawing;
using Action = System.Action;

namespace Ralrorex.GUI.Panels.Floorplans
{
    public class FloorplanNode : ComponentBase, IDisposable
    {
        /// <summary>
        /// Backing field of EditMode; it picks between the draggable edit markup and the read-only
        /// child components.
        /// </summary>
        private bool editMode = false;
        /// <summary>
        /// True from a press (left mouse button or touch start) until mouse-up or touch-end; move
        /// events do nothing while it is false, and the move frame is drawn only while it is true.
        /// </summary>
        private bool isMouseDown = false;
        /// <summary>
        /// Set on touch start and cleared on touch end; while it is set, the mouse handlers neither
        /// start nor commit a change, so a touch drag is reported only once.
        /// </summary>
        private bool isTouch = false;
        /// <summary>
        /// Set on touch end and cleared by the next touch start or mouse-up, so a mouse-up that
        /// follows a touch neither commits nor announces a second change.
        /// </summary>
        private bool isTouchEnded = false;

        /// <summary>
        /// Last pointer position in screen pixels; each move measures from it and then replaces it,
        /// so every delta is per event rather than from the press point.
        /// </summary>
        private PointF mousePoint = new PointF();
        /// <summary>
        /// Marker position during a drag, in the same floor units as NodeLocation.Location, not
        /// pixels.
        /// </summary>
        private PointF drawPoint = new PointF();


        /// <summary>
        /// Edit mode draws a plain icon div placed from drawPoint. Its handlers stop propagation,
        /// so presses and moves on the marker do not reach the elements beneath it. Otherwise a
        /// PowerSwitch picks a child by ConnectedDevice (LIGHT or UNKNOWN, PLUG, CLIMA), and any
        /// other device renders nothing. The Dali bridge child gets a pixel Point, while the others
        /// get CSS strings built from the stored location.
        /// </summary>
        protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
        {
            if (this.editMode)
            {
                __builder.OpenElement(0, "div");
                __builder.AddAttribute(1, "class", "floorplan-node-icon node-wait edit");
                __builder.AddAttribute(2, "style", this.GetIconStyle());
                __builder.AddAttribute(3, "onmouseup", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, new System.Action(this.Div_MouseUp)));
                Microsoft.AspNetCore.Components.Web.WebRenderTreeBuilderExtensions.AddEventStopPropagationAttribute(__builder, 4, "onmouseup", true);
                __builder.AddAttribute(5, "onmousemove", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, new System.Action<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this.Div_MouseMove)));
                Microsoft.AspNetCore.Components.Web.WebRenderTreeBuilderExtensions.AddEventStopPropagationAttribute(__builder, 6, "onmousemove", true);
                __builder.AddAttribute(7, "ontouchend", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.TouchEventArgs>(this, new System.Action(this.Div_TouchEnd)));
                Microsoft.AspNetCore.Components.Web.WebRenderTreeBuilderExtensions.AddEventStopPropagationAttribute(__builder, 8, "ontouchend", true);
                __builder.AddAttribute(9, "ontouchmove", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.TouchEventArgs>(this, new System.Action<Microsoft.AspNetCore.Components.Web.TouchEventArgs>(this.Div_TouchMove)));
                Microsoft.AspNetCore.Components.Web.WebRenderTreeBuilderExtensions.AddEventStopPropagationAttribute(__builder, 10, "ontouchmove", true);
                __builder.AddAttribute(11, "onmousedown", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, new System.Action<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this.Div_MouseDown)));
                Microsoft.AspNetCore.Components.Web.WebRenderTreeBuilderExtensions.AddEventStopPropagationAttribute(__builder, 12, "onmousedown", true);
                __builder.AddAttribute(13, "ontouchstart", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.TouchEventArgs>(this, new System.Action<Microsoft.AspNetCore.Components.Web.TouchEventArgs>(this.Div_TouchStart)));
                Microsoft.AspNetCore.Components.Web.WebRenderTreeBuilderExtensions.AddEventStopPropagationAttribute(__builder, 14, "ontouchstart", true);
                __builder.OpenElement(15, "div");
                __builder.AddAttribute(16, "class", "ralrorex-icon");
                __builder.AddContent(17, this.GetIcon());
                __builder.CloseElement();
                // The move frame exists only while a press is held, so the renders that follow
                // press and release add it and then drop it.
                if (this.isMouseDown)
                {
                    __builder.AddMarkupContent(18, "<div class=\"floorplan-node-move-frame\"></div>");
                }
                __builder.OpenComponent<FloorplanNodeDescription>(19);
                __builder.AddAttribute(20, "Class", "node-wait");
                __builder.AddAttribute(21, "Text", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(this.NodeLocation.Node.Name));
                __builder.AddAttribute(22, "Show", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(this.ShowDescription));
                __builder.CloseComponent();
                __builder.CloseElement();
            }
            else
            {
                if ((this.NodeLocation.Node.Type == Core.NodeType.Ralrorex_PowerSwitch))
                {
                    if ((this.NodeLocation.Node.ConnectedDevice == Core.Device.LIGHT) || (this.NodeLocation.Node.ConnectedDevice == Core.Device.UNKNOWN))
                    {
                        __builder.OpenComponent<FloorplanNodeLight>(23);
                        __builder.AddAttribute(24, "Node", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Core.Node>(this.NodeLocation.Node));
                        __builder.AddAttribute(25, "LeftCss", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(this.GetCssLeft()));
                        __builder.AddAttribute(26, "TopCss", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(this.GetCssTop()));
                        __builder.AddAttribute(27, "Description", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(this.ShowDescription));
                        __builder.CloseComponent();
                    }
                    else if (this.NodeLocation.Node.ConnectedDevice == Core.Device.PLUG)
                    {
                        __builder.OpenComponent<FloorplanNodePlug>(28);
                        __builder.AddAttribute(29, "Node", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Core.Node>(this.NodeLocation.Node));
                        __builder.AddAttribute(30, "LeftCss", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(this.GetCssLeft()));
                        __builder.AddAttribute(31, "TopCss", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(this.GetCssTop()));
                        __builder.AddAttribute(32, "Description", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(this.ShowDescription));
                        __builder.CloseComponent();
                    }
                    else if (this.NodeLocation.Node.ConnectedDevice == Core.Device.CLIMA)
                    {
                        __builder.OpenComponent<FloorplanNodeClima>(33);
                        __builder.AddAttribute(34, "Node", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Core.Node>(this.NodeLocation.Node));
                        __builder.AddAttribute(35, "LeftCss", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(this.GetCssLeft()));
                        __builder.AddAttribute(36, "TopCss", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(this.GetCssTop()));
                        __builder.AddAttribute(37, "Description", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(this.ShowDescription));
                        __builder.CloseComponent();
                    }
                }
                else if ((this.NodeLocation.Node.Type == Core.NodeType.Microrisc_DaliBridge) || (this.NodeLocation.Node.Type == Core.NodeType.Ralrorex_DaliBridge))
                {//microrisc-daliBridge
                    __builder.OpenComponent<FloorplanNodeDali>(38);
                    __builder.AddAttribute(39, "Node", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Core.Node>(this.NodeLocation.Node));
                    __builder.AddAttribute(40, "Location", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Drawing.Point>(this.GetLocation()));
                    __builder.AddAttribute(41, "Description", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(this.ShowDescription));
                    __builder.CloseComponent();
                }
                else if (this.NodeLocation.Node.Type == Core.NodeType.Ralrorex_Luxmeter)
                {//Light sensor
                    __builder.OpenComponent<FloorplanNodeLux>(42);
                    __builder.AddAttribute(43, "Node", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Core.Node>(this.NodeLocation.Node));
                    __builder.AddAttribute(44, "LeftCss", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(this.GetCssLeft()));
                    __builder.AddAttribute(45, "TopCss", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(this.GetCssTop()));
                    __builder.AddAttribute(46, "Description", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(this.ShowDescription));
                    __builder.CloseComponent();
                }
            }
        }

        /// <summary>
        /// Center point of floorplan.
        /// </summary>
        [CascadingParameter(Name = "CentralPoint")]
        public PointF CentralPoint { get; set; }

        /// <summary>
        /// Scale of floorplan.
        /// </summary>
        [CascadingParameter(Name = "Scale")]
        public double Scale { get; set; }

        /// <summary>
        /// Node location.
        /// </summary>
        [Parameter]
        public NodeLocation NodeLocation { get; set; }

        /// <summary>
        /// If edit mode is enabled.
        /// </summary>
        [Parameter]
        public bool EditMode
        {
            get
            {
                return this.editMode;
            }
            set
            {
                this.editMode = value;

                // Turning edit mode on copies the stored location into drawPoint, so a drag starts
                // where the node already is; this reads NodeLocation, which must be set by then.
                // Turning it off leaves drawPoint unchanged.
                if (this.editMode)
                {
                    this.drawPoint = new PointF(this.NodeLocation.Location.X, this.NodeLocation.Location.Y);
                }
            }
        }

        /// <summary>
        /// If show description.
        /// </summary>
        [Parameter]
        public bool ShowDescription { get; set; }

        /// <summary>
        /// Action to invoke when a position change starts.
        /// </summary>
        [Parameter]
        public Action PositionChangeStarted { get; set; }

        /// <summary>
        /// Action to invoke when a position change finishes.
        /// </summary>
        [Parameter]
        public Action PositionChangeFinished { get; set; }


        protected override void OnInitialized()
        {
            base.OnInitialized();
            // Redraws when the location changes from elsewhere; Dispose removes this same handler,
            // so the NodeLocation no longer holds a reference to this component.
            this.NodeLocation.LocationChanged += this.NodeLocation_LocationChanged;
        }

        private void Div_MouseDown(MouseEventArgs e)
        {
            // Only button 0 starts a drag; any other button leaves every flag unchanged.
            if (e.Button == 0)
            {
                this.isMouseDown = true;

                // During or just after a touch, the press flag is still set so moves keep
                // applying, but the start point and PositionChangeStarted come from the touch
                // handlers instead.
                if ((!this.isTouch) && (!this.isTouchEnded))
                {
                    this.mousePoint = new PointF(Convert.ToSingle(e.ScreenX), Convert.ToSingle(e.ScreenY));
                    this.PositionChangeStarted?.Invoke();
                }
            }
        }

        private void Div_MouseUp()
        {
            this.isMouseDown = false;

            // Only a mouse drag commits here; touch drags commit in Div_TouchEnd. If the pointer
            // never moved, the commit writes back the seeded location unchanged.
            if ((!this.isTouch) && (!this.isTouchEnded))
            {
                this.NodeLocation.Location = this.drawPoint;
                this.PositionChangeFinished?.Invoke();
            }

            // Clearing the flag here means only the first mouse-up after a touch is skipped.
            this.isTouchEnded = false;
        }

        private void Div_MouseMove(MouseEventArgs e)
        {
            if (this.isMouseDown)
            {
                // Dividing the screen delta by Scale gives floor units. Example: drawPoint
                // (10,20), mousePoint (100,100), Scale 2 and the pointer at (110,96) give x = 10 -
                // (100-110)/2 = 15 and y = 20 - (100-96)/2 = 18; mousePoint then becomes (110,96).
                float x = Convert.ToSingle(this.drawPoint.X - (this.mousePoint.X - e.ScreenX) / this.Scale);
                float y = Convert.ToSingle(this.drawPoint.Y - (this.mousePoint.Y - e.ScreenY) / this.Scale);
                this.drawPoint = new PointF(x, y);
                this.mousePoint = new PointF(Convert.ToSingle(e.ScreenX), Convert.ToSingle(e.ScreenY));
            }
        }

        private void Div_TouchStart(TouchEventArgs e)
        {
            this.isMouseDown = true;
            this.isTouchEnded = false;
            this.isTouch = true;
            // Only the first touch point is tracked; further touches are ignored.
            this.mousePoint = new PointF(Convert.ToSingle(e.Touches[0].ScreenX), Convert.ToSingle(e.Touches[0].ScreenY));
            this.PositionChangeStarted?.Invoke();
        }

        private void Div_TouchEnd()
        {
            this.isTouch = false;
            this.isTouchEnded = true;
            this.isMouseDown = false;
            // Commits without checking isMouseDown; isTouchEnded, set just above, makes the next
            // mouse-up skip its own commit.
            this.NodeLocation.Location = this.drawPoint;
            this.PositionChangeFinished?.Invoke();
        }

        private void Div_TouchMove(TouchEventArgs e)
        {
            if (this.isMouseDown)
            {
                // Same per-event delta as Div_MouseMove, taken from the first touch point.
                float x = Convert.ToSingle(this.drawPoint.X - (this.mousePoint.X - e.Touches[0].ScreenX) / this.Scale);
                float y = Convert.ToSingle(this.drawPoint.Y - (this.mousePoint.Y - e.Touches[0].ScreenY) / this.Scale);
                this.drawPoint = new PointF(x, y);
                this.mousePoint = new PointF(Convert.ToSingle(e.Touches[0].ScreenX), Convert.ToSingle(e.Touches[0].ScreenY));
            }
        }

        /// <summary>
        /// Pixel position of the node centre. Edit mode uses drawPoint so the marker follows a drag
        /// before it is committed. Example: CentralPoint (400,300), Scale 2 and location (15,18)
        /// give (430,336); Convert.ToInt32 rounds halves to the nearest even integer.
        /// </summary>
        private Point GetLocation()
        {
            if (this.NodeLocation != null)
            {
                if (this.editMode)
                {
                    int x = Convert.ToInt32(this.CentralPoint.X + (this.drawPoint.X * this.Scale));
                    int y = Convert.ToInt32(this.CentralPoint.Y + (this.drawPoint.Y * this.Scale));
                    return new Point(x, y);
                }
                else
                {
                    Point point = new Point(Convert.ToInt32(this.CentralPoint.X + (this.NodeLocation.Location.X * this.Scale)),
                    Convert.ToInt32(this.CentralPoint.Y + (this.NodeLocation.Location.Y * this.Scale)));
                    return point;
                }
            }
            // Without a location the point is pushed far into negative coordinates.
            return new Point(-1000, -1000);
        }

        /// <summary>
        /// Vertical CSS offset from the stored location, never from drawPoint, shifted by 1.5rem as
        /// in GetIconStyle; e.g. 336 gives calc(336px - 1.5rem).
        /// </summary>
        private string GetCssTop()
        {
            if (this.NodeLocation != null)
            {
                return string.Format("calc({0}px - 1.5rem)", Convert.ToInt32(this.CentralPoint.Y + (this.NodeLocation.Location.Y * this.Scale)));
            }
            return "-1000px;";
        }

        /// <summary>
        /// Horizontal counterpart of GetCssTop, using X instead of Y.
        /// </summary>
        private string GetCssLeft()
        {
            if (this.NodeLocation != null)
            {
                return string.Format("calc({0}px - 1.5rem)", Convert.ToInt32(this.CentralPoint.X + (this.NodeLocation.Location.X * this.Scale)));
            }
            return "-1000px;";
        }

        /// <summary>
        /// Example: a point of (430,336) yields left: calc(430px - 1.5rem);top: calc(336px -
        /// 1.5rem);
        /// </summary>
        private string GetIconStyle()
        {
            Point point = this.GetLocation();
            return string.Format("left: calc({0}px - 1.5rem);top: calc({1}px - 1.5rem);", point.X, point.Y);
        }


        /// <summary>
        /// Text placed in the edit-mode icon div, chosen by node type and, for a PowerSwitch, by
        /// its connected device; any case left unmatched, including a PowerSwitch with a light or
        /// unknown device, falls through to the final return.
        /// </summary>
        private string GetIcon()
        {
            if ((this.NodeLocation.Node.Type == Core.NodeType.Ralrorex_Luxmeter))
            {
                return "m";
            }
            else if ((this.NodeLocation.Node.Type == Core.NodeType.Ralrorex_PowerSwitch))
            {
                if (this.NodeLocation.Node.ConnectedDevice == Core.Device.PLUG)
                {
                    return "n";
                }
                else if (this.NodeLocation.Node.ConnectedDevice == Core.Device.CLIMA)
                {
                    return "p";
                }
            }
            else if ((this.NodeLocation.Node.Type == Core.NodeType.Microrisc_DaliBridge) || (this.NodeLocation.Node.Type == Core.NodeType.Ralrorex_DaliBridge))
            {//microrisc-daliBridge
                return "l";
            }
            return "k";
        }


        private void NodeLocation_LocationChanged(object sender, EventArgs e)
        {
            // The event can be raised away from the component's dispatcher, so StateHasChanged is
            // queued through InvokeAsync; the returned task is not awaited.
            this.InvokeAsync(() => { this.StateHasChanged(); });
        }

        /// <summary>
        /// Releases event subscriptions.
        /// </summary>
        void IDisposable.Dispose()
        {
            // Removes the handler added in OnInitialized; it reads NodeLocation, so NodeLocation
            // must still be set here.
            this.NodeLocation.LocationChanged -= this.NodeLocation_LocationChanged;
        }
    }//class

}//namespace
