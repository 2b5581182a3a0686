using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Ralrorex.Core;
using Ralrorex.GUI.Shared;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Ralrorex.GUI.Panels.Buttons
{
    /// <summary>
    /// Dialog editing one button of a pair: its name and two labels (stored as
    /// "name|primary label|secondary label"), its style (interactive or plain) and its actions.
    /// Saving stores the button's group through the control panel and calls OnSave.
    /// </summary>
    public class ButtonGroupEdit : ComponentBase
    {
        public enum Side { Upper, Lower }

        [Inject]
        private GuiTextManager guiTextManager { get; set; }
        [Inject]
        private ControlPanel controlPanel { get; set; }

        [Parameter]
        public System.Action OnSave { get; set; }

        private NewModal modal;
        private PushButton button;
        private Side side;
        private string name;
        private string labelPrimary;
        private string labelSecondary;
        private bool interactive;
        private List<Core.Action> actions = new List<Core.Action>();

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<NewModal>(0);
            builder.AddAttribute(1, "Size", NewModal.ModalSize.Large);
            builder.AddAttribute(2, "ChildContent", (RenderFragment)(content =>
            {
                content.OpenElement(3, "div");
                content.AddAttribute(4, "class", "_new-modal-heading");
                content.OpenElement(5, "div");
                content.AddContent(6, GetText(26) + (side == Side.Upper ? " ▲" : " ▼"));
                content.CloseElement();
                content.OpenElement(7, "div");
                content.AddAttribute(8, "class", "storno");
                content.AddAttribute(9, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => modal.Hide()));
                content.AddMarkupContent(10, "×");
                content.CloseElement();
                content.CloseElement();

                content.AddContent(20, TextInput(3, name, value => name = value));
                content.AddContent(21, TextInput(360, labelPrimary, value => labelPrimary = value));
                content.AddContent(22, TextInput(361, labelSecondary, value => labelSecondary = value));

                content.OpenElement(50, "div");
                content.AddAttribute(51, "class", "_new-form-wrapper");
                content.OpenElement(52, "div");
                content.AddAttribute(53, "class", "_new-form-label");
                content.AddContent(54, GetText(362));
                content.CloseElement();
                content.OpenComponent<NewSwitch>(55);
                content.AddAttribute(56, "Value", interactive);
                content.AddAttribute(57, "ValueChanged", (Action<bool>)(value => interactive = value));
                content.CloseComponent();
                content.CloseElement();

                content.OpenElement(60, "div");
                content.AddAttribute(61, "class", "_new-form-wrapper");
                content.OpenElement(62, "div");
                content.AddAttribute(63, "class", "_new-form-label");
                content.AddContent(64, GetText(17));
                content.CloseElement();
                content.OpenComponent<Ralrorex.Components.ActionsManager>(65);
                content.AddAttribute(66, "Actions", actions);
                content.CloseComponent();
                content.CloseElement();

                content.OpenElement(70, "div");
                content.AddAttribute(71, "class", "_new-modal-buttons");
                content.OpenComponent<NewButton>(72);
                content.AddAttribute(73, "Type", NewButton.Style.Blue);
                content.AddAttribute(74, "OnClick", Save);
                content.AddAttribute(75, "ChildContent", (RenderFragment)(text => text.AddContent(76, GetText(196))));
                content.CloseComponent();
                content.OpenComponent<NewButton>(77);
                content.AddAttribute(78, "Type", NewButton.Style.Gray);
                content.AddAttribute(79, "OnClick", () => modal.Hide());
                content.AddAttribute(80, "ChildContent", (RenderFragment)(text => text.AddContent(81, GetText(4))));
                content.CloseComponent();
                content.CloseElement();
            }));
            builder.AddComponentReferenceCapture(90, reference => modal = (NewModal)reference);
            builder.CloseComponent();
        }

        /// <summary>
        /// A label above a text input.
        /// </summary>
        private RenderFragment TextInput(int textId, string value, Action<string> changed) => content =>
        {
            content.OpenElement(0, "div");
            content.AddAttribute(1, "class", "_new-form-wrapper");
            content.OpenElement(2, "div");
            content.AddAttribute(3, "class", "_new-form-label");
            content.AddContent(4, GetText(textId));
            content.CloseElement();
            content.OpenComponent<NewInputText>(5);
            content.AddAttribute(6, "Value", value);
            content.AddAttribute(7, "OnChange", changed);
            content.CloseComponent();
            content.CloseElement();
        };

        /// <summary>
        /// Opens the dialog on a copy of the button's values; the button changes only on save.
        /// </summary>
        public void Show(PushButton button, Side side)
        {
            this.button = button;
            this.side = side;
            string[] split = button.Name.Split('|');
            name = split[0];
            labelPrimary = split.Length > 1 ? split[1] : "";
            labelSecondary = split.Length > 2 ? split[2] : "";
            interactive = button.Style == "interactive";
            actions = new List<Core.Action>(button.Actions);
            modal.Show();
        }

        private void Save()
        {
            button.Name = name + "|" + labelPrimary + "|" + labelSecondary;
            button.Style = interactive ? "interactive" : "";
            button.Actions = actions;
            controlPanel.SaveButtonGroup(button.Panel.ButtonGroups.Values.First(g => g.UpperButton == button || g.LowerButton == button));
            modal.Hide();
            button.RaiseChanged();
            OnSave?.Invoke();
        }

        private string GetText(int id)
        {
            return guiTextManager.GetTextFirstUpper(id, controlPanel.Settings.Language);
        }
    }
}
