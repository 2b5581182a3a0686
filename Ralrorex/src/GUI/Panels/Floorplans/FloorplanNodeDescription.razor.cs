/*
 * Declares four parameters, Text, Class, Show and Lux, for a node label component; it holds no
 * logic, and the markup decides how the values are used.
 */
using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using JBlazor;
using NLog;

namespace Ralrorex.GUI.Panels.Floorplans
{
    public partial class FloorplanNodeDescription
    {
        [Parameter]
        public string Text { get; set; }
        [Parameter]
        public string Class { get; set; }
        [Parameter]
        public bool Show { get; set; }
        [Parameter]
        public bool Lux { get; set; }
    }
}
