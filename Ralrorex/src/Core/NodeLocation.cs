/*
 * Pairs a node or a group with a 2D point and notifies listeners whenever that point is assigned.
 */
using System;
using System.Drawing;

namespace Ralrorex.Core
{
    public class NodeLocation
    {
        public Node Node { get; set; }

        private PointF location;
        public PointF Location
        {
            get => location;
            set
            {
                location = value;
                // No equality check is made, so assigning the same point again still raises
                // LocationChanged.
                LocationChanged?.Invoke(this, new EventArgs());
            }
        }

        public event EventHandler LocationChanged;

        public NodeLocation(Node node, PointF location)
        {
            this.Node = node;
            // No handler can be attached before the constructor body runs, so this first
            // assignment notifies no one.
            this.Location = location;
        }
    }

    /// <summary>
    /// Behaves like NodeLocation, but for a group.
    /// </summary>
    public class GroupLocation
    {
        public Group Group { get; set; }

        private PointF location;
        public PointF Location
        {
            get => location;
            set
            {
                location = value;
                LocationChanged?.Invoke(this, new EventArgs());
            }
        }

        public event EventHandler LocationChanged;

        public GroupLocation(Group group, PointF location)
        {
            this.Group = group;
            this.Location = location;
        }
    }
}
