using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Ralrorex.Core;
using System;

namespace Ralrorex.GUI.Panels.Calendar
{
    /// <summary>
    /// Header row of the month view: an empty cell above the week numbers, then the day names
    /// Monday to Sunday in the culture of the settings.
    /// </summary>
    public class CalendarHeader : ComponentBase
    {
        [Inject]
        private ControlPanel controlPanel { get; set; }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "calendar-week calendar-header");
            builder.AddMarkupContent(2, "<div class=\"week-number\"></div>");
            for (int i = 1; i <= 7; i++)
            {
                builder.OpenElement(3, "div");
                builder.AddContent(4, controlPanel.Settings.Culture.DateTimeFormat.GetAbbreviatedDayName((DayOfWeek)(i % 7)));
                builder.CloseElement();
            }
            builder.CloseElement();
        }
    }
}
