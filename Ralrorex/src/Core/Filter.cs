/*
 * Holds a set of on/off switches keyed by Item, where the keys that exist depend on the Context
 * chosen at construction. Callers flip them with SetValue, read them with GetValue, and use
 * GetItems to learn which switches apply, for example to show only those.
 */
using System;
using System.Linq;
using System.Collections.Generic;

namespace Ralrorex.Core
{
    /// <summary>
    /// The key set is fixed once built: no method adds or removes items later.
    /// </summary>
    public class Filter
    {
        public enum Context
        {
            FloorplanGroups,
            FloorplanItems,
            Nodes
        }

        public enum Item
        {
            ShowDescription,
            HasDaliBridge,
            HasOnlyPowerSwitch,
            RegulatedByLuxmeters,
            OnlyDisconnected,
            MicroriscDaliBridge,
            RalrorexDaliBridge,
            PowerSwitchLight,
            PowerSwitchPlug,
            PowerSwitchClima,
            PowerSwitchUnknown,
            Luxmeter,
            PushButton,
            Unknown
        }

        /// <summary>
        /// Contains only the items added for the chosen context; every value lookup in this class
        /// checks membership first.
        /// </summary>
        Dictionary<Item, Boolean> values;

        /// <summary>
        /// Builds the key set per context: three items for FloorplanGroups, nine for
        /// FloorplanItems, ten for Nodes. Any other Context value leaves the filter empty, so every
        /// GetValue returns false.
        /// </summary>
        public Filter(Context context, Boolean defaultState)
        {
            values = new Dictionary<Item, Boolean>();
            if (context == Context.FloorplanGroups)
            {
                values.Add(Item.HasDaliBridge, defaultState);
                values.Add(Item.RegulatedByLuxmeters, defaultState);
                values.Add(Item.HasOnlyPowerSwitch, defaultState);
            }
            else if (context == Context.FloorplanItems)
            {
                // ShowDescription and OnlyDisconnected start false whatever defaultState is, so
                // passing true still leaves them off.
                values.Add(Item.ShowDescription, false);
                values.Add(Item.OnlyDisconnected, false);
                values.Add(Item.MicroriscDaliBridge, defaultState);
                values.Add(Item.RalrorexDaliBridge, defaultState);
                values.Add(Item.PowerSwitchLight, defaultState);
                values.Add(Item.PowerSwitchPlug, defaultState);
                values.Add(Item.PowerSwitchClima, defaultState);
                values.Add(Item.PowerSwitchUnknown, defaultState);
                values.Add(Item.Luxmeter, defaultState);
            }
            else if (context == Context.Nodes)
            {
                // OnlyDisconnected again ignores defaultState here.
                values.Add(Item.OnlyDisconnected, false);
                values.Add(Item.MicroriscDaliBridge, defaultState);
                values.Add(Item.RalrorexDaliBridge, defaultState);
                values.Add(Item.PowerSwitchLight, defaultState);
                values.Add(Item.PowerSwitchPlug, defaultState);
                values.Add(Item.PowerSwitchClima, defaultState);
                values.Add(Item.PowerSwitchUnknown, defaultState);
                values.Add(Item.Luxmeter, defaultState);
                values.Add(Item.PushButton, defaultState);
                values.Add(Item.Unknown, defaultState);
            }
        }

        /// <summary>
        /// Writes only to existing keys; an item not created for this context is ignored without
        /// error, so this cannot grow the set.
        /// </summary>
        public void SetValue(Item item, Boolean value)
        {
            if (values.ContainsKey(item))
            {
                values[item] = value;
            }
        }

        public Boolean GetValue(Item item)
        {
            // Absent items read as false, the same as a switch that is off; use GetItems to tell
            // the two apart.
            return values.ContainsKey(item) && values[item];
        }

        public List<Item> GetItems()
        {
            // Returns a new list, so changing it does not alter the filter.
            return values.Keys.ToList();
        }
        
    }
    
}
