/*
 * Enumerations for the hardware layer: the scope a command targets (a node, a gateway, a group or
 * a list of nodes) and the names of the commands.
 */
namespace Ralrorex.HAL
{
    public enum HalCommandScope
    {
        Node,
        Gateway,
        Group,
        ListOfNodes
    }

    public enum CommandName
    {
        /// <summary>
        /// Members take implicit values from 0 in declaration order, so inserting a name renumbers
        /// every name after it.
        /// </summary>
        COORDINATOR_BACKUP_GATEWAY, COORDINATOR_RESTORE_GATEWAY, COORDINATOR_DISCOVERY_NETWORK_GATEWAY, COORDINATOR_UNBOND_NODE, COORDINATOR_UNBOND_NODE_GATEWAY_ONLY, COORDINATOR_BOND_NODE_VIA_BUTTON, COORDINATOR_BOND_NODE_VIA_SMARTKEY, GET_GATEWAY_CHANNEL,
        GET_BONDED_NODES, GET_DISCOVERED_NODES, GET_LUXMETERS_VALUES, GET_HWPID, GET_POWERSWITCH_STATE, GET_DALIBRIDGE_STATE,
        GET_SET_PUSHBUTTON_STATE, SET_GATEWAY_CHANNEL, SET_POWERSWITCH_STATE, SET_DALIBRIDGE_STATE_ON, SET_DALIBRIDGE_STATE_OFF, SET_DALIBRIDGE_STATE, SET_DALIBRIDGE_FADE,
        SET_GROUP_STATE_ON, SET_GROUP_STATE_OFF, SET_MICRODALI_STATE
    }
}
