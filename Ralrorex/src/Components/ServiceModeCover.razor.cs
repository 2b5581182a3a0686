/*
 * Shows a full-screen cover with a spinning cog and two localized labels while service mode blocks
 * this client, and renders nothing otherwise. Whether to show it is kept in `show`, which
 * CheckState recomputes at three points: on initialization, when the cascaded ClientDevice
 * changes, and when the settings raise ServiceModeChanged. The handler for that event is attached
 * in OnInitialized and removed in Dispose, so the settings object does not keep calling a
 * component that is gone.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Ralrorex.Core;
using System;
using System.Security.Claims;

namespace Ralrorex.Components
{
    public class ServiceModeCover : ComponentBase, IDisposable
    {
        [Inject] private GuiTextManager guiTextManager { get; set; }
        [Inject] private ControlPanel controlPanel { get; set; }
        [CascadingParameter(Name = "ClientDevice")]
        public ClientDevice ClientDevice
        {
            get => clientDevice;
            // Only a different device reference triggers work. CheckState runs before
            // StateHasChanged so the render sees the new `show`.
            set
            {
                if (clientDevice != value)
                {
                    clientDevice = value;
                    CheckState();
                    StateHasChanged();
                }
            }
        }
        [CascadingParameter(Name = "User")]
        public ClaimsPrincipal User { get; set; }

        private ClientDevice clientDevice;
        private bool show;
        private bool nextOne;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // While hidden, the component adds no markup at all, not even an empty wrapper.
            if (!show)
            {
                return;
            }

            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "service-mode-cover");
            builder.OpenElement(2, "div");
            builder.AddMarkupContent(3, "<div class=\"logo\"><i class=\"fas fa-cog fa-spin\"></i></div>\r\n   ");

            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "label");
            // The main label text is looked up by id in the configured language and upper-cased.
            builder.AddContent(6, guiTextManager.GetText(269, controlPanel.Settings.Language).ToUpper());
            builder.CloseElement();
            builder.AddMarkupContent(7, "\r\n   ");

            builder.OpenElement(8, "div");
            builder.AddAttribute(9, "class", "sublabel");
            builder.AddContent(10, guiTextManager.GetText(325, controlPanel.Settings.Language));
            builder.AddContent(11, "...");
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
        }

        protected override void OnInitialized()
        {
            controlPanel.Settings.ServiceModeChanged += Settings_ServiceModeChanged;
            CheckState();
        }

        private void Settings_ServiceModeChanged()
        {
            CheckState();
            // InvokeAsync runs the rerender on the component's dispatcher, whichever thread raised
            // the event.
            InvokeAsync(() =>
            {
                this.StateHasChanged();
            });
        }

        private void CheckState()
        {
            show = false;
            // The cover appears only when all four hold: service mode is on, a device exists, the
            // user lacks role "SA", and the device's ServiceModeFlag is false. The null check
            // comes before ServiceModeFlag, so short-circuiting avoids dereferencing a missing
            // device.
            if (controlPanel.Settings.ServiceMode && ClientDevice != null && !User.IsInRole("SA") && !ClientDevice.ServiceModeFlag)
            {
                show = true;
            }
        }

        void IDisposable.Dispose()
        {
            controlPanel.Settings.ServiceModeChanged -= Settings_ServiceModeChanged;
        }
    }
}
