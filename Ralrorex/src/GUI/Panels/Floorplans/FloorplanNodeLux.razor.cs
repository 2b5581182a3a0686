/*
 * Renders a lux sensor node on a floorplan as a display with no input handling. It subscribes to
 * five node events, and each handler only triggers a re-render through InvokeAsync. The connection
 * handler also refreshes the disconnected flag first. The state class shows a warning when the
 * sensor is disconnected or not calibrated, and otherwise follows its power state.
 */
using System;
using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using JBlazor;
using NLog;
using Ralrorex.Core;

namespace Ralrorex.GUI.Panels.Floorplans
{
    public partial class FloorplanNodeLux : IDisposable
    {
        [Inject]
        private ControlPanel controlPanel { get; set; }
        [Parameter]
        public Node Node { get; set; }
        [Parameter]
        public string TopCss { get; set; }
        [Parameter]
        public string LeftCss { get; set; }
        [Parameter]
        public bool Description { get; set; }

        private bool disconnected = false;

        protected override void OnInitialized()
        {
            Node.PowerChanged += Node_PowerChanged;
            Node.ConnectedChanged += Node_ConnectedChanged;
            Node.PowerLoaded += Node_PowerLoaded;
            Node.ValueLoaded += Node_ValueLoaded;
            Node.ValueChanged += Node_ValueChanged;

            // Set once here and afterwards by Node_ConnectedChanged.
            disconnected = !Node.Connected;
        }

        /// <summary>
        /// Connected but uncalibrated sensors also get lux-warn, as does any power state other than
        /// ON or OFF.
        /// </summary>
        string GetStateClass()
        {
            if (!Node.Connected || !Node.IsCalibrated)
            {
                return "lux-warn";
            }
            else if (Node.Power == PowerState.ON)
            {
                return "lux-on";
            }
            else if (Node.Power == PowerState.OFF)
            {
                return "lux-off";
            }
            return "lux-warn";
        }

        void Node_PowerChanged(Node node)
        {
            // These handlers keep no state of their own; InvokeAsync moves the render onto the
            // component's dispatcher in case the node raises the event from another thread.
            InvokeAsync(() => { StateHasChanged(); });
        }

        void Node_ConnectedChanged(Node node)
        {
            disconnected = !Node.Connected;
            InvokeAsync(() => { StateHasChanged(); });
        }

        void Node_PowerLoaded(Node node)
        {
            InvokeAsync(() => { StateHasChanged(); });
        }

        void Node_ValueLoaded(Node node)
        {
            InvokeAsync(() => { StateHasChanged(); });
        }

        void Node_ValueChanged(Node node)
        {
            InvokeAsync(() => { StateHasChanged(); });
        }

        /// <summary>
        /// Mirrors the five subscriptions made in OnInitialized.
        /// </summary>
        void IDisposable.Dispose()
        {
            Node.PowerChanged -= Node_PowerChanged;
            Node.ConnectedChanged -= Node_ConnectedChanged;
            Node.PowerLoaded -= Node_PowerLoaded;
            Node.ValueLoaded -= Node_ValueLoaded;
            Node.ValueChanged -= Node_ValueChanged;
        }
    }
}
