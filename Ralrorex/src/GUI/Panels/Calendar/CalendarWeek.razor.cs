using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Ralrorex.Core;
using System;
using System.Globalization;
using System.Linq;

namespace Ralrorex.GUI.Panels.Calendar
{
    /// <summary>
    /// One row of the month view: the ISO week number and its seven days, Monday first. Days
    /// outside Month and days with events are marked by classes; a click reports the day.
    /// </summary>
    public class CalendarWeek : ComponentBase
    {
        [Inject]
        private ControlPanel controlPanel { get; set; }

        [Parameter]
        public int Year { get; set; }
        [Parameter]
        public int Month { get; set; }
        /// <summary>
        /// ISO 8601 week number. A January row may hold week 52 or 53 of the year before, a
        /// December row week 1 or 2 of the next year.
        /// </summary>
        [Parameter]
        public int Week { get; set; }
        [Parameter]
        public System.Action<DateTime> DaySelected { get; set; }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            int year = Year;
            if (Month == 1 && Week > 50)
            {
                year--;
            }
            else if (Month == 12 && Week < 10)
            {
                year++;
            }
            DateTime monday = ISOWeek.ToDateTime(year, Week, DayOfWeek.Monday);

            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "calendar-week");
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "week-number");
            builder.AddContent(4, Week);
            builder.CloseElement();
            for (int i = 0; i < 7; i++)
            {
                DateTime day = monday.AddDays(i);
                builder.OpenElement(5, "div");
                builder.AddAttribute(6, "class", GetDayClasses(day));
                builder.AddAttribute(7, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DaySelected?.Invoke(day)));
                builder.AddContent(8, day.Day);
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        private string GetDayClasses(DateTime day)
        {
            string classes = "calendar-day";
            if (day.Month != Month)
            {
                classes += " other-month";
            }
            if (day == DateTime.Now.Date)
            {
                classes += " today";
            }
            if (Enumerable.Range(0, 24).Any(hour => controlPanel.GetCalendarEvents(day, hour).Any()))
            {
                classes += " has-events";
            }
            return classes;
        }
    }
}
