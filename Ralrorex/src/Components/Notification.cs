using JBlazor;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Ralrorex.Components
{
    /// <summary>
    /// One toast of GUI/Shared/Notifications. NotificationState removes it when its time is up,
    /// so the toast has no close action of its own.
    /// </summary>
    public class Notification : ComponentBase
    {
        [Parameter]
        public string Text { get; set; }
        [Parameter]
        public NotificationStyle Style { get; set; }
        /// <summary>
        /// The toast's place in the stack, 0 at the top.
        /// </summary>
        [Parameter]
        public int Index { get; set; }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "notification notification-" + Style.ToString().ToLowerInvariant());
            builder.AddAttribute(2, "style", "top: calc(var(--top-menu-height) + 0.5rem + " + Index + " * 4rem);");
            builder.AddContent(3, Text);
            builder.CloseElement();
        }
    }
}
