using System;
using System.Collections.Generic;
using System.Linq;

namespace Ralrorex.Core
{
    /// <summary>
    /// One action run by a button, a push-button node or a calendar event. What it targets and
    /// sets is held in Parameters (IdNode or IdGroup, PowerState, Value, Auto, Delay).
    /// </summary>
    public class Action
    {
        public int Id { get; set; }

        public ActionType ActionType { get; set; }

        /// <summary>
        /// Position in the owner's list; actions run in this order.
        /// </summary>
        public int Order { get; set; }

        public List<ActionParameter> Parameters { get; set; }

        /// <summary>
        /// What the action does, shown in the "Akce" column.
        /// </summary>
        public string Value => ActionType.ToString();

        public Action(ActionType actionType)
        {
            ActionType = actionType;
            Parameters = new List<ActionParameter>();
        }

        /// <summary>
        /// Parameters as "Name: Value" joined by ", ".
        /// </summary>
        public string GetParameters()
        {
            return string.Join(", ", Parameters.Select(p => p.Name + ": " + p.Value));
        }
    }
}
