/*
 * Draws one node as a marker at given CSS coordinates, with a class that reflects its connection
 * and power, and toggles the node's power on click. The marker has three render states: waiting
 * (wait cursor, no click), disconnected (no click) and normal (click runs SwitchPower). Node
 * events move it between them: PowerChanged enters waiting, PowerLoaded leaves it, and
 * ConnectedChanged leaves it and refreshes the disconnected flag. Subscriptions are made in
 * OnInitialized and removed in Dispose, and each handler redraws through InvokeAsync.
 */
using JBlazor;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Ralrorex.Core;
using System;

namespace Ralrorex.GUI.Panels.Floorplans
{
    public class FloorplanNodeClima : ComponentBase, IDisposable
    {
        [Inject]
        private NotificationState notificationState { get; set; }

        [Inject]
        private GuiTextManager guiTextManager { get; set; }

        [Inject]
        private ControlPanel controlPanel { get; set; }


        /// <summary>
        /// Set after a toggle is sent or when PowerChanged arrives; while it is set the marker has
        /// no click handler, so no second toggle can be sent until PowerLoaded or ConnectedChanged
        /// clears it.
        /// </summary>
        private bool waiting = false;
        /// <summary>
        /// Copy of !Node.Connected taken at init and on ConnectedChanged; it only decides whether a
        /// click handler is attached, while GetStateClass reads Node.Connected directly.
        /// </summary>
        private bool disconnected = false;


        /// <summary>
        /// Waiting is checked before disconnected; the two non-waiting branches differ only in the
        /// onclick handler.
        /// </summary>
        protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
        {
            if (this.waiting)
            {
                __builder.OpenElement(0, "div");
                __builder.AddAttribute(1, "class", "floorplan-node-icon node-wait");
                __builder.AddAttribute(2, "style", $"top:{this.TopCss};left:{this.LeftCss};cursor:wait;");
                __builder.AddMarkupContent(3, "<div class=\"ralrorex-icon\">p</div>\r\n ");
                __builder.OpenComponent<FloorplanNodeDescription>(4);
                __builder.AddAttribute(5, "Class", "node-wait");
                __builder.AddAttribute(6, "Text", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(this.Node.Name));
                __builder.AddAttribute(7, "Show", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(this.Description));
                __builder.CloseComponent();
                __builder.CloseElement();
            }
            else
            {
                if (this.disconnected)
                {
                    __builder.OpenElement(8, "div");
                    __builder.AddAttribute(9, "class", "floorplan-node-icon " + this.GetStateClass());
                    __builder.AddAttribute(10, "style", $"top:{this.TopCss};left:{this.LeftCss}");
                    __builder.AddMarkupContent(11, "<div class=\"ralrorex-icon\">p</div>\r\n ");
                    __builder.OpenComponent<FloorplanNodeDescription>(12);
                    __builder.AddAttribute(13, "Class", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(this.GetStateClass()));
                    __builder.AddAttribute(14, "Text", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(this.Node.Name));
                    __builder.AddAttribute(15, "Show", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(this.Description));
                    __builder.CloseComponent();
                    __builder.CloseElement();
                }
                else
                {
                    __builder.OpenElement(16, "div");
                    __builder.AddAttribute(17, "class", "floorplan-node-icon " + this.GetStateClass());
                    __builder.AddAttribute(18, "style", $"top:{this.TopCss};left:{this.LeftCss}");
                    __builder.AddAttribute(19, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, new System.Action(this.SwitchPower)));
                    __builder.AddMarkupContent(20, "<div class=\"ralrorex-icon\">p</div>\r\n ");
                    __builder.OpenComponent<FloorplanNodeDescription>(21);
                    __builder.AddAttribute(22, "Class", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(this.GetStateClass()));
                    __builder.AddAttribute(23, "Text", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(this.Node.Name));
                    __builder.AddAttribute(24, "Show", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(this.Description));
                    __builder.CloseComponent();
                    __builder.CloseElement();
                }
            }
        }

        /// <summary>
        /// Node.
        /// </summary>
        [Parameter]
        public Node Node { get; set; }

        /// <summary>
        /// Css position top.
        /// </summary>
        [Parameter]
        public string TopCss { get; set; }

        /// <summary>
        /// Css position left.
        /// </summary>
        [Parameter]
        public string LeftCss { get; set; }

        /// <summary>
        /// If show description.
        /// </summary>
        [Parameter]
        public bool Description { get; set; }


        protected override void OnInitialized()
        {
            base.OnInitialized();

            this.Node.PowerChanged += this.Node_PowerChanged;
            this.Node.ConnectedChanged += this.Node_ConnectedChanged;
            this.Node.PowerLoaded += this.Node_PowerLoaded;

            // Initial connection state; later changes arrive through ConnectedChanged.
            this.disconnected = !this.Node.Connected;
        }

        private void SwitchPower()
        {
            bool showWarning = false;

            // Any group that contains this node and has Auto equal to 1 blocks manual switching; a
            // node in no group is never blocked.
            foreach (Group group in this.controlPanel.Groups.FindAll(g => g.Contains(this.Node)))
            {
                if (group.Auto == 1)
                {
                    showWarning = true;
                }
            }

            if (showWarning)//toast.warning automation in process
            {
                // Shows text 203 in the configured language as a warning, passes 2000 along with
                // it, and leaves the power state untouched.
                this.notificationState.AddNotification($"{this.guiTextManager.GetTextFirstUpper(203, this.controlPanel.Settings.Language)}", NotificationStyle.Warning, 2000);
                return;
            }

            // Any state other than ON, including states besides OFF, switches to ON.
            if (this.Node.Power == PowerState.ON)
            {
                this.Node.Power = PowerState.OFF;
            }
            else
            {
                this.Node.Power = PowerState.ON;
            }

            // The new state is set on the node first and then sent; waiting stays set until the
            // node reports PowerLoaded or a connection change.
            this.controlPanel.SetNodeHAL(this.Node);
            this.waiting = true;

            this.StateHasChanged();
        }

        /// <summary>
        /// Order matters: a disconnected node gets node-warn whatever its power, and a connected
        /// node whose power is neither ON nor OFF also gets node-warn.
        /// </summary>
        private string GetStateClass()
        {
            if (!this.Node.Connected)
            {
                return "node-warn";
            }
            else if (this.Node.Power == PowerState.ON)
            {
                return "node-on";
            }
            else if (this.Node.Power == PowerState.OFF)
            {
                return "node-off";
            }
            return "node-warn";
        }

        private void Node_PowerChanged(Node node)
        {
            this.waiting = true;
            // Node events can be raised away from the component's dispatcher, so each handler
            // queues StateHasChanged through InvokeAsync without awaiting it.
            this.InvokeAsync(() => { this.StateHasChanged(); });
        }

        private void Node_ConnectedChanged(Node node)
        {
            this.waiting = false;
            // Clearing waiting here lets a node that reconnects or drops during a pending toggle
            // leave the wait state.
            this.disconnected = !this.Node.Connected;
            this.InvokeAsync(() => { this.StateHasChanged(); });
        }

        private void Node_PowerLoaded(Node node)
        {
            this.waiting = false;
            this.InvokeAsync(() => { this.StateHasChanged(); });
        }

        /// <summary>
        /// Releases event subscriptions.
        /// </summary>
        void IDisposable.Dispose()
        {
            // Removes exactly the three handlers added in OnInitialized.
            this.Node.PowerChanged -= this.Node_PowerChanged;
            this.Node.ConnectedChanged -= this.Node_ConnectedChanged;
            this.Node.PowerLoaded -= this.Node_PowerLoaded;
        }
    }//class

}//namespace
