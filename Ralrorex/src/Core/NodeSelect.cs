namespace Ralrorex.Core
{
    /// <summary>
    /// A node as a row of a selection grid (GroupComponent): the check state and the columns the
    /// grid names, read from the node.
    /// </summary>
    public class NodeSelect
    {
        public Node Node { get; }
        public bool IsSelected { get; set; }
        public string Name => Node.Name;
        public NodeType Type => Node.Type;
        public int Number => Node.Number;
        public Device ConnectedDevice => Node.ConnectedDevice;
        public string GatewayName => Node.GatewayName;

        public NodeSelect(Node node)
        {
            this.Node = node;
        }
    }

    /// <summary>
    /// A node's map position as a row of a selection grid (FloorplanComponent).
    /// </summary>
    public class NodeLocationSelect : NodeSelect
    {
        public NodeLocation NodeLocation { get; }

        public NodeLocationSelect(NodeLocation nodeLocation) : base(nodeLocation.Node)
        {
            this.NodeLocation = nodeLocation;
        }
    }

    /// <summary>
    /// A group's map position as a row of a selection grid (FloorplanComponent).
    /// </summary>
    public class GroupLocationSelect
    {
        public GroupLocation GroupLocation { get; }
        public bool IsSelected { get; set; }
        public string Name => GroupLocation.Group.Name;

        public GroupLocationSelect(GroupLocation groupLocation)
        {
            this.GroupLocation = groupLocation;
        }
    }
}
