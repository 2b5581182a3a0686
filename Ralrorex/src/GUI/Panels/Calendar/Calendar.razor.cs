/*
 * Drives a month calendar view: it tracks the shown month and the Monday that starts its grid,
 * works out ISO 8601 week numbers for the rows, and backs a modal form for creating, editing and
 * deleting calendar events. ShowAddEvent or ShowEditEvent fill the shared form fields, then
 * CreateEvent, SaveEvent or DeleteEvent turn them into CalendarEvent changes sent to the injected
 * control panel. Handlers for the control panel's add, change and remove events are attached in
 * OnInitialized and detached in Dispose, and each one only triggers a re-render. Repeat days are
 * stored as a pipe-separated string of keys with a "d" prefix.
 */
using JBlazor;
using Microsoft.AspNetCore.Components;
using Ralrorex.Core;
using Ralrorex.GUI.Shared;
using System;
using System.Collections.Generic;
using System.Linq;
using Action = Ralrorex.Core.Action;


namespace Ralrorex.GUI.Panels.Calendar
{
    public partial class Calendar : ComponentBase, IDisposable
    {
        [Inject]
        private GuiTextManager guiTextManager { get; set; }
        [Inject]
        private ControlPanel controlPanel { get; set; }

        [Inject]
        private NotificationState notificationState { get; set; }

        #region UI pole
        int selectedYear;
        int selectedMonth;
        /// <summary>
        /// Day of the week of the month's first day, from 1 for Monday to 7 for Sunday.
        /// </summary>
        int selectedStartDay;
        int selectedStartWeek;
        DateTime selectedDay = DateTime.Now;
        /// <summary>
        /// The Monday on or before the first of the shown month, where the grid begins.
        /// </summary>
        DateTime firstOnPage;
        NewModal dayEvents;
        NewModal modalEvent;
        NewModal modalDeleteEvent;
        List<int> hours;
        TimeSpan eventTime;
        DateTime eventEndTime = DateTime.Now.Date;
        List<Action> eventActions;
        string eventName;
        bool dayRepeat;
        bool weekRepeat;
        bool createEvent;
        CalendarEvent selectedEvent;
        /// <summary>
        /// One flag per weekday key, all set by default; only keys whose flag is true go into the
        /// event's Days string.
        /// </summary>
        Dictionary<int, bool> days = new Dictionary<int, bool> { { 1, true}, { 2, true }, { 3, true }, { 4, true }, { 5, true }, { 6, true }, { 0, true } };

        #endregion

        #region Events
        protected override void OnInitialized()
        {
            controlPanel.CalendarEventAdded += ControlPanel_CalendarEventAdded;
            controlPanel.CalendarEventChanged += ControlPanel_CalendarEventChanged;
            controlPanel.CalendarEventRemoved += ControlPanel_CalendarEventRemoved;

            // Hour values 0 to 23.
            hours = new List<int>();
            for (int i = 0; i < 24; i++)
            {
                hours.Add(i);
            }
            SetActualMonth();
        }

        private void CreateEvent()
        {
            List<string> newDaysFormated = new List<string>();
            // Only set flags are kept, so clearing all of them gives an empty Days string.
            foreach (var day in days)
            {
                if (day.Value)
                {
                    newDaysFormated.Add($"d{day.Key}");
                }
            }

            // Start and end share the form's hour and minute with seconds zeroed; only their dates
            // differ, taken from selectedDay and eventEndTime.
            var calendarEvent = new CalendarEvent(eventName, new DateTime(selectedDay.Year, selectedDay.Month, selectedDay.Day, eventTime.Hours, eventTime.Minutes,
                0), new DateTime(eventEndTime.Year, eventEndTime.Month, eventEndTime.Day, eventTime.Hours, eventTime.Minutes,
                0), dayRepeat || weekRepeat, true, string.Join("|", newDaysFormated), "");

            calendarEvent.Actions = eventActions;

            controlPanel.AddCalendarEvent(calendarEvent);

            modalEvent.Hide();

        }

        private void SaveEvent()
        {
            if (selectedEvent != null)
            {
                selectedEvent.Name = eventName;
                // The stored start date is kept, so editing only changes the time of day.
                selectedEvent.StartTime = selectedEvent.StartTime.Date.Add(new TimeSpan(eventTime.Hours, eventTime.Minutes, 0));
                selectedEvent.EndTime = new DateTime(eventEndTime.Year, eventEndTime.Month, eventEndTime.Day, eventTime.Hours, eventTime.Minutes,
                    0);
                selectedEvent.IsPeriodic = dayRepeat || weekRepeat;
                List<string> newDaysFormated = new List<string>();
                foreach (var day in days)
                {
                    if (day.Value)
                    {
                        newDaysFormated.Add($"d{day.Key}");
                    }
                }
                selectedEvent.Days = string.Join("|", newDaysFormated);
                selectedEvent.Actions = eventActions;
                // DateTime.MinValue when the start time of day is still later than the current
                // clock time, otherwise the current moment.
                selectedEvent.lastTimePerformed = selectedEvent.StartTime.TimeOfDay > DateTime.Now.TimeOfDay ? DateTime.MinValue : DateTime.Now;

                controlPanel.SaveCalendarEvent(selectedEvent);
            }

            // Runs even when no event is selected, so the form always closes.
            modalEvent.Hide();
        }

