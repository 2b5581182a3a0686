/*
 * Shows one Group card for each group held by the injected ControlPanel, and lets a client-device
 * action add a new group. Panel events are attached in OnInitialized. Device events are attached
 * in the ClientDevice setter whenever the cascaded device changes. Each change handler re-renders
 * through InvokeAsync. Dispose detaches the panel handlers and clears ClientDevice, which detaches
 * the device handlers.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using Ralrorex;
using Ralrorex.Shared;
using System;
using System.Net.Http;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components.Web.Virtualization;
using JBlazor;
using Ralrorex.Core;

namespace Ralrorex.GUI.Panels.Groups
{
    public class Groups : ComponentBase, IDisposable
    {
        /// <summary>
        /// The loop reuses sequence numbers 2 and 3 on every pass, because the renderer expects a
        /// given code position to keep one number.
        /// </summary>
        protected override void BuildRenderTree(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
        {
            __builder.OpenElement(0, "div");
            __builder.AddAttribute(1, "class", "groups");
            foreach (Core.Group group in controlPanel.Groups)
            {
                __builder.OpenComponent<Group>(2);
                // One card per group, so a card's open state stays with its group when another is removed.
                __builder.SetKey(group);
                __builder.AddAttribute(3, "GroupObj", group);
                __builder.CloseComponent();
            }

            __builder.CloseElement();
        }

        private ClientDevice clientDevice;

        /// <summary>
        /// Handlers move from the old device to the new one, so the component stays attached only
        /// to its current device. Assigning the same instance does nothing, so handlers are never
        /// subscribed twice.
        /// </summary>
        [CascadingParameter(Name = "ClientDevice")]
        public ClientDevice ClientDevice
        {
            get => clientDevice;
            set
            {
                if (clientDevice != value)
                {
                    if (clientDevice != null)
                    {
                        clientDevice.Context.ActionRaised -= ClientDeviceContext_ActionRaised;
                        clientDevice.UserExtensionChanged -= ClientDevice_UserExtensionChanged;
                    }
                    clientDevice = value;
                    if (clientDevice != null)
                    {
                        clientDevice.Context.ActionRaised += ClientDeviceContext_ActionRaised;
                        clientDevice.UserExtensionChanged += ClientDevice_UserExtensionChanged;
                    }
                }
            }
        }

        /// <summary>
        /// Subscribed once per component instance and removed in Dispose.
        /// </summary>
        protected override void OnInitialized()
        {
            controlPanel.GroupAdded += ControlPanel_GroupAdded;
            controlPanel.GroupRemoved += ControlPanel_GroupRemoved;
        }

        private void AddGroup()
        {
            // The new group's name is text 154 in the panel's current language, and it starts in
            // PowerState.OFF.
            Core.Group group = new Core.Group(guiTextManager.GetTextFirstUpper(154, controlPanel.Settings.Language), "", PowerState.OFF, 100);
            controlPanel.AddGroup(group);
            notificationState.AddNotification(guiTextManager.GetTextFirstUpper(244, controlPanel.Settings.Language), NotificationStyle.Success, 2000);
        }

        /// <summary>
        /// Only GroupAdd is handled; any other action is ignored.
        /// </summary>
        private void ClientDeviceContext_ActionRaised(Core.Context.Action action)
        {
            if (action == Core.Context.Action.GroupAdd)
            {
                AddGroup();
            }
        }

        /// <summary>
        /// InvokeAsync runs StateHasChanged on the renderer's dispatcher, since the event may fire
        /// outside it. The group argument is unused because rendering reads controlPanel.Groups
        /// again.
        /// </summary>
        private void ControlPanel_GroupAdded(Core.Group group)
        {
            InvokeAsync(() =>
            {
                StateHasChanged();
            });
        }

        private void ControlPanel_GroupRemoved(Core.Group group)
        {
            InvokeAsync(() =>
            {
                StateHasChanged();
            });
        }

        /// <summary>
        /// This parameterless overload only re-renders.
        /// </summary>
        private void ClientDeviceContext_ActionRaised()
        {
            InvokeAsync(() =>
            {
                StateHasChanged();
            });
        }

        private void ClientDevice_UserExtensionChanged()
        {
            InvokeAsync(() =>
            {
                StateHasChanged();
            });
        }

        /// <summary>
        /// Clearing ClientDevice goes through its setter, which unsubscribes the device handlers.
        /// </summary>
        void IDisposable.Dispose()
        {
            controlPanel.GroupAdded -= ControlPanel_GroupAdded;
            controlPanel.GroupRemoved -= ControlPanel_GroupRemoved;
            ClientDevice = null;
        }

        /// <summary>
        /// Supplied by dependency injection before OnInitialized runs.
        /// </summary>
        [Inject] NotificationState notificationState { get; set; }
        [Inject] GuiTextManager guiTextManager { get; set; }
        [Inject] ControlPanel controlPanel { get; set; }
    }
}
