/*
 * Wraps a native HTML date input. It shows Value as yyyy-MM-dd and, on each input event, parses
 * the browser's value and reports it through ValueChanged.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.JSInterop;
using Ralrorex.Core;
using System;

namespace Ralrorex.GUI.Shared
{
    public class NewInputDate : ComponentBase
    {
        [Parameter]
        public DateTime Value { get; set; } = DateTime.Now.Date;

        [Parameter]
        public Action<DateTime> ValueChanged { get; set; }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "input-date");
            builder.OpenElement(2, "div");
            builder.OpenElement(3, "input");
            builder.AddAttribute(4, "type", "date");
            // HTML date inputs expect their value attribute in yyyy-MM-dd form. Any other format
            // would leave the field blank.
            builder.AddAttribute(5, "value", Value.ToString("yyyy-MM-dd"));
            builder.AddAttribute(6, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, Change));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        private void Change(ChangeEventArgs e)
        {
            // Empty or unparsable input, such as a cleared field, leaves Value unchanged and
            // raises nothing.
            if (!DateTime.TryParse(e.Value?.ToString(), out var parsed))
                return;
            Value = parsed;
            ValueChanged?.Invoke(Value);
        }
    }
}
