using System;
using System.Linq;
using Bunit;
using Microsoft.AspNetCore.Components;
using Ralrorex.Core;
using Xunit;
using Calendar = Ralrorex.GUI.Panels.Calendar.Calendar;

namespace Ralrorex.Tests
{
    public class CalendarPanelTests : PanelContext
    {
        [Fact]
        public void EventCreatedOnADayIsSavedAndMarksTheDay()
        {
            var hall = new Group("Hall", "", PowerState.OFF, 100);
            ControlPanel.AddGroup(hall);
            IRenderedComponent<IComponent> calendar = RenderPanel<Calendar>();
            calendar.Find(".calendar-day.today").Click();
            calendar.FindAll(".add-event-button")[8].Click();
            calendar.Find("._new-text-input").Input("Lights on");
            calendar.FindAll(".grid-actions-item").First(d => d.TextContent == "Přidat akci").Click();
            calendar.Find(".ralrorex-select[style*='z-index:5'] > div").Click();
            calendar.FindAll(".drop-down > div").First(d => d.TextContent.Trim() == "GROUP_SET").Click();
            calendar.Find("._new-form-object-selector").Click();
            calendar.FindAll(".item-row").First(r => r.TextContent.Contains("Hall")).Click();
            calendar.Find(".action-state-wrapper .switch").Click();
            ClickButton(calendar, 8);
            ClickButton(calendar, 328);

            Assert.Equal("Lights on", Assert.Single(ControlPanel.GetCalendarEvents(DateTime.Today, 8)).Name);
            CalendarEvent saved = Assert.Single(Db.LoadCalendar());
            Assert.Equal(DateTime.Today.AddHours(8), saved.StartTime);
            Assert.False(saved.IsPeriodic);
            Assert.Equal("IdGroup: " + hall.Id + ", PowerState: 1", saved.Actions.Single().GetParameters());
            Assert.Contains("has-events", calendar.Find(".calendar-day.today").ClassName);
        }

        /// <summary>
        /// An event repeated on all seven days opens as daily (the weekly switch off, the days
        /// shown), and a new time is saved into its start.
        /// </summary>
        [Fact]
        public void EditedDailyEventKeepsItsRepeatAndTakesTheNewTime()
        {
            var daily = new CalendarEvent("Daily", DateTime.Today.AddHours(8), DateTime.Today.AddDays(7).AddHours(8), true, true, "d1|d2|d3|d4|d5|d6|d0", "");
            ControlPanel.AddCalendarEvent(daily);
            IRenderedComponent<IComponent> calendar = RenderPanel<Calendar>();
            calendar.Find(".calendar-day.today").Click();
            calendar.FindAll("._new-button").First(b => b.TextContent.Contains("08:00 Daily")).Click();

            Assert.NotEmpty(calendar.FindAll("._new-form-wrapper .switch .off"));
            Assert.Equal(7, calendar.FindAll("input[type=checkbox][checked]").Count);

            // A cleared field (the browser sends an empty value) keeps the value it had.
            calendar.Find("input[type=date]").Input("");
            calendar.Find("input[type=time]").Input("");
            calendar.Find("input[type=time]").Input("09:30");
            ClickButton(calendar, 329);

            CalendarEvent saved = Assert.Single(Db.LoadCalendar());
            Assert.Equal(DateTime.Today.Add(new TimeSpan(9, 30, 0)), saved.StartTime);
            Assert.Equal(DateTime.Today.AddDays(7).Add(new TimeSpan(9, 30, 0)), saved.EndTime);
            Assert.True(saved.IsPeriodic);
            Assert.Equal("d1|d2|d3|d4|d5|d6|d0", saved.Days);
        }

        /// <summary>
        /// 1 January 2023 is a Sunday; March 2023 starts in ISO week 9 (Monday 27 February).
        /// December 2024 ends in week 1 of 2025, January 2021 starts in week 53 of 2020.
        /// </summary>
        [Theory]
        [InlineData(2023, 3, "9", "27")]
        [InlineData(2024, 12, "48", "25")]
        [InlineData(2021, 1, "53", "28")]
        public void WeekRowsStartWithTheWeekOfTheFirstDay(int year, int month, string firstWeek, string firstDay)
        {
            IRenderedComponent<IComponent> calendar = RenderPanel<Calendar>();
            int months = (DateTime.Today.Year - year) * 12 + DateTime.Today.Month - month;
            for (int i = 0; i < months; i++)
                calendar.Find(".caret-left").Click();

            Assert.Equal(firstWeek, calendar.FindAll(".week-number")[1].TextContent);
            Assert.Equal(firstDay, calendar.Find(".calendar-day").TextContent);
            Assert.Equal(42, calendar.FindAll(".calendar-day").Count);
        }
    }
}
