/*
 * Code-behind for a Blazor component that shows a floorplan image as a background the user can pan
 * and zoom. Assigning a floorplan reads the image's pixel size from disk with SkiaSharp. After a
 * render, the component asks JavaScript for the host div's rectangle and computes a scale that
 * fits the image inside it. Mouse, wheel and touch handlers call MoveBackground and
 * ZoomBackground, which change actualScale and backgroundOffSet, and the CSS helper methods turn
 * those two values into size and position strings. Resizing the browser or calling Fit sets
 * refreshSize, so the next render refits and recenters the image.
 */
using System;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Ralrorex.Core;

namespace Ralrorex.GUI.Panels.Floorplans
{
    public partial class FloorplanBackground : ComponentBase, IDisposable
    {
        [Inject] IJSRuntime js { get; set; }
        [Inject] Ralrorex.Core.ControlPanel controlPanel { get; set; }

        [Inject] BrowserResizeService browserResizeService { get; set; }
        [Inject] JBlazor.PathConfig pathConfig { get; set; }

        [CascadingParameter(Name = "Kiosk")] public bool Kiosk { get; set; }
        /// <summary>
        /// State is reset only when the floorplan changes from null or gets a different Id, so
        /// assigning an object with the same Id keeps the current zoom and pan. Setting null clears
        /// both sizes but does not set refreshSize.
        /// </summary>
        [Parameter] public Core.Floorplan FloorplanObj { get { return floorplanObj; } set
            {
                if (value == null)
                {
                    floorplanObj = value;
                    mainDivRectangle = new Rectangle();
                    backgroundImageSize = new SizeF();
                }
                else
                {
                    if (floorplanObj == null)
                    {
                        floorplanObj = value;
                        mainDivRectangle = new Rectangle();
                        refreshSize = true;
                        backgroundImageSize = GetBackgroundImageSize();
                    }
                    else
                    {
                        if (floorplanObj.Id != value.Id)
                        {
                            floorplanObj = value;
                            mainDivRectangle = new Rectangle();
                            refreshSize = true;
                            backgroundImageSize = GetBackgroundImageSize();
                        } 
                    }
                }
            }
        }
        [Parameter] public RenderFragment ChildContent { get; set; }
        /// <summary>
        /// This public field backs the parameter, and writing to it directly skips the reset logic
        /// in the setter.
        /// </summary>
        public Core.Floorplan floorplanObj;

        Rectangle mainDivRectangle;

        /// <summary>
        /// defaultScale is the scale that fits the image to the div, and ZoomBackground never lets
        /// actualScale drop below it. touchScale holds the last pinch distance between two fingers.
        /// </summary>
        double defaultScale;
        double actualScale;
        double touchScale;
        double touchDistance;

        bool refreshSize;

        SizeF backgroundImageSize;

        protected override void OnInitialized()
        {
            browserResizeService.OnResize += Browser_OnResize;
        }

        protected override async void OnAfterRender(bool firstRender)
        {
            // The fit is computed only on the first render or after refreshSize was set by the
            // floorplan setter, Fit or a resize.
            if (firstRender || refreshSize)
            {
                mainDivRectangle = await GetDivRectangleAsync();

                // The side with the larger image-to-div ratio decides the scale, so the whole
                // image fits. For an image of 2000x1000 in an 800x600 div, the ratios are 2.5 for
                // width and 1.67 for height, so width wins and defaultScale is 800/2000 = 0.4,
                // giving a rendered size of 800x400.
                int largura_percentual = (backgroundImageSize.Height / mainDivRectangle.Height) > (backgroundImageSize.Width / mainDivRectangle.Width) ? mainDivRectangle.Height : mainDivRectangle.Width;
                float largura_zoom = (backgroundImageSize.Height / mainDivRectangle.Height) > (backgroundImageSize.Width / mainDivRectangle.Width) ? backgroundImageSize.Height : backgroundImageSize.Width;

                defaultScale = largura_percentual / largura_zoom;
                actualScale = defaultScale;

                // Clearing the offset recenters the fitted image.
                backgroundOffSet = new PointF();

                refreshSize = false;

                // Another render is needed after the await so the new scale is drawn. That render
                // sees refreshSize as false, so it does not repeat the measurement.
                StateHasChanged();
            }
        }