        private void DeleteEvent(bool all)
        {
            if (selectedEvent != null)
            {
                // A one-off event, or a request for every occurrence, removes the whole event;
                // otherwise only this day is excluded.
                if (all || !selectedEvent.IsPeriodic)
                {
                    controlPanel.RemoveCalendarEvent(selectedEvent);
                }
                else
                {
                    // Exception dates are joined with "|"; the format string's leading literal "|"
                    // adds the separator before each later date.
                    if (selectedEvent.ExceptDays == "")
                    {
                        selectedEvent.ExceptDays = selectedDay.ToString("dd.MM.yyyy");
                    }
                    else
                    {
                        selectedEvent.ExceptDays += selectedDay.ToString("|dd.MM.yyyy");
                    }

                    controlPanel.SaveCalendarEvent(selectedEvent);
                }
            }

            // Both modals close, since deletion is started from inside the event form.
            modalDeleteEvent.Hide();
            modalEvent.Hide();
        }

        private void ShowAddEvent(DateTime dateTime)
        {
            selectedEvent = null;
            eventActions = new List<Action>();
            selectedDay = dateTime.Date;
            eventTime = dateTime.TimeOfDay;
            eventName = "";
            dayRepeat = false;
            weekRepeat = false;
            createEvent = true;
            // The end date defaults to the later of the chosen day and today.
            eventEndTime = selectedDay > DateTime.Now.Date ? selectedDay : DateTime.Now.Date;
            days = new Dictionary<int, bool>() { { 1, true }, { 2, true }, { 3, true }, { 4, true }, { 5, true }, { 6, true }, { 0, true } };

            modalEvent.Show(1090);
        }

        /// <summary>
        /// Unlike the DateTime overload, this keeps the current selectedDay, such as one set
        /// earlier by DaySelected.
        /// </summary>
        private void ShowAddEvent(TimeSpan time)
        {
            selectedEvent = null;
            eventActions = new List<Action>();
            eventTime = time;
            eventName = "";
            dayRepeat = false;
            weekRepeat = false;
            createEvent = true;
            eventEndTime = selectedDay > DateTime.Now.Date ? selectedDay : DateTime.Now.Date;

            days = new Dictionary<int, bool>() { { 1, true }, { 2, true }, { 3, true }, { 4, true }, { 5, true }, { 6, true }, { 0, true } };

            modalEvent.Show(1090);
        }

        private void ShowEditEvent(CalendarEvent calendarEvent)
        {
            selectedEvent = calendarEvent;
            // A copy, so adding or removing actions in the form leaves the event's own list
            // unchanged until SaveEvent assigns it.
            eventActions = new List<Action>();
            eventActions.AddRange(calendarEvent.Actions);
            eventTime = calendarEvent.StartTime.TimeOfDay;
            eventName = calendarEvent.Name;
            // Daily repeat needs the exact string with all seven days in this order; any other
            // periodic Days string counts as a weekly repeat.
            dayRepeat = calendarEvent.Days == "d1|d2|d3|d4|d5|d6|d0" && calendarEvent.IsPeriodic;
            weekRepeat = calendarEvent.Days != "d1|d2|d3|d4|d5|d6|d0" && calendarEvent.IsPeriodic;
            createEvent = false;
            eventEndTime = calendarEvent.EndTime.Date;
            // Each key is a single digit, so a substring check like "d3" matches just that day's
            // entry.
            days = new Dictionary<int, bool>() { { 1, calendarEvent.Days.Contains("d1") }, { 2, calendarEvent.Days.Contains("d2") }, { 3, calendarEvent.Days.Contains("d3") }, { 4, calendarEvent.Days.Contains("d4") }, { 5, calendarEvent.Days.Contains("d5") }, { 6, calendarEvent.Days.Contains("d6") }, { 0, calendarEvent.Days.Contains("d0") } };

            modalEvent.Show(1090);
        }

        private void DaySelected(DateTime day)
        {
            selectedDay = day;
            dayEvents.Show();
        }

        private void MonthMove(int difference)
        {
            // AddMonths carries the year, so December plus one gives January of the next year.
            SetMonth(new DateTime(selectedYear, selectedMonth, 1).AddMonths(difference));
        }

