/*
 * Shows a loader with a message while the injected ControlPanel reports a backup in progress.
 * OnInitialized subscribes to BackupStarted and BackupFinished. Each handler sets the text and
 * visibility fields and then asks for a re-render through InvokeAsync. Dispose removes both
 * handlers.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.JSInterop;
using Ralrorex.Core;
using System;

namespace Ralrorex.GUI.Shared
{
    public class Loader : ComponentBase, IDisposable
    {
        [Inject]
        private ControlPanel controlPanel { get; set; }

        private bool showLoader;
        private string loaderText = "";

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // Nothing is rendered while showLoader is false, so the component adds no markup
            // outside a backup.
            if (showLoader)
            {
                builder.OpenElement(0, "div");
                builder.AddAttribute(1, "class", "_new-loader");
                builder.OpenElement(2, "div");
                builder.AddMarkupContent(3, "<div class=\"loader\"></div>\r\n   <div style=\"flex-basis:100%;\"></div>\r\n   ");
                builder.OpenElement(4, "div");
                builder.AddAttribute(5, "style", "color:black; font-size: 2rem;");
                builder.AddContent(6, loaderText);
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }
        }

        protected override void OnInitialized()
        {
            controlPanel.BackupStarted += ControlPanel_BackupStarted;
            controlPanel.BackupFinished += ControlPanel_BackupFinished;
        }

        private void ControlPanel_BackupStarted(object sender, EventArgs e)
        {
            loaderText = "Probíhá zálohování systému, vyčkejte ...";
            showLoader = true;
            // The event can be raised from any thread, so StateHasChanged is run through
            // InvokeAsync on the renderer's synchronization context rather than called directly.
            InvokeAsync(() =>
            {
                StateHasChanged();
            });
        }

        private void ControlPanel_BackupFinished(object sender, EventArgs e)
        {
            loaderText = "";
            // Hiding takes effect only on the re-render requested below. Until then, the last
            // rendered loader stays on screen.
            showLoader = false;
            InvokeAsync(() =>
            {
                StateHasChanged();
            });
        }

        /// <summary>
        /// Removing the handlers stops ControlPanel events from reaching this component and
        /// re-rendering it after it has been removed from the page.
        /// </summary>
        void IDisposable.Dispose()
        {
            controlPanel.BackupStarted -= ControlPanel_BackupStarted;
            controlPanel.BackupFinished -= ControlPanel_BackupFinished;
        }
    }
}
