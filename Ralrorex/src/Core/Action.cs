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
        /// Name of the node (IdNode, looked up among the gateways' nodes) or group (IdGroup) the
        /// action targets; "" when there is none.
        /// </summary>
        public string GetName(ControlPanel controlPanel)
        {
            ActionParameter idNode = Parameters.Find(p => p.Name == "IdNode");
            if (idNode != null)
            {
                Node node = controlPanel.GetNodes().Find(n => n.Id.ToString() == idNode.Value);
                return node != null ? node.Name : "";
            }

            ActionParameter idGroup = Parameters.Find(p => p.Name == "IdGroup");
            Group group = idGroup != null ? controlPanel.Groups.Find(g => g.Id.ToString() == idGroup.Value) : null;
            return group != null ? group.Name : "";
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
