/*
 * Renders a gateway list page from the injected control panel: a heading, an add button, and then
 * either an empty-state heading or one GatewayComponent per gateway. At most one gateway is
 * tracked as the visible one in visibleGateway, and each child is told whether it is that one by
 * Id comparison. Control panel events and the cascaded device's action events change that state
 * and trigger re-renders through InvokeAsync. Subscriptions made in OnInitialized and the
 * ClientDevice setter are undone in Dispose.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Ralrorex.Core;
using System;
using System.Net;

namespace Ralrorex.Components
{
    public class Gateways : ComponentBase, IDisposable
    {
        /// <summary>
        /// Gateway currently shown as visible, or null when none is. It is matched by Id rather
        /// than by reference.
        /// </summary>
        private Gateway visibleGateway = null;

        [Inject]
        private ControlPanel controlPanel { get; set; }

        [Inject]
        private JBlazor.NotificationState notificationState { get; set; }

        private ClientDevice clientDevice;

        /// <summary>
        /// The top menu's GatewayAdd on this device adds a gateway as the add button does.
        /// </summary>
        [CascadingParameter(Name = "ClientDevice")]
        public ClientDevice ClientDevice
        {
            get => clientDevice;
            // Detaches from the previous device's context before attaching to the new one, so
            // replacing the cascaded value never leaves two contexts calling back. Assigning null,
            // as Dispose does, only detaches.
            set
            {
                if (clientDevice != null) clientDevice.Context.ActionRaised -= Context_ActionRaised;
                clientDevice = value;
                if (clientDevice != null) clientDevice.Context.ActionRaised += Context_ActionRaised;
            }
        }

        protected override void BuildRenderTree(RenderTreeBuilder __builder)
        {
            __builder.OpenComponent<Blazorise.Heading>(0);
            __builder.AddAttribute(1, "Size", Blazorise.HeadingSize.Is3);
            __builder.AddAttribute(2, "Margin", Blazorise.Margin.Is4.FromRight.Is4.FromLeft.Is4.FromTop.Is2.FromBottom);
            __builder.AddAttribute(3, "Float", Blazorise.Float.Left);
            __builder.AddAttribute(4, "ChildContent", (RenderFragment)((__builder2) =>
            {
                __builder2.AddMarkupContent(5, "\r\n Brány\r\n");
            }
            ));
            __builder.CloseComponent();
            __builder.AddMarkupContent(6, "\r\n");
            __builder.OpenComponent<Blazorise.Button>(7);
            __builder.AddAttribute(8, "Style", "margin-right:70px;");
            __builder.AddAttribute(9, "Color", Blazorise.Color.Success);
            __builder.AddAttribute(10, "Margin", Blazorise.Margin.Is4.FromLeft.Is4.FromTop.Is2.FromBottom);
            __builder.AddAttribute(11, "Padding", Blazorise.Padding.Is4.FromLeft.Is4.FromRight);
            __builder.AddAttribute(12, "Float", Blazorise.Float.Right);
            // The callback is bound to this component, so clicking re-renders it after AddGateway
            // returns.
            __builder.AddAttribute(13, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, AddGateway));
            __builder.AddAttribute(14, "ChildContent", (RenderFragment)((__builder2) =>
            {
                __builder2.AddMarkupContent(15, "Přidat novou bránu");
            }
            ));
            __builder.CloseComponent();
            __builder.AddMarkupContent(16, "\r\n<div style=\"clear:both;\"></div>");

            // With an empty list, only the placeholder heading is rendered and no GatewayComponent
            // exists.
            if (controlPanel.Gateways.Count == 0)
            {
                __builder.OpenComponent<Blazorise.Heading>(17);
                __builder.AddAttribute(18, "Size", Blazorise.HeadingSize.Is2);
                __builder.AddAttribute(19, "Margin", Blazorise.Margin.Is4);
                __builder.AddAttribute(20, "Alignment", Blazorise.TextAlignment.Center);
                __builder.AddAttribute(21, "ChildContent", (RenderFragment)((__builder2) =>
                {
                    __builder2.AddMarkupContent(22, "\r\n  ŽÁDNÉ BRÁNY\r\n ");
                }
                ));
                __builder.CloseComponent();
            }
            else
            {
                foreach (var gateway in controlPanel.Gateways)
                {
                    __builder.OpenComponent<GatewayComponent>(23);
                    __builder.AddAttribute(24, "GatewayObject", gateway);
                    __builder.AddAttribute(25, "OnShow", OnGatewayShow);
                    // Only gateways whose Id equals visibleGateway's Id get true, so showing one
                    // collapses the others on the next render.
                    __builder.AddAttribute(26, "Visibility", (object)(GetVisibility(gateway)));
                    __builder.CloseComponent();
                }
            }
        }

        /// <summary>
        /// Each subscription here has a matching removal in Dispose.
        /// </summary>
        protected override void OnInitialized()
        {
            controlPanel.GatewayAdded += ControlPanel_GatewayAdded;
            controlPanel.GatewayRemoved += ControlPanel_GatewayRemoved;
            controlPanel.Settings.ServiceModeChanged += ControlPanel_ServiceModeChanged;
        }

        /// <summary>
        /// Showing always replaces the tracked gateway. Hiding clears it only when the hiding
        /// gateway is the tracked one. For example, if A is visible and B is shown, B becomes
        /// tracked, and a later hide from A leaves B visible.
        /// </summary>
        private void OnGatewayShow(Gateway gateway, bool visible)
        {
            if (visible)
            {
                visibleGateway = gateway;
            }
            else
            {
                if (visibleGateway != null && visibleGateway.Id == gateway.Id)
                {
                    visibleGateway = null;
                }
            }

            // The handler may be called outside the renderer's dispatcher, so the re-render is
            // queued through InvokeAsync and not awaited.
            InvokeAsync(() =>
            {
                StateHasChanged();
            });
        }

        /// <summary>
        /// The sender must be the added Gateway, and any other type throws on the cast. The new
        /// gateway becomes the visible one.
        /// </summary>
        private void ControlPanel_GatewayAdded(object sender, EventArgs e)
        {
            Gateway gateway = (Gateway)sender;
            visibleGateway = gateway;

            notificationState.AddNotification("Brána přidána", JBlazor.NotificationStyle.Info, 2000);

            InvokeAsync(() =>
            {
                StateHasChanged();
            });
        }

        private void ControlPanel_GatewayRemoved(object sender, EventArgs e)
        {
            Gateway gateway = (Gateway)sender;

            notificationState.AddNotification($"Brána '{gateway.Name}' smazána", JBlazor.NotificationStyle.Info, 2000);

            // Clears visibility whichever gateway was removed, so every remaining gateway renders
            // collapsed.
            visibleGateway = null;

            InvokeAsync(() =>
            {
                StateHasChanged();
            });
        }

        private bool GetVisibility(Gateway gateway)
        {
            // With no tracked gateway, every child is rendered as not visible.
            if (visibleGateway == null) 
            {
                return false;
            }
            else
            {
                return gateway.Id == visibleGateway.Id;
            }
        }

        private void AddGateway()
        {
            // The name is a fixed prefix plus the current local time, so two adds within the same
            // second get equal names.
            var newGateway = new Gateway("Nová brána (" + DateTime.Now.ToString("yyyyMMdd_hhmmss") + ")", GatewayType.Mixed, -1, IPAddress.Parse("169.254.0.1"));

            // Does not set visibleGateway itself. A new gateway only becomes visible when the
            // panel raises GatewayAdded.
            controlPanel.AddGateway(newGateway);
        }

        private void Context_ActionRaised(Context.Action action)
        {
            // Every other action value is ignored.
            if (action == Context.Action.GatewayAdd) AddGateway();
        }

        void IDisposable.Dispose()
        {
            controlPanel.GatewayAdded -= ControlPanel_GatewayAdded;
            controlPanel.GatewayRemoved -= ControlPanel_GatewayRemoved;
            controlPanel.Settings.ServiceModeChanged -= ControlPanel_ServiceModeChanged;
            // Goes through the setter, which unsubscribes from the device's context.
            ClientDevice = null;
        }

        /// <summary>
        /// Only re-renders, so that output depending on the settings is rebuilt.
        /// </summary>
        private void ControlPanel_ServiceModeChanged()
        {
            InvokeAsync(() =>
            {
                StateHasChanged();
            });
        }
    }
}
