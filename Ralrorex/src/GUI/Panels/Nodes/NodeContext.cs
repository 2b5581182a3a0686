/*
 * Names three contexts, Panel, Group and Gateway, for the node panel code.
 */
namespace Ralrorex.GUI.Panels.Nodes
{
    public enum NodeContext { Panel, Group, Gateway }
}
