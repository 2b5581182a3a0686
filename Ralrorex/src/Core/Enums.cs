/*
 * Enumerations for node hardware kinds, device categories, gateway kinds, power states and action
 * types shared by the core model.
 */
namespace Ralrorex.Core
{
    public enum NodeType
    {
        /// <summary>
        /// UNKNOWN is pinned to -1, so the members after it number from 0: Ralrorex_Luxmeter is 0
        /// and Ralrorex_PushButton is 4.
        /// </summary>
        UNKNOWN = -1,
        Ralrorex_Luxmeter,
        Ralrorex_PowerSwitch,
        Ralrorex_DaliBridge,
        Microrisc_DaliBridge,
        Ralrorex_PushButton
    }
    public enum Device
    {
        UNKNOWN = -1,
        LIGHT,
        PLUG,
        CLIMA
    }

    public enum GatewayType
    {
        /// <summary>
        /// Mixed has the value 0, so a default GatewayType reads as Mixed.
        /// </summary>
        Mixed, Luxmeter, PowerSwitch, DaliBridge, PushButton
    }
    public enum PowerState
    {
        ON = 1,
        OFF = 0,
        BOOT = 2
    }
    public enum ActionType
    {
        /// <summary>
        /// Values start at 1, so default(ActionType) matches no named member.
        /// </summary>
        RALROREX_POWERSWITCH_SET = 1,
        MICRO_DALIBRIDGE_SET = 2,
        GROUP_SET = 3,
        RALROREX_DALIBRIDGE_SET = 4,
        GROUP_REGULATION_SET = 5
    }
}
