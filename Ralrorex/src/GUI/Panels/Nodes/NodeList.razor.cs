using Microsoft.AspNetCore.Components;
using Ralrorex.Core;
using System;
using System.Collections.Generic;

namespace Ralrorex.GUI.Panels.Nodes
{
    public partial class NodeList : ComponentBase
    {
        [Inject] private ControlPanel controlPanel { get; set; }

        [Parameter] public NodeContext Context { get; set; }
        [Parameter] public List<Ralrorex.Core.Node> Nodes { get; set; }

        Filter filter = new Filter(Filter.Context.Nodes, true);

        private void FilterChanged(Filter filter)
        {
            this.filter = filter;
            StateHasChanged();
        }

        private bool GetVisibility(Ralrorex.Core.Node node)
        {
            List<bool> toEvaluate = new List<bool>();

            if (filter.GetValue(Filter.Item.OnlyDisconnected))
            {
                toEvaluate.Add(!node.Connected);
            }

            if (node.Type == NodeType.Microrisc_DaliBridge)
            {
                toEvaluate.Add(filter.GetValue(Filter.Item.MicroriscDaliBridge));
            }
            else if (node.Type == NodeType.Ralrorex_DaliBridge)
            {
                toEvaluate.Add(filter.GetValue(Filter.Item.RalrorexDaliBridge));
            }
            else if (node.Type == NodeType.Ralrorex_PowerSwitch)
            {
                if (node.ConnectedDevice == Device.LIGHT)
                {
                    toEvaluate.Add(filter.GetValue(Filter.Item.PowerSwitchLight));
                }
                else if (node.ConnectedDevice == Device.PLUG)
                {
                    toEvaluate.Add(filter.GetValue(Filter.Item.PowerSwitchPlug));
                }
                else if (node.ConnectedDevice == Device.CLIMA)
                {
                    toEvaluate.Add(filter.GetValue(Filter.Item.PowerSwitchClima));
                }
                else if (node.ConnectedDevice == Device.UNKNOWN)
                {
                    toEvaluate.Add(filter.GetValue(Filter.Item.PowerSwitchUnknown));
                }
            }
            else if (node.Type == NodeType.Ralrorex_Luxmeter)
            {
                toEvaluate.Add(filter.GetValue(Filter.Item.Luxmeter));
            }
            else if (node.Type == NodeType.Ralrorex_PushButton)
            {
                toEvaluate.Add(filter.GetValue(Filter.Item.PushButton));
            }
            else if (node.Type == NodeType.UNKNOWN)
            {
                toEvaluate.Add(filter.GetValue(Filter.Item.Unknown));
            }

            foreach (bool value in toEvaluate)
            {
                if (value == false)
                {
                    return false;
                }
            }

            return toEvaluate.Count > 0;
        }
    }
}
