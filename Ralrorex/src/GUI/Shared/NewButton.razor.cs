/*
 * Renders a styled div that acts as a button, with an optional icon glyph before its child
 * content. The Type setter maps the Style enum to a CSS class through buttonClasses by position.
 * When Disabled is true, it renders the same markup with an extra disabled class and no click
 * handler. Otherwise a click calls OnClick and does not propagate to enclosing elements.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Ralrorex.Core;
using System;
using static Ralrorex.GUI.Shared.NewButton;

namespace Ralrorex.GUI.Shared
{
    public class NewButton : ComponentBase
    {
        [Parameter]
        public RenderFragment ChildContent { get; set; }
        [Parameter]
        public System.Action OnClick { get; set; }
        [Parameter]
        public string RalrorexIcon { get; set; }
        public enum Style { Blue, Red, Gray, Green, Orange, Inactive }
        [Parameter]
        public Style Type 
        { 
            get
            {
                return type;
            }
            set
            {
                type = value;
                // The enum value is used as an index into buttonClasses. For example, Style.Orange
                // is 4 and gives "_new-button-orange". The array order must therefore match the
                // enum order.
                buttonclass = buttonClasses[(int)type];
            }
        }
        private Style type;
        [Parameter]
        public bool Disabled { get; set; }

        /// <summary>
        /// The entries follow the declaration order of Style: Blue, Red, Gray, Green, Orange,
        /// Inactive.
        /// </summary>
        private string[] buttonClasses = new string[] { "_new-button-blue", "_new-button-red", "_new-button-gray", "_new-button-green" , "_new-button-orange", "_new-button-inactive"};
        /// <summary>
        /// This default matches Style.Blue, the enum's default value, and is used when Type is
        /// never set.
        /// </summary>
        private string buttonclass = "_new-button-blue";

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // The disabled branch uses its own sequence numbers 0–6 and returns early, so neither
            // the click handler nor stopPropagation is attached.
            if (Disabled)
            {
                builder.OpenElement(0, "div");
                builder.AddAttribute(1, "class", "_new-button " + buttonclass + " _new-disabled");
                if (!string.IsNullOrEmpty(RalrorexIcon))
                {
                    builder.OpenElement(2, "div");
                    builder.AddAttribute(3, "class", "ralrorex-icon");
                    builder.AddContent(4, RalrorexIcon);
                    builder.CloseElement();
                }
                builder.OpenElement(5, "div");
                builder.AddContent(6, ChildContent);
                builder.CloseElement();
                builder.CloseElement();
                return;
            }

            builder.OpenElement(7, "div");
            builder.AddAttribute(8, "class", "_new-button " + buttonclass);
            builder.AddAttribute(9, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Clicked));
            // Stopping propagation keeps a click on the button from also firing onclick handlers
            // on enclosing elements, such as a clickable row or an icon container.
            builder.AddEventStopPropagationAttribute(10, "onclick", true);
            if (!string.IsNullOrEmpty(RalrorexIcon))
            {
                builder.OpenElement(11, "div");
                builder.AddAttribute(12, "class", "ralrorex-icon");
                builder.AddContent(13, RalrorexIcon);
                builder.CloseElement();
            }
            builder.OpenElement(14, "div");
            builder.AddContent(15, ChildContent);
            builder.CloseElement();
            builder.CloseElement();
        }

        private void Clicked()
        {
            // OnClick is optional; with no handler set, a click does nothing.
            OnClick?.Invoke();
        }
    }
}