        void IDisposable.Dispose()
        { 
            browserResizeService.OnResize -= Browser_OnResize;
        }

        /// <summary>
        /// Starts as true. Lock flips the value and rerenders.
        /// </summary>
        bool locked = true;

        private void Lock()
        {
            locked = !locked;
            StateHasChanged();
        }

        private void Fit()
        {
            refreshSize = true;
            StateHasChanged();
        }

        /// <summary>
        /// Reads the image size again and measures the div again. InvokeAsync runs the render on
        /// the component's dispatcher, because callers may be outside it.
        /// </summary>
        public async void Refresh()
        {
            backgroundImageSize = GetBackgroundImageSize();
            await Browser_OnResize();
            await InvokeAsync(() => {
                StateHasChanged();
            });
        }

        /// <summary>
        /// Returns the point one tenth of the way into the div, expressed in image pixels relative
        /// to the image centre. For an 800x600 div with the image centred at (400,300) and a scale
        /// of 0.4, the result is ((80-400)/0.4, (60-300)/0.4) = (-800,-600).
        /// </summary>
        public PointF GetAddPoint()
        {
            PointF centralPoint = GetCenterPoint();
            return new PointF(Convert.ToSingle((mainDivRectangle.Width / 10F - centralPoint.X) / actualScale), Convert.ToSingle((mainDivRectangle.Height / 10F - centralPoint.Y) / actualScale));
        }

        //
        // BACKGROUND FUNCTIONS
        //
        private string GetFile()
        {
            // Falls back to the placeholder image when there is no floorplan or its file is
            // missing under the web root.
            if (FloorplanObj == null) return "/data/plans/noimage.png";
            return File.Exists(pathConfig.WebRootFolder + "/data/plans/" + FloorplanObj.File) ? "/data/plans/" + FloorplanObj.File : "/data/plans/noimage.png";
        }

        private SizeF GetBackgroundImageSize()
        {
            string basePath = pathConfig.WebRootFolder + GetFile();
            SizeF ret = new SizeF();
            using (var fs = new FileStream(basePath, FileMode.Open, FileAccess.Read))
            {
                // Any decoding failure is swallowed, and the method then returns a zero size.
                try
                {
                    using SkiaSharp.SKCodec codec = SkiaSharp.SKCodec.Create(fs);
                    ret = new SizeF(Convert.ToSingle(codec.Info.Width), Convert.ToSingle(codec.Info.Height));
                }
                catch (Exception) {}
            }
            return ret;
        }

        PointF backgroundOffSet = new PointF();

        /// <summary>
        /// The image is centred in the div and then shifted by backgroundOffSet. The result is in
        /// div-relative pixels, and the CSS helpers below repeat the same formulas.
        /// </summary>
        private Rectangle GetActualBackgroundRectangle()
        {
            double actualheight = backgroundImageSize.Height * actualScale;
            double positionCssY = ((mainDivRectangle.Height - actualheight) / 2d) + (backgroundOffSet.Y);

            double actualWidth = backgroundImageSize.Width * actualScale;
            double positionCssX = ((mainDivRectangle.Width - actualWidth) / 2d) + (backgroundOffSet.X);

            return new Rectangle(Convert.ToInt32(positionCssX), Convert.ToInt32(positionCssY), Convert.ToInt32(actualWidth), Convert.ToInt32(actualheight));
        }

        private PointF GetCenterPoint()
        {
            var actual = GetActualBackgroundRectangle();
            // Integer division here truncates odd widths and heights.
            return new PointF(actual.Width / 2 + actual.X, actual.Height / 2 + actual.Y);
        }

