using System;
using System.Collections.Generic;

namespace Ralrorex.Core
{
    /// <summary>
    /// Represents logical button on a push button panel.
    /// (Scenes need to be separated per individual buttons because it is not possible to defined specific button config in hardware).
    /// </summary>
    public class PushButton : IEquatable<PushButton>
    {
        /// <summary>
        /// Equals compares Id only.
        /// </summary>
        public int Id { get; set; }

        public PushButtonPanel Panel { get; }

        /// <summary>
        /// Name of a button.
        /// </summary>
        public string Name { get; set; } = "";

        public string Description { get; set; } = "";

        /// <summary>
        /// Contains array of values (1, 2, 4, ..., 32) to be triggered on panel. This value is part of a scene. 0 means value cannot be triggered.
        /// </summary>
        public int Value { get; set; }

        /// <summary>
        /// Order of button on device.
        /// </summary>
        public int Order { get; set; }

        /// <summary>
        /// Style class of button.
        /// </summary>
        public string Style { get; set; }

        /// <summary>
        /// Denotes if push button should be displayed on dashboard.
        /// </summary>
        public bool IsActive { get; set; }

        /// <summary>
        /// Actions to be executed when users clicks a button.
        /// </summary>
        public List<Action> Actions { get; set; }

        /// <summary>
        /// Actions object that operates hardware component (not scene).
        /// </summary>
        public bool HasValueAction
        {
            get
            {
                // Both parameters must sit in the same action, and the comparisons are
                // case-sensitive: "PowerState" must equal "ON" exactly.
                return Actions.Find(a => a.Parameters.Find(p => p.Name == "Value") != null
                    && a.Parameters.Find(p => p.Name == "PowerState" && p.Value == "ON") != null) != null;
            }
        }

        /// <summary>
        /// Raised when user changes button's name or value.
        /// When changes to button happened only frontend is updated, not panels.
        /// </summary>
        public System.Action Changed;

        public PushButton(int id, PushButtonPanel panel, string name, int value, int order, string style, bool isActive, string description)
        {
            Id = id;
            Panel = panel;
            Name = name;
            Value = value;
            Order = order;
            Style = style;
            IsActive = isActive;
            Description = description;

            Actions = new List<Action>();
        }

        /// <summary>
        /// Id stays 0 here, so Equals treats all buttons built this way as equal until their Ids
        /// are set.
        /// </summary>
        public PushButton(PushButtonPanel panel, string name, int value, int order, string style, bool isActive, string description)
        {
            Panel = panel;
            Name = name;
            Value = value;
            Order = order;
            Style = style;
            IsActive = isActive;
            Description = description;
            Actions = new List<Action>();
        }

        /// <summary>
        /// Raises Changed event.
        /// </summary>
        public void RaiseChanged()
        {
            Changed?.Invoke();
        }

        /// <summary>
        /// Implements IEquatable interface. 
        /// </summary>
        public bool Equals(PushButton other)
        {
            if (other == null)
                return false;

            return this.Id == other.Id;
        }

        /// <summary>
        /// Returns the string of the first action in list order that has a "Value" parameter.
        /// Unlike HasValueAction, PowerState is not required. With no such action it returns "100".
        /// </summary>
        public string GetFirstValue()
        {
            var valueAction = Actions.Find(a => a.Parameters.Find(p => p.Name == "Value") != null);

            if (valueAction != null)
            {
                ActionParameter valueParameter = valueAction.Parameters.Find(p => p.Name == "Value");

                if (valueParameter != null)
                    return valueParameter.Value;
            }

            return "100";
        }
    }
}
