using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Ralrorex.Core;
using System;

namespace Ralrorex.GUI.Shared
{
    /// <summary>
    /// Shows the panel of the device's route and follows its changes. Kiosk is cascaded to the
    /// panels as "Kiosk". Nothing is shown while the device is not known yet.
    /// </summary>
    public class BodyContent : ComponentBase, IDisposable
    {
        [Parameter]
        public bool Kiosk { get; set; }

        private ClientDevice clientDevice;
        [CascadingParameter(Name = "ClientDevice")]
        public ClientDevice ClientDevice
        {
            get
            {
                return clientDevice;
            }
            set
            {
                if (clientDevice != value)
                {
                    if (clientDevice != null)
                    {
                        clientDevice.Context.RouteChanged -= Context_RouteChanged;
                    }
                    clientDevice = value;
                    if (clientDevice != null)
                    {
                        clientDevice.Context.RouteChanged += Context_RouteChanged;
                    }
                }
            }
        }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<CascadingValue<bool>>(0);
            builder.AddAttribute(1, "Name", "Kiosk");
            builder.AddAttribute(2, "Value", Kiosk);
            builder.AddAttribute(3, "ChildContent", (RenderFragment)BuildPanel);
            builder.CloseComponent();
        }

        /// <summary>
        /// Each route has its own sequence number, so the two floorplan routes get separate
        /// Floorplan instances (each builds its filter once).
        /// </summary>
        private void BuildPanel(RenderTreeBuilder builder)
        {
            if (clientDevice == null)
            {
                return;
            }
            switch (clientDevice.Context.Route)
            {
                case Context.Routes.FloorplansGroups:
                    builder.OpenComponent<Ralrorex.GUI.Panels.Floorplans.Floorplan>(0);
                    builder.AddAttribute(1, "Groups", true);
                    builder.CloseComponent();
                    break;
                case Context.Routes.FloorplansNodes:
                    builder.OpenComponent<Ralrorex.GUI.Panels.Floorplans.Floorplan>(2);
                    builder.AddAttribute(3, "Groups", false);
                    builder.CloseComponent();
                    break;
                case Context.Routes.Buttons:
                    builder.OpenComponent<Ralrorex.GUI.Panels.Buttons.Buttons>(4);
                    builder.CloseComponent();
                    break;
                case Context.Routes.Calendar:
                    builder.OpenComponent<Ralrorex.GUI.Panels.Calendar.Calendar>(5);
                    builder.CloseComponent();
                    break;
                case Context.Routes.Groups:
                    builder.OpenComponent<Ralrorex.GUI.Panels.Groups.Groups>(6);
                    builder.CloseComponent();
                    break;
                case Context.Routes.Gateways:
                    builder.OpenComponent<Ralrorex.Components.Gateways>(7);
                    builder.CloseComponent();
                    break;
                case Context.Routes.Nodes:
                    builder.OpenComponent<Ralrorex.GUI.Panels.Nodes.Nodes>(8);
                    builder.CloseComponent();
                    break;
                case Context.Routes.Settings:
                    builder.OpenComponent<Ralrorex.GUI.Panels.Settings.Settings>(9);
                    builder.CloseComponent();
                    break;
                case Context.Routes.Users:
                    builder.OpenComponent<Ralrorex.GUI.Panels.Users.Users>(10);
                    builder.CloseComponent();
                    break;
            }
        }

        private void Context_RouteChanged()
        {
            InvokeAsync(StateHasChanged);
        }

        void IDisposable.Dispose()
        {
            if (clientDevice != null)
            {
                clientDevice.Context.RouteChanged -= Context_RouteChanged;
            }
        }
    }
}
