/*
 * Renders an on/off node on a floorplan and toggles it through SwitchPower. A toggle is refused
 * with a warning when any control panel group holding the node has Auto set to 1. Otherwise the
 * node's power is flipped and sent through the control panel. Handlers for the node's power and
 * connection events keep the waiting and disconnected flags current and re-render through
 * InvokeAsync until disposal removes them.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using JBlazor;
using NLog;
using Ralrorex.Core;

namespace Ralrorex.GUI.Panels.Floorplans
{
    public partial class FloorplanNodeLight : IDisposable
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
        public string TopCss { get; set; }
        [Parameter]
        public string LeftCss { get; set; }
        [Parameter]
        public bool Description { get; set; }

        /// <summary>
        /// True from sending a command or hearing of a power change until the next PowerLoaded or
        /// ConnectedChanged event.
        /// </summary>
        bool waiting = false;
        private bool disconnected = false;

        protected override void OnInitialized()
        {
            Node.PowerChanged += Node_PowerChanged;
            Node.ConnectedChanged += Node_ConnectedChanged;
            Node.PowerLoaded += Node_PowerLoaded;

            // Initial value only; Node_ConnectedChanged keeps it current afterwards.
            disconnected = !Node.Connected;
        }

        void SwitchPower()
        {
            bool inAutoRegulation = false;

            var groups = controlPanel.Groups.FindAll(g => g.Contains(Node));
            if(groups != null) {
                foreach (var group in groups)
                {
                    if (group.Auto == 1)
                    {
                        inAutoRegulation = true;
                    }
                }
            }
            
            // Shows warning text 203 in the panel's language and leaves power unchanged.
            if(inAutoRegulation) {
                notificationState.AddNotification(guiTextManager.GetTextFirstUpper(203, controlPanel.Settings.Language), NotificationStyle.Warning, 2000);
                return;
            }

            // Any state other than ON switches to ON.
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
        /// Disconnection takes precedence over power, and power states other than ON or OFF also
        /// map to the warning class.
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
            waiting = true;
            // Node events can arrive off the render thread, hence InvokeAsync around each render.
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

        /// <summary>
        /// Removes the three handlers added in OnInitialized so the node no longer calls into this
        /// component.
        /// </summary>
        void IDisposable.Dispose()
        {
            Node.PowerChanged -= Node_PowerChanged;
            Node.ConnectedChanged -= Node_ConnectedChanged;
            Node.PowerLoaded -= Node_PowerLoaded;
        }
    }
}
