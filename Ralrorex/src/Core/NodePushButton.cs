using System;
using System.Collections.Generic;

namespace Ralrorex.Core
{
    /// <summary>
    /// One input position of a push-button node. Index matches the button key used by RaiseActions.
    /// </summary>
    public class NodePushButton
    {
        public int Id { get; set; }

        /// <summary>
        /// Node to which this bottomin object belongs.
        /// </summary>
        public Node Node { get; }

        /// <summary>
        /// Order of bottomin state (0 is off, 1 first bomtin, ...).
        /// </summary>
        public int Index { get; set; }

        /// <summary>
        /// Actions executed after button press.
        /// </summary>
        public List<Action> Actions { get; set; }

        public NodePushButton(int id, Node node, int index)
        {
            Id = id;
            Node = node;
            Index = index;
            Actions = new List<Action>();
        }

        /// <summary>
        /// Id stays 0 until it is assigned.
        /// </summary>
        public NodePushButton(Node node, int index)
        {
            Node = node;
            Index = index;
            Actions = new List<Action>();
        }
    }
}
