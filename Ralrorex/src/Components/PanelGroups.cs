/*
 * Renders a Blazorise page for the groups held by the injected ControlPanel: a heading, a button
 * that creates a default group, and either a placeholder heading when there are no groups or one
 * GroupComponent per group. OnInitialized subscribes to the ControlPanel's group-added and
 * group-removed events, and Dispose detaches them again. The EventArgs handlers post a short
 * notification through NotificationState and then re-render. Each GroupComponent reports show or
 * hide through OnGroupShow, which records at most one shown group in visibleGroup.
 */
using System;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Http;
using Blazorise;
using JBlazor;
using Blazorise.Icons.FontAwesome;
using Blazorise.DataGrid;

namespace Ralrorex.Components
{
    public class PanelGroups : ComponentBase, IDisposable
    {
        [Inject] private Core.ControlPanel controlPanel { get; set; }
        [Inject] private NotificationState notificationState { get; set; }

        /// <summary>
        /// Holds the group last reported as shown, or null when the last report was a hide.
        /// </summary>
        private Core.Group visibleGroup;

         #pragma warning disable 219, 414
        protected override void BuildRenderTree(RenderTreeBuilder __builder)
        {
            __builder.OpenComponent<Blazorise.Heading>(0);
            __builder.AddAttribute(1, "Size", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Blazorise.HeadingSize>(Blazorise.HeadingSize.Is3));
            __builder.AddAttribute(2, "Margin", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Blazorise.IFluentSpacing>(Blazorise.Margin.Is4.FromRight.Is4.FromLeft.Is4.FromTop.Is2.FromBottom));
            __builder.AddAttribute(3, "Float", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Blazorise.Float>(Blazorise.Float.Left));
            __builder.AddAttribute(4, "ChildContent", (RenderFragment)((__builder2) => {
                __builder2.AddMarkupContent(5, "\r\n Skupiny\r\n");
            }
            ));
            __builder.CloseComponent();
            __builder.AddMarkupContent(6, "\r\n");
            __builder.OpenComponent<Blazorise.Button>(7);
            __builder.AddAttribute(8, "Color", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Blazorise.Color>(Blazorise.Color.Success));
            __builder.AddAttribute(9, "Margin", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Blazorise.IFluentSpacing>(Blazorise.Margin.Is4.FromRight.Is4.FromLeft.Is4.FromTop.Is2.FromBottom));
            __builder.AddAttribute(10, "Padding", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Blazorise.IFluentSpacing>(Blazorise.Padding.Is4.FromLeft.Is4.FromRight));
            __builder.AddAttribute(11, "Float", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Blazorise.Float>(Blazorise.Float.Right));
            // Because the callback is created with this as receiver, the component re-renders
            // after AddGroup returns even though AddGroup never calls StateHasChanged.
            __builder.AddAttribute(12, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, new System.Action(AddGroup)));
            __builder.AddAttribute(13, "ChildContent", (RenderFragment)((__builder2) => {
                __builder2.AddMarkupContent(14, "Přidat novou skupinu");
            }
            ));
            __builder.CloseComponent();
            // The heading floats left and the button floats right, so this clearing div keeps the
            // following content below both of them.
            __builder.AddMarkupContent(15, "\r\n<div style=\"clear:both;\"></div>");

            // With an empty Groups collection only the placeholder heading is emitted, and no
            // GroupComponent is built.
            if (controlPanel.Groups.Count == 0)
            {
                __builder.OpenComponent<Blazorise.Heading>(16);
                __builder.AddAttribute(17, "Size", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Blazorise.HeadingSize>(Blazorise.HeadingSize.Is2));
                __builder.AddAttribute(18, "Margin", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Blazorise.IFluentSpacing>(Blazorise.Margin.Is4));
                __builder.AddAttribute(19, "Alignment", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Blazorise.TextAlignment>(Blazorise.TextAlignment.Center));
                __builder.AddAttribute(20, "ChildContent", (RenderFragment)((__builder2) => {
                    __builder2.AddMarkupContent(21, "\r\n  ŽÁDNÉ SKUPINY\r\n ");
                }
                ));
                __builder.CloseComponent();
            }
            else
            {
                foreach (var group in controlPanel.Groups)
                {
                    // Every iteration reuses sequence number 22, so on re-render the diff matches
                    // children by position. A removed or reordered group can therefore hand an
                    // existing GroupComponent a different GroupObject.
                    __builder.OpenComponent<GroupComponent>(22);
                    __builder.AddAttribute(23, "GroupObject", group);
                    __builder.AddAttribute(24, "OnShow", new Action<Core.Group, bool>(OnGroupShow));
                    __builder.CloseComponent();
                }
            }
        }
        #pragma warning restore 219, 414

        /// <summary>
        /// These subscriptions are paired with the removals in Dispose.
        /// </summary>
        protected override void OnInitialized()
        {
            controlPanel.GroupAdded += ControlPanel_GroupAdded;
            controlPanel.GroupRemoved += ControlPanel_GroupRemoved;
        }

        private void OnGroupShow(Core.Group group, bool visible)
        {
            // Any hide report clears the selection, even one that comes from a group other than
            // the one stored.
            if (visible) visibleGroup = group;
            else visibleGroup = null;
            // The callback may arrive outside the renderer's synchronization context, so
            // StateHasChanged is posted through InvokeAsync.
            InvokeAsync(() => { StateHasChanged(); });
        }

        private void ControlPanel_GroupAdded(object sender, EventArgs e)
        {
            // The notification is posted for the 2000 value given here. It happens before the
            // re-render is queued.
            notificationState.AddNotification("Skupina přidána", NotificationStyle.Info, 2000);
            InvokeAsync(() => { StateHasChanged(); });
        }

        private void ControlPanel_GroupRemoved(object sender, EventArgs e)
        {
            notificationState.AddNotification("Skupina smazána", NotificationStyle.Info, 2000);
            InvokeAsync(() => { StateHasChanged(); });
        }

        private bool GetVisibility(Core.Group group)
        {
            if (visibleGroup == null) return false;
            return group.Id == visibleGroup.Id;
        }

        private void AddGroup()
        {
            // Builds the group from fixed defaults: the name shown, an empty second string,
            // PowerState.OFF and 100. Pressing the button twice creates two groups with the same
            // name.
            Core.Group group = new Core.Group("Nová skupina", "", Core.PowerState.OFF, 100);
            controlPanel.AddGroup(group);
        }

        /// <summary>
        /// This overload and the one below take a Group instead of EventArgs. They only re-render
        /// and post no notification.
        /// </summary>
        private void ControlPanel_GroupAdded(Ralrorex.Core.Group group)
        {
            InvokeAsync(() => { StateHasChanged(); });
        }

        private void ControlPanel_GroupRemoved(Ralrorex.Core.Group group)
        {
            InvokeAsync(() => { StateHasChanged(); });
        }

        void IDisposable.Dispose()
        {
            // Without these removals, a ControlPanel that outlives this component would keep it
            // reachable and go on calling StateHasChanged on a disposed component.
            controlPanel.GroupAdded -= ControlPanel_GroupAdded;
            controlPanel.GroupRemoved -= ControlPanel_GroupRemoved;
        }
    }
}
