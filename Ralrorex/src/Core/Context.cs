using System;

namespace Ralrorex.Core
{
    /// <summary>
    /// Per device UI state: the shown route, the selected floorplan and button panel, and the
    /// menu actions raised for the panels.
    /// </summary>
    public class Context
    {
        public enum Routes
        {
            FloorplansGroups, FloorplansNodes, Buttons, Calendar, Groups, Gateways, Nodes, Settings, Users
        }

        public enum Action
        {
            FloorplanAdd, FloorplanEdit, FloorplanStartEdit, FloorplanStopEdit, ButtonsAddPanel, ButtonsEditPanel, ButtonsStartEdit, ButtonsStopEdit, GroupAdd, GatewayAdd
        }

        private Routes route = Routes.FloorplansGroups;
        private int selectedFloorplanId;
        private int selectedButtonsId;

        public event System.Action RouteChanged;
        public event System.Action<Action> ActionRaised;
        public event System.Action<int> SelectedFloorplanIdChanged;
        public event System.Action<int> SelectedButtonsIdChanged;

        /// <summary>
        /// Raised after ClientDevice.SetDefaults has set the default route and selection.
        /// </summary>
        public event System.Action DefaultIdSet;

        /// <summary>
        /// The setters raise their events only when the value changes.
        /// </summary>
        public Routes Route
        {
            get => route;
            set
            {
                if (route != value)
                {
                    route = value;
                    RouteChanged?.Invoke();
                }
            }
        }

        public int SelectedFloorplanId
        {
            get => selectedFloorplanId;
            set
            {
                if (selectedFloorplanId != value)
                {
                    selectedFloorplanId = value;
                    SelectedFloorplanIdChanged?.Invoke(value);
                }
            }
        }

        public int SelectedButtonsId
        {
            get => selectedButtonsId;
            set
            {
                if (selectedButtonsId != value)
                {
                    selectedButtonsId = value;
                    SelectedButtonsIdChanged?.Invoke(value);
                }
            }
        }

        public void RaiseAction(Action action)
        {
            ActionRaised?.Invoke(action);
        }

        internal void RaiseDefaultIdSet()
        {
            DefaultIdSet?.Invoke();
        }
    }
}
