using System;

namespace Ralrorex.Core
{
    /// <summary>
    /// One named value of an action; values are kept as strings ("1"/"0", "70", a TimeSpan text).
    /// </summary>
    public class ActionParameter
    {
        public string Name { get; set; }

        public string Value { get; set; }

        public Action Action { get; }

        public ActionParameter(string name, string value, Action action)
        {
            Name = name;
            Value = value;
            Action = action;
        }
    }
}
