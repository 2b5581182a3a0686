/*
 * Carries one group's read result: power state plus requested and saved lux values. The
 * constructor used sets the mode. Without a power value, Auto is true and PowerValue stays 0. With
 * one, Auto is false and PowerValue holds it.
 */
using Ralrorex.Core;
using System;

namespace Ralrorex.SCADA
{
    public class ScadaReadEventArgs : EventArgs
    {
        public ScadaReadEventArgs(int groupId, PowerState powerState, int luxRequested, int luxSaved)
        {
            GroupId = groupId;
            PowerState = powerState;
            LuxRequested = luxRequested;
            LuxSaved = luxSaved;
            Auto = true;
        }

        public ScadaReadEventArgs(int groupId, PowerState powerState, int luxRequested, int luxSaved, int powerValue)
        {
            GroupId = groupId;
            PowerState = powerState;
            LuxRequested = luxRequested;
            LuxSaved = luxSaved;
            PowerValue = powerValue;
            Auto = false;
        }
        public int GroupId { get; set; }
        public PowerState PowerState { get; set; }
        public int LuxRequested { get; set; }
        public int LuxSaved { get; set; }
        public bool Auto { get; set; }
        public int PowerValue { get; set; }
    }
}