        private string GetCssBackroundImageSize()
        {
            return $"{Convert.ToInt32(backgroundImageSize.Width * actualScale)}px {Convert.ToInt32(backgroundImageSize.Height * actualScale)}px";
        }

        private string GetCssBackgroundImagePositionY()
        {
            var actualHeight = backgroundImageSize.Height * actualScale;
            return $"{Convert.ToInt32(((mainDivRectangle.Height - actualHeight) / 2d) + backgroundOffSet.Y)}px";
        }

        private string GetCssBackgroundImagePositionX()
        {
            var actualWidth = backgroundImageSize.Width * actualScale;
            return $"{Convert.ToInt32(((mainDivRectangle.Width - actualWidth) / 2d) + backgroundOffSet.X)}px";
        }

        /// <summary>
        /// The requested delta is subtracted from the current offset, and the result is clamped to
        /// half of the overflow. An image scaled to 1200 px wide in an 800 px div can move between
        /// -200 and 200. When the image is smaller than the div, Math.Abs lets it move within the
        /// empty margin instead. Calling MoveBackground(0,0) only clamps the current offset again.
        /// </summary>
        private void MoveBackground(double offsetX, double offsetY)
        {
            var controlOffSetY = (backgroundImageSize.Height * actualScale - mainDivRectangle.Height) / 2d;
            var controlOffSetX = (backgroundImageSize.Width * actualScale - mainDivRectangle.Width) / 2d;

            offsetX = Math.Min(Math.Max(-Math.Abs(controlOffSetX), backgroundOffSet.X - offsetX), Math.Abs(controlOffSetX));
            offsetY = Math.Min(Math.Max(-Math.Abs(controlOffSetY), backgroundOffSet.Y - offsetY), Math.Abs(controlOffSetY));

            backgroundOffSet = new PointF(Convert.ToSingle(offsetX), Convert.ToSingle(offsetY));
        }

        private void ZoomBackground(double scale, double x, double y)
        {
            var actualBackground = GetActualBackgroundRectangle();

            if (scale != 1)
            {
                // The scale multiplies the current one, so repeated steps compound.
                actualScale *= scale;

                // Zooming out below the fit snaps back to it and pulls the offset back into range.
                if (actualScale < defaultScale)
                {
                    actualScale = defaultScale;
                    MoveBackground(0,0);
                    return;
                }

                // Gives the cursor position relative to the image's top-left corner, measured
                // before the scale change.
                double mouseAbsX = x - mainDivRectangle.X - (actualBackground.X);
                double mouseAbsY = y - mainDivRectangle.Y - (actualBackground.Y);

                double distanceFromtBackgroundCenterX = (actualBackground.Width / 2) - mouseAbsX;
                double distanceFromtBackgroundCenterY = (actualBackground.Height / 2) - mouseAbsY;

                // MoveBackground subtracts its argument, so the offset grows by the distance times
                // (scale-1), which keeps the point under the cursor in place. With scale 1.1 and
                // the cursor 100 px left of the centre, the offset grows by 10. Clamping can
                // override this near the edges.
                MoveBackground((distanceFromtBackgroundCenterX * (1-scale)), (distanceFromtBackgroundCenterY * (1-scale)));
            }
        }

        //
        // EVENTS
        //

        PointF CenterPoint(PointF pointA, PointF pointB)
        {
            return new PointF((pointA.X + pointB.X) / 2, (pointA.Y + pointB.Y) / 2);
        }

        void Floorplan_OnWheel(WheelEventArgs e)
        {
            // A positive DeltaY zooms in. With DeltaY of 100 the factor is 1.025, or 1.1 while
            // Shift is held.
            double scrollScale = 1 + (e.DeltaY / (e.ShiftKey ? 1000 : 4000));
            ZoomBackground(scrollScale, e.ClientX, e.ClientY);
        }

        bool isMouseDown;
        PointF mousePoint;

        private void Floorplan_OnMouseDown(MouseEventArgs e)
        {
            // Only the primary button starts a drag.
            isMouseDown = e.Button == 0;

            if (isMouseDown)
            {
                mousePoint = new PointF(Convert.ToSingle(e.ScreenX), Convert.ToSingle(e.ScreenY));
            }
        }

