/*
 * Renders a heading followed by one flat, non-nested Nodes list holding every node from every
 * gateway of the injected ControlPanel.
 */
using System.Collections.Generic;
using Blazorise;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Ralrorex.Core;

namespace Ralrorex.Components
{
    public class PanelNodes : ComponentBase
    {
        [Inject] private ControlPanel controlPanel { get; set; }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<Heading>(0);
            builder.AddAttribute(1, "Size", HeadingSize.Is3);
            builder.AddAttribute(2, "Margin", Margin.Is4);
            builder.AddAttribute(3, "ChildContent", (RenderFragment)(content =>
            {
                content.AddMarkupContent(4, "\r\n Prvky\r\n");
            }));
            builder.CloseComponent();
            builder.AddMarkupContent(5, "\r\n\r\n");
            builder.OpenComponent<Nodes>(6);
            // The list is rebuilt on each render, so it reflects the gateways' current node
            // collections.
            builder.AddAttribute(7, "NodeList", GetAllNodes());
            builder.AddAttribute(8, "Nested", false);
            builder.CloseComponent();
        }

        /// <summary>
        /// Concatenates each gateway's Nodes in gateway order; for example, gateways with 3 and 2
        /// nodes yield a 5-item list, and no gateways yield an empty list.
        /// </summary>
        private List<Node> GetAllNodes()
        {
            var nodes = new List<Node>();
            foreach (var gw in controlPanel.Gateways)
            {
                nodes.AddRange(gw.Nodes);
            }

            return nodes;
        }
    }
}
