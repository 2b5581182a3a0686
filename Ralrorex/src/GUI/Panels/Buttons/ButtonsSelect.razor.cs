/*
 * Blazor component that renders a dropdown for picking one push-button panel from the injected
 * ControlPanel and shows the chosen panel's name in its header. The choice is stored per client
 * device in Context.SelectedButtonsId. Setting the cascading ClientDevice moves the DefaultIdSet
 * subscription to the new device and reselects. ControlPanel add, remove and save events update
 * the selection or label and request a rerender through InvokeAsync. Dispose detaches every
 * handler.
 */
using Ralrorex.Core;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Http;
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Security.Claims;



namespace Ralrorex.GUI.Panels.Buttons
{
    public class ButtonsSelect: ComponentBase, IDisposable
    {
        private ClientDevice? clientDevice = null;
        private bool first = false;        
        private bool showDropDown = false;
        private PushButtonPanel? selectedPushButtonPanel = null;
        /// <summary>
        /// Cached header label, refreshed from GetActualName whenever the selection or a panel's
        /// name may have changed.
        /// </summary>
        private string actualName = "";

        [CascadingParameter(Name = "ClientDevice")]
        public ClientDevice? ClientDevice
        {
            get => clientDevice;
            set
            {
                // A parent rerender can cascade the same instance again; this check skips
                // resubscribing and reselecting in that case.
                if (clientDevice != value)
                {
                    if (clientDevice != null)
                    {                         
                        // Detach from the previous device so its DefaultIdSet no longer drives
                        // this component.
                        clientDevice.Context.DefaultIdSet -= Context_DefaultIdSet;
                    }

                    this.clientDevice = value;

                    if (clientDevice != null) clientDevice.Context.DefaultIdSet += Context_DefaultIdSet;

                    SelectButtons();
                }
            }
        }

        [Inject] private ControlPanel controlPanel { get; set; }


        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "floorplan-select");
            // The tabindex makes the div focusable, which lets the focusout handler close the list
            // when focus leaves it.
            builder.AddAttribute(2, "tabindex", "1");
            builder.AddAttribute(3, "onfocusout", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.FocusEventArgs>(this, HideDropDown));

            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "onclick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, Toggle));
            builder.OpenElement(6, "div");
            builder.AddContent(7, actualName);
            builder.CloseElement();
            builder.AddMarkupContent(8, "<div class=\"ralrorex-icon\">2</div>");
            builder.CloseElement();

            if (showDropDown)
            {
                foreach (var buttonPanel in controlPanel.ButtonPanels)
                {
                    // A per-iteration local is captured so each item's click selects its own
                    // panel.
                    var panel = buttonPanel;
                    builder.OpenElement(9, "div");
                    builder.AddAttribute(10, "onclick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => Select(panel)));
                    builder.OpenElement(11, "div");
                    builder.AddContent(12, panel.Name);
                    builder.CloseElement();
                    builder.CloseElement();
                }
            }

            builder.CloseElement();
        }

        protected override void OnInitialized()
        {
            controlPanel.ButtonpanelAdded += ControlPanel_ButtonpanelAdded;
            controlPanel.ButtonpanelRemoved += ControlPanel_ButtonpanelRemoved;
            controlPanel.ButtonpanelSaved += ControlPanel_ButtonpanelSaved;                        
        }

        private string GetActualName()
        {
            if (selectedPushButtonPanel != null)
            {
                return selectedPushButtonPanel.Name;
            }
            return "";
        }

        private void SelectButtons()
        {
            if (clientDevice != null)
            {
                // Find returns null when no panel has the stored id, and the fallback then takes
                // the first panel. For example, with ids [3, 5] and a stored id of 7, panel 3 is
                // selected. With an empty list the selection stays null and the label is empty.
                selectedPushButtonPanel = controlPanel.ButtonPanels.Find(b => b.Id == clientDevice.Context.SelectedButtonsId);

                if (selectedPushButtonPanel == null && controlPanel.ButtonPanels.Count > 0)
                {
                    selectedPushButtonPanel = controlPanel.ButtonPanels.First();
                }
            }
            else
            {
                // Without a device an existing selection is kept; only a missing one is filled
                // with the first panel.
                if (selectedPushButtonPanel == null && controlPanel.ButtonPanels.Count > 0)
                {
                    selectedPushButtonPanel = controlPanel.ButtonPanels.First();
                }
            }
            actualName = GetActualName();
            // InvokeAsync runs the rerender on the component's dispatcher, since this method also
            // runs from event handlers.
            InvokeAsync(() => { StateHasChanged(); });
        }

        private void Select(PushButtonPanel pushButtonPanel)
        {            
            // Without a device a click changes nothing, but the list still closes.
            if (clientDevice != null)
            {
                selectedPushButtonPanel = pushButtonPanel;
                clientDevice.Context.SelectedButtonsId = pushButtonPanel.Id;
            }
            actualName = GetActualName();
            HideDropDown();
        }

        private void Context_DefaultIdSet()
        {
            SelectButtons();
            actualName = GetActualName();
            InvokeAsync(() => { StateHasChanged(); });
        }

        private void Toggle()
        {
            showDropDown = !showDropDown;
            StateHasChanged();
        }

        private void HideDropDown()
        {
            showDropDown = false;
            StateHasChanged();
        }

        private void ControlPanel_ButtonpanelAdded(PushButtonPanel panel)
        {
            // A newly added panel becomes this device's selection before SelectButtons resolves
            // it.
            if (clientDevice != null) clientDevice.Context.SelectedButtonsId = panel.Id;
            SelectButtons();
            InvokeAsync(() => { StateHasChanged(); });
        }


        /// <summary>
        /// If the removed panel was selected, SelectButtons falls back to the first remaining
        /// panel, provided a device is set.
        /// </summary>
        private void ControlPanel_ButtonpanelRemoved(PushButtonPanel panel)
        {
            SelectButtons();
            InvokeAsync(() => { StateHasChanged(); });
        }

        private void ControlPanel_ButtonpanelSaved(PushButtonPanel panel)
        {
            // Only the label changes, picking up a renamed selected panel; the selection itself is
            // kept.
            actualName = GetActualName();
            InvokeAsync(() => { StateHasChanged(); });
        }




        void IDisposable.Dispose()
        {
            // Unsubscribing stops ControlPanel from holding and calling this component after it is
            // disposed.
            controlPanel.ButtonpanelAdded -= ControlPanel_ButtonpanelAdded;
            controlPanel.ButtonpanelRemoved -= ControlPanel_ButtonpanelRemoved;
            controlPanel.ButtonpanelSaved -= ControlPanel_ButtonpanelSaved;
            if (clientDevice != null) clientDevice.Context.DefaultIdSet -= Context_DefaultIdSet;
        }
    }
}