        private void Floorplan_OnTouchStart(TouchEventArgs e)
        {
            isMouseDown = true;

            if (isMouseDown)
            {
                if (e.Touches.Length > 1)
                {
                    // With two fingers, the midpoint and finger distance are stored, and the
                    // distance becomes the baseline for pinch zooming.
                    mousePoint = CenterPoint(new PointF(Convert.ToSingle(e.Touches[0].ScreenX), Convert.ToSingle(e.Touches[0].ScreenY)), new PointF(Convert.ToSingle(e.Touches[1].ScreenX), Convert.ToSingle(e.Touches[1].ScreenY)));
                    touchDistance = Math.Round(Math.Pow(Math.Pow(e.Touches[0].ScreenX - e.Touches[1].ScreenX, 2) + Math.Pow(e.Touches[0].ScreenY - e.Touches[1].ScreenY, 2), 0.5), 0);
                    touchScale = touchDistance;
                }
                else
                {
                    mousePoint = new PointF(Convert.ToSingle(e.Touches[0].ScreenX), Convert.ToSingle(e.Touches[0].ScreenY));

                }
            }
        }

        private void Floorplan_OnMouseUp(MouseEventArgs e)
        {
            // Only releasing the primary button ends a drag, and other buttons leave it active.
            isMouseDown = isMouseDown ? e.Button != 0 : false;
        }

        private void Floorplan_OnTouchEnd(TouchEventArgs e)
        {
            isMouseDown = false;
            touchScale = 0;
        }

        private void Floorplan_OnMouseMove(MouseEventArgs e)
        {
            if (isMouseDown)
            {
                // The delta is the previous point minus the current one, and MoveBackground
                // subtracts it, so the image follows the pointer. Moving 10 px right raises offset
                // X by 10.
                MoveBackground(mousePoint.X - e.ScreenX, mousePoint.Y - e.ScreenY);
                mousePoint = new PointF(Convert.ToSingle(e.ScreenX), Convert.ToSingle(e.ScreenY));
            }
        }

        private void Floorplan_OnTouchMove(TouchEventArgs e)
        {
            if (isMouseDown)
            {
                if (e.Touches.Length > 1)
                {
                    touchDistance = Math.Round(Math.Pow(Math.Pow(e.Touches[0].ScreenX - e.Touches[1].ScreenX, 2) + Math.Pow(e.Touches[0].ScreenY - e.Touches[1].ScreenY, 2), 0.5), 0);
                    // Each change in finger distance is divided by 500, so spreading the fingers
                    // 50 px further apart gives a factor of 1.1. The zoom is anchored at the first
                    // finger rather than the midpoint.
                    double scrollScale = 1 + ((touchDistance - touchScale) / 500);
                    touchScale = touchDistance;
                    ZoomBackground(scrollScale, e.Touches[0].ClientX, e.Touches[0].ClientY);
                }
                else
                {
                    MoveBackground(mousePoint.X - e.Touches[0].ScreenX, mousePoint.Y - e.Touches[0].ScreenY);
                    mousePoint = new PointF(Convert.ToSingle(e.Touches[0].ScreenX), Convert.ToSingle(e.Touches[0].ScreenY));
                }
            }
        }

        private async Task Browser_OnResize()
        {
            // The div is measured here, and OnAfterRender measures it again before refitting.
            mainDivRectangle = await GetDivRectangleAsync();

            refreshSize = true;
            StateHasChanged();
        }

        private async Task<Rectangle> GetDivRectangleAsync()
        {
            int[] ret = await js.InvokeAsync<int[]>("getRectangle", "floorplan-background");
            // JavaScript is expected to return x, y, width and height. Any other length gives an
            // empty rectangle.
            return ret.Length == 4 ? new Rectangle(ret[0], ret[1], ret[2], ret[3]) : new Rectangle();
        }

    }
}
