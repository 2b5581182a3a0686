using System;
using System.Linq;
using Bunit;
using Microsoft.AspNetCore.Components;
using Ralrorex.Core;
using Xunit;
using Buttons = Ralrorex.GUI.Panels.Buttons.Buttons;

namespace Ralrorex.Tests
{
    public class ButtonPanelTests : PanelContext
    {
        private readonly Group group = new Group("Hall", "", PowerState.OFF, 100);
        private readonly PushButtonPanel panel = new PushButtonPanel("Panel", 5, "");

        /// <summary>
        /// A panel with one pair; the upper button switches the group on.
        /// </summary>
        public ButtonPanelTests()
        {
            ControlPanel.AddGroup(group);
            var upper = new PushButton(panel, "Hall|On|", 0, 0, "", true, "");
            var on = new Core.Action(ActionType.GROUP_SET);
            on.Parameters.Add(new ActionParameter("IdGroup", group.Id.ToString(), on));
            on.Parameters.Add(new ActionParameter("PowerState", "1", on));
            upper.Actions.Add(on);
            panel.AddButtonGroup(new PushButtonGroup(Guid.NewGuid(), panel, upper, new PushButton(panel, "Hall|Off|", 0, 0, "", true, ""), 0));
            ControlPanel.AddButtonPanel(panel);
            panel.ButtonGroupsRepairIds();
        }

        [Fact]
        public void PressingAButtonRunsItsActions()
        {
            IRenderedComponent<IComponent> buttons = RenderPanel<Buttons>();
            buttons.Find(".buttons-button-uppper").MouseDown();

            Assert.Equal(PowerState.ON, group.Power);
        }

        /// <summary>
        /// A tap gives a touch and then the mouse press a browser adds; the actions run once. The
        /// group is switched off in between, so a second run would switch it on again.
        /// </summary>
        [Fact]
        public void ATapRunsTheActionsOnce()
        {
            IRenderedComponent<IComponent> buttons = RenderPanel<Buttons>();
            buttons.Find(".buttons-button-uppper").TouchStart();
            Assert.Equal(PowerState.ON, group.Power);
            group.Power = PowerState.OFF;
            buttons.Find(".buttons-button-uppper").MouseDown();

            Assert.Equal(PowerState.OFF, group.Power);
        }

        /// <summary>
        /// A pair added in edit mode has never been shown outside it, so it has no animation; a
        /// press on it still runs the actions.
        /// </summary>
        [Fact]
        public void InEditModeANewPairsButtonRunsItsActions()
        {
            IRenderedComponent<IComponent> buttons = RenderPanel<Buttons>();
            buttons.InvokeAsync(() => Device.Context.RaiseAction(Context.Action.ButtonsStartEdit));
            buttons.Find(".buttons-new-button").Click();
            panel.ButtonGroups.Values.Single(g => g.Order == 1).UpperButton.Actions.Add(panel.ButtonGroups.Values.Single(g => g.Order == 0).UpperButton.Actions[0]);
            buttons.FindAll(".buttons-button-uppper")[1].MouseDown();

            Assert.Equal(PowerState.ON, group.Power);
        }

        /// <summary>
        /// A pair added after the first one and the first one deleted: the one left is saved
        /// with order 0.
        /// </summary>
        [Fact]
        public void AddedAndDeletedPairsKeepTheOrderSaved()
        {
            IRenderedComponent<IComponent> buttons = RenderPanel<Buttons>();
            buttons.InvokeAsync(() => Device.Context.RaiseAction(Context.Action.ButtonsStartEdit));
            buttons.Find(".buttons-new-button").Click();
            buttons.FindAll(".buttons-button-edit-wrapper")[0].Click();
            buttons.Find(".del").Click();
            ClickButton(buttons, 29);

            PushButtonGroup left = Db.LoadButtonPanels().Single().ButtonGroups.Values.Single();
            Assert.Equal("*****|***|*****", left.UpperButton.Name);
            Assert.Equal(0, left.Order);
        }

        [Fact]
        public void EditedButtonIsSavedWithItsLabelsAndStyle()
        {
            IRenderedComponent<IComponent> buttons = RenderPanel<Buttons>();
            buttons.InvokeAsync(() => Device.Context.RaiseAction(Context.Action.ButtonsStartEdit));
            buttons.Find(".buttons-button-edit-wrapper").Click();
            buttons.Find(".upper-edit").Click();
            var inputs = buttons.FindAll("._new-text-input");
            inputs[0].Input("Lamp");
            inputs[1].Input("Dim");
            inputs[2].Input("Hall");
            buttons.Find("._new-modal .switch").Click();
            ClickButton(buttons, 196);

            PushButton saved = Db.LoadButtonPanels().Single().ButtonGroups.Values.Single().UpperButton;
            Assert.Equal("Lamp|Dim|Hall", saved.Name);
            Assert.Equal("interactive", saved.Style);
            Assert.Equal(ActionType.GROUP_SET, saved.Actions.Single().ActionType);
            Assert.Equal("Lamp", buttons.Find(".buttons-button-name").TextContent);
        }

        /// <summary>
        /// The move icons stop their click from reaching the pair's edit bar, so the next click
        /// on a bar after a move is a real one and focuses that pair.
        /// </summary>
        [Fact]
        public void AfterAMoveOneClickFocusesAPair()
        {
            IRenderedComponent<IComponent> buttons = RenderPanel<Buttons>();
            buttons.InvokeAsync(() => Device.Context.RaiseAction(Context.Action.ButtonsStartEdit));
            buttons.Find(".buttons-new-button").Click();
            buttons.Find(".down").Click();
            buttons.FindAll(".buttons-button-edit-wrapper")[1].Click();

            Assert.Contains("focused", buttons.FindAll(".buttons-button-edit-wrapper")[1].ClassName);
        }
    }
}
