using System.Linq;
using System.Reflection;
using Bunit;
using Ralrorex.Core;
using Xunit;

namespace Ralrorex.Tests
{
    public class GroupNodePanelTests : PanelTestContext
    {
        [Fact]
        public void GroupAddAfterTwoVisitsCreatesOneGroup()
        {
            Start();
            Render<GUI.Panels.Groups.Groups>();
            DisposeComponentsAsync().Wait();
            var cut = Render<GUI.Panels.Groups.Groups>();

            device.Context.RaiseAction(Context.Action.GroupAdd);

            Assert.Single(Reloaded().Groups);
            cut.WaitForAssertion(() => Assert.Single(cut.FindAll(".group")));
        }

        [Fact]
        public void GroupCardShowsTheRegulationStatusWhenRegulationIsSwitchedElsewhere()
        {
            Start().AddGroup(new Core.Group("Hall", "", PowerState.OFF, 100));
            var cut = Render<GUI.Panels.Groups.Groups>();
            Assert.Contains(Text(9), cut.Find(".group .header").TextContent);

            // As a push-button or calendar action does.
            controlPanel.Groups[0].Auto = 1;

            cut.WaitForAssertion(() => Assert.Contains("LUX:", cut.Find(".group .header").TextContent));
        }

        [Fact]
        public void NodeCardSavesNameAndDescription()
        {
            SaveLamps(GatewayType.PowerSwitch, NodeType.Ralrorex_PowerSwitch, 1);
            Start();

            var cut = Render<GUI.Panels.Nodes.Nodes>();
            cut.Find(".node .header").Click();
            cut.Find(".name ._new-text-input").Input("Desk lamp");
            cut.Find(".desc ._new-text-input").Input("office");
            cut.FindAll("._new-button").First(b => b.TextContent.Contains(Text(329))).Click();

            // Existing nodes are written by DbManager's background worker.
            Rig.Wait(() => db.LoadGateways().Single().Nodes.Single().Description == "office");
            Node saved = Reloaded().GetNodes().Single();
            Assert.Equal(("Desk lamp", "office"), (saved.Name, saved.Description));
        }

        [Fact]
        public void RemovingAnOpenCardLeavesTheNextOneClosedAndCardsLeaveTheDevice()
        {
            SaveLamps(GatewayType.PowerSwitch, NodeType.Ralrorex_PowerSwitch, 2);
            Start().AddGroup(new Core.Group("Hall", "", PowerState.OFF, 100));
            controlPanel.AddGroup(new Core.Group("Office", "", PowerState.OFF, 100));

            var nodes = Render<GUI.Panels.Nodes.Nodes>();
            nodes.Find(".node .header").Click();
            nodes.InvokeAsync(() => controlPanel.RemoveNode(controlPanel.GetNodes()[0])).Wait();
            nodes.WaitForAssertion(() => Assert.Equal("Lamp 2", nodes.Find(".node .name").TextContent.Trim()));
            Assert.Empty(nodes.FindAll(".node .content"));

            var groups = Render<GUI.Panels.Groups.Groups>();
            groups.Find(".group .header").Click();
            groups.InvokeAsync(() => controlPanel.RemoveGroup(controlPanel.Groups[0])).Wait();
            groups.WaitForAssertion(() => Assert.Equal("Office", groups.Find(".group .name").TextContent.Trim()));
            Assert.Empty(groups.FindAll(".group .content"));

            // The device outlives the page: no card keeps a handler on it.
            DisposeComponentsAsync().Wait();
            Assert.Null(typeof(ClientDevice).GetField("UserExtensionChanged", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(device));
        }
    }
}