        private void SetMonth(DateTime firstOfMonth)
        {
            selectedYear = firstOfMonth.Year;
            selectedMonth = firstOfMonth.Month;
            selectedStartWeek = GetIso8601WeekOfYear(firstOfMonth);
            selectedStartDay = Convert.ToInt32(firstOfMonth.DayOfWeek);
            // DayOfWeek counts Sunday as 0; it becomes 7 so the week runs Monday to Sunday. For
            // example, a month starting on a Wednesday gives 3 and firstOnPage two days earlier.
            if (selectedStartDay == 0)
            {
                selectedStartDay = 7;
            }
            firstOnPage = new DateTime(selectedYear, selectedMonth, 1).AddDays(-selectedStartDay + 1);
            StateHasChanged();
        }

        private void SetActualMonth()
        {
            var now = DateTime.Now;
            SetMonth(new DateTime(now.Year, now.Month, 1));
        }
        /// <summary>
        /// Returns six consecutive ISO week numbers, one for each grid row, from the week holding
        /// the month's first day.
        /// </summary>
        private List<int> GetSelectedWeekNumbers(int startWeek)
        {
            List<int> ret = new List<int>();
            DateTime firstDayInYear;

            // A January whose first day sits in the previous year's last week (52 or 53) needs
            // that week's Monday looked up in the previous year.
            if (selectedMonth == 1 && startWeek != 1)
            {
                firstDayInYear = GetFirstDateOfWeekISO8601(selectedYear - 1, startWeek);
            }
            else
            {
                firstDayInYear = GetFirstDateOfWeekISO8601(selectedYear, startWeek);
            }

            for (int i = startWeek; i < startWeek + 6; i++)
            {
                // Each pass moves ahead seven days and asks for the week number again, so
                // numbering goes from 52 or 53 back to 1 at the year boundary.
                ret.Add(GetIso8601WeekOfYear(firstDayInYear));
                firstDayInYear = firstDayInYear.AddDays(7);
            }
            return ret;
        }


        private int GetIso8601WeekOfYear(DateTime time)
        {
            DayOfWeek day = System.Globalization.CultureInfo.InvariantCulture.Calendar.GetDayOfWeek(time);
            // Monday to Wednesday move to Thursday to Saturday of the same week. Without this, a
            // Monday late in December whose Thursday falls in January would get 53 from
            // FirstFourDayWeek instead of the ISO week 1.
            if ((int)day >= (int)DayOfWeek.Monday && (int)day <= (int)DayOfWeek.Wednesday)
            {
                time = time.AddDays(3);
            }

            return System.Globalization.CultureInfo.InvariantCulture.Calendar.GetWeekOfYear(time, System.Globalization.CalendarWeekRule.FirstFourDayWeek, DayOfWeek.Monday);
        }

        private DateTime GetFirstDateOfWeekISO8601(int year, int weekOfYear)
        {
            DateTime jan1 = new DateTime(year, 1, 1);
            // The offset is between -2 and 4. For example, if January 1 is a Saturday the offset
            // is -2 and firstThursday falls in the previous year's last week, so weekNum is not
            // reduced and week 1 gives that Thursday plus seven days, minus three: the Monday two
            // days after January 1.
            int daysOffset = DayOfWeek.Thursday - jan1.DayOfWeek;
            DateTime firstThursday = jan1.AddDays(daysOffset);
            int firstWeek = GetIso8601WeekOfYear(firstThursday);
            int weekNum = weekOfYear;
            // If firstThursday is in week 1 (always so when January 1 falls on Monday to Thursday
            // or on a Sunday), it is already week 1's Thursday. For example,
            // if January 1 is a Thursday, week 1 gives offset 0 and the result is the Monday three
            // days earlier.
            if (firstWeek == 1)
            {
                weekNum -= 1;
            }
            var result = firstThursday.AddDays(weekNum * 7);
            return result.AddDays(-3);
        }

        #endregion

        #region Control panel events
        private void ControlPanel_CalendarEventAdded(CalendarEvent calendarEvent)
        {
            // InvokeAsync runs StateHasChanged on the component's dispatcher, as Blazor requires;
            // the returned task is not awaited.
            this.InvokeAsync(() =>
            {
                StateHasChanged();
            });
        }

        private void ControlPanel_CalendarEventChanged(CalendarEvent calendarEvent)
        {
            this.InvokeAsync(() =>
            {
                StateHasChanged();
            });
        }

        private void ControlPanel_CalendarEventRemoved(CalendarEvent calendarEvent)
        {
            this.InvokeAsync(() =>
            {
                StateHasChanged();
            });
        }

        #endregion

        #region IDisposable Support
        void IDisposable.Dispose()
        {
            // Detaches the same three handlers added in OnInitialized, so the control panel stops
            // calling into a disposed component.
            controlPanel.CalendarEventAdded -= ControlPanel_CalendarEventAdded;
            controlPanel.CalendarEventChanged -= ControlPanel_CalendarEventChanged;
            controlPanel.CalendarEventRemoved -= ControlPanel_CalendarEventRemoved;
        }


        #endregion

    }
}
