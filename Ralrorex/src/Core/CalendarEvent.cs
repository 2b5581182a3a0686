using System;
using System.Collections.Generic;

namespace Ralrorex.Core
{
    /// <summary>
    /// A calendar entry whose actions run at StartTime's time of day: once, or when periodic on
    /// each day of Days ("d1|d2|...", the DayOfWeek numbers) until EndTime, except the dates in
    /// ExceptDays ("dd.MM.yyyy|...").
    /// </summary>
    public class CalendarEvent
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
        public bool IsPeriodic { get; set; }
        public bool IsActive { get; set; }
        public string Days { get; set; }
        public string ExceptDays { get; set; }
        public List<Action> Actions { get; set; }

        /// <summary>
        /// When the actions last ran; MinValue when not yet.
        /// </summary>
        public DateTime lastTimePerformed = DateTime.MinValue;

        public CalendarEvent(string name, DateTime startTime, DateTime endTime, bool isPeriodic, bool isActive, string days, string exceptDays)
        {
            Name = name;
            StartTime = startTime;
            EndTime = endTime;
            IsPeriodic = isPeriodic;
            IsActive = isActive;
            Days = days;
            ExceptDays = exceptDays;
            Actions = new List<Action>();
        }
    }
}
