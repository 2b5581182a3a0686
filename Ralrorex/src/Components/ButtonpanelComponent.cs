/*
 * Renders a push-button panel as a CSS grid of clickable tiles, and in edit mode lets the user
 * add, edit, delete and reorder buttons through three Blazorise modals. The render tree is built
 * by hand: BuildRenderTree lays out the tiles, then calls BuildButtonModal twice (add and edit)
 * and BuildDeleteModal once. The two button modals share one set of form fields (name, colours,
 * font size, action list), so each Show method must reset or load those fields before opening its
 * modal. Changes go both to the in-memory panel and to the injected control panel. Panel events
 * trigger a re-render, and the subscriptions are removed on dispose.
 */
using Blazorise;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Ralrorex.Core;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Linq.Expressions;
using Action = Ralrorex.Core.Action;
using Color = System.Drawing.Color;

namespace Ralrorex.Components
{
    public partial class ButtonpanelComponent : ComponentBase, IDisposable
    {
        /// <summary>
        /// The panel whose buttons are shown; the component subscribes to its events once in
        /// OnInitialized.
        /// </summary>
        [Parameter]
        public PushButtonPanel PushButtonPanelObject { get; set; }

        /// <summary>
        /// When true, tiles open the edit modal instead of running their actions, and delete, move
        /// and add controls are rendered.
        /// </summary>
        [Parameter]
        public bool EditMode { get; set; }
        [Inject]
        private JBlazor.NotificationState notificationState { get; set; }
        [Inject]
        private Ralrorex.Core.ControlPanel controlPanel { get; set; }
        /// <summary>
        /// These three references are assigned by AddComponentReferenceCapture during rendering, so
        /// they stay null until the first render that reaches the modals.
        /// </summary>
        private Blazorise.Modal modalAddButton;
        private Blazorise.Modal modalEditButton;
        private Blazorise.Modal modalDeleteButton;
        /// <summary>
        /// Working values for whichever button modal is open; both the add and edit modals read and
        /// write these same fields.
        /// </summary>
        private string modalButtonName;
        private int modalTextSize;
        private Color modalColor;
        private Color modalForeColor;
        private List<Action> actions;
        /// <summary>
        /// The button chosen for editing or deletion; it is set by the edit and delete Show methods
        /// and read by SaveButton and DeleteButton.
        /// </summary>
        private PushButton editedButton;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // With no panel nothing is rendered, including the modals, so the modal reference
            // fields stay null.
            if (PushButtonPanelObject == null)
            {
                return;
            }
            builder.OpenElement(0, "div");
            // The grid gets one column per RowCount, each at least 100px wide and sharing the free
            // space equally.
            builder.AddAttribute(1, "style", $"grid-template-columns: repeat({PushButtonPanelObject.RowCount}, minmax(100px, 1fr));");
            builder.AddAttribute(2, "class", "button-panel-grid");
            // Tiles appear in ascending Order. Each lambda below captures this iteration's own
            // button, because foreach declares a fresh variable on every pass.
            foreach (PushButton button in PushButtonPanelObject.Buttons.OrderBy(b => b.Order))
            {
                if (EditMode)
                {
                    builder.OpenElement(3, "div");
                    builder.AddAttribute(4, "style", button.Style + " position:relative; cursor:default;");
                    // Clicking anywhere on the tile opens the edit modal; the icons inside stop
                    // propagation so they do not also trigger this.
                    builder.AddAttribute(5, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ModalEditButton_Show(button)));
                    builder.AddContent(6, ActionIcon("fas fa-trash-alt", "position:absolute;top:10px;right:10px;font-size:1.5rem;", () => ModalDeleteButton_Show(button)));
                    // Reorder arrows appear only when there are two or more buttons. The left
                    // arrow is left out at Order 0 and the right arrow at Order Count-1, so a
                    // panel of three shows only a right arrow on the first tile and only a left
                    // arrow on the last.
                    if (PushButtonPanelObject.Buttons.Count > 1)
                    {
                        if (button.Order != 0)
                        {
                            builder.AddContent(7, ActionIcon("fas fa-arrow-left", "position:absolute;bottom:10px;left:10px;font-size:1.5rem;", () => MoveDown(button)));
                        }
                        if (button.Order != PushButtonPanelObject.Buttons.Count - 1)
                        {
                            builder.AddContent(8, ActionIcon("fas fa-arrow-right", "position:absolute;bottom:10px;right:10px;font-size:1.5rem;", () => MoveUp(button)));
                        }
                    }
                    builder.OpenElement(9, "div");
                    builder.AddContent(10, button.Name);
                    builder.CloseElement();
                    builder.CloseElement();
                }
                else
                {
                    // The edit and view branches use distinct sequence numbers, so the diff treats
                    // them as different frames when EditMode toggles.
                    builder.OpenElement(11, "div");
                    builder.AddAttribute(12, "style", button.Style + " position:relative;");
                    builder.AddAttribute(13, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ClickButton(button)));
                    builder.OpenElement(14, "div");
                    builder.AddContent(15, button.Name);
                    builder.CloseElement();
                    builder.CloseElement();
                }
            }
            if (EditMode)
            {
                builder.OpenElement(16, "div");
                builder.AddAttribute(17, "style", "background: lightgray;color:black;");
                // The trailing tile opens the add modal, which resets all form fields first.
                builder.AddAttribute(18, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ModalAddButton_Show));
                builder.AddMarkupContent(19, "<div>Přidat nové tlačítko</div>");
                builder.CloseElement();
            }
            builder.CloseElement();

            // Regions give each helper its own sequence-number scope, so BuildButtonModal can be
            // called twice with numbers starting at 0 without the two modals colliding in the
            // diff.
            builder.OpenRegion(20);
            // Each call passes its confirm handler, a cancel that hides its own modal, and a
            // setter that stores the rendered Modal into the matching field.
            BuildButtonModal(builder, "Přidání tlačítka", "Vytvořit tlačítko", AddButton, () => modalAddButton.Hide(), modal => modalAddButton = modal);
            builder.CloseRegion();
            builder.OpenRegion(21);
            BuildButtonModal(builder, "Úprava tlačítka", "Uložit tlačítko", SaveButton, () => modalEditButton.Hide(), modal => modalEditButton = modal);
            builder.CloseRegion();
            builder.OpenRegion(22);
            BuildDeleteModal(builder);
            builder.CloseRegion();
        }

        /// <summary>
        /// Builds a clickable icon. Stop-propagation on click keeps the event from reaching the
        /// enclosing tile, so deleting or moving does not also open the edit modal.
        /// </summary>
        private RenderFragment ActionIcon(string cssClass, string style, System.Action onClick) => icon =>
        {
            icon.OpenElement(0, "i");
            icon.AddAttribute(1, "class", cssClass);
            icon.AddAttribute(2, "style", style);
            icon.AddAttribute(3, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, onClick));
            icon.AddEventStopPropagationAttribute(4, "onclick", true);
            icon.CloseElement();
        };

        /// <summary>
        /// Wraps plain text in a Blazorise FieldLabel.
        /// </summary>
        private static RenderFragment FieldLabelText(string text) => label =>
        {
            label.OpenComponent<FieldLabel>(0);
            label.AddAttribute(1, "ChildContent", (RenderFragment)(content => content.AddContent(2, text)));
            label.CloseComponent();
        };

        /// <summary>
        /// Renders a label and a native colour input. The value is shown as #RRGGBB, and on change
        /// the picked hex string is parsed back with ColorTranslator.FromHtml and passed to
        /// setColor. Because the callback has this component as receiver, the component re-renders
        /// after it.
        /// </summary>
        private RenderFragment ColorField(string label, Color value, System.Action<Color> setColor) => field =>
        {
            field.AddContent(0, FieldLabelText(label));
            field.OpenElement(1, "input");
            field.AddAttribute(2, "type", "color");
            field.AddAttribute(3, "value", HexConverter(value));
            field.AddAttribute(4, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => setColor(ColorTranslator.FromHtml(e.Value.ToString()))));
            field.CloseElement();
        };

        /// <summary>
        /// Builds the form body shared by the add and edit modals. It reads the current modal
        /// fields, writes them back through callbacks, and hands the working action list to
        /// ActionsManager.
        /// </summary>
        private void BuildButtonForm(RenderTreeBuilder form)
        {
            form.OpenComponent<Field>(0);
            form.AddAttribute(1, "ChildContent", (RenderFragment)(field =>
            {
                field.AddContent(2, FieldLabelText("Název tlačítka"));
                field.OpenComponent<TextEdit>(3);
                field.AddAttribute(4, "Text", modalButtonName);
                // The name callback re-renders so that CannotSave is evaluated again and the
                // confirm button enables or disables as the user types.
                field.AddAttribute(5, "TextChanged", EventCallback.Factory.Create<string>(this, value =>
                {
                    modalButtonName = value;
                    this.StateHasChanged();
                }));
                field.CloseComponent();
            }));
            form.CloseComponent();
            form.OpenComponent<Field>(6);
            form.AddAttribute(7, "ChildContent", ColorField("Barva pozadí tlačítka", modalColor, color => modalColor = color));
            form.CloseComponent();
            form.OpenComponent<Field>(8);
            form.AddAttribute(9, "ChildContent", ColorField("Barva textu tlačítka", modalForeColor, color => modalForeColor = color));
            form.CloseComponent();
            form.OpenComponent<Field>(10);
            form.AddAttribute(11, "ChildContent", (RenderFragment)(field =>
            {
                field.AddContent(12, FieldLabelText("Velikos písma v pixelech"));
                // Font size is limited to 10–100 by the editor's Min and Max. ValueExpression is
                // supplied alongside Value and ValueChanged, as in Blazor two-way binding.
                field.OpenComponent<NumericEdit<int>>(13);
                field.AddAttribute(14, "Min", 10);
                field.AddAttribute(15, "Max", 100);
                field.AddAttribute(16, "Value", modalTextSize);
                field.AddAttribute(17, "ValueChanged", EventCallback.Factory.Create<int>(this, value => modalTextSize = value));
                field.AddAttribute(18, "ValueExpression", (Expression<Func<int>>)(() => modalTextSize));
                field.CloseComponent();
            }));
            form.CloseComponent();
            form.OpenComponent<Field>(19);
            form.AddAttribute(20, "ChildContent", FieldLabelText("Akce"));
            form.CloseComponent();
            form.OpenComponent<ActionsManager>(21);
            form.AddAttribute(22, "Actions", actions);
            // This is passed as a plain delegate rather than an EventCallback, so no automatic
            // re-render follows; the handler requests one itself.
            form.AddAttribute(23, "OnActionsChanged", new System.Action<List<Action>>(ActionsManager_OnActionsChanged));
            form.CloseComponent();
        }

        /// <summary>
        /// Builds one add or edit modal. Title, confirm label and confirm handler are the only
        /// differences between the two uses, and the body is always BuildButtonForm. The capture
        /// delegate stores the rendered Modal so the Show methods can open it.
        /// </summary>
        private void BuildButtonModal(RenderTreeBuilder builder, string title, string confirmText, System.Action confirm, System.Action cancel, System.Action<Modal> capture)
        {
            builder.OpenComponent<Modal>(0);
            builder.AddAttribute(1, "Style", "color:black;");
            builder.AddAttribute(2, "ChildContent", (RenderFragment)(modal =>
            {
                modal.OpenComponent<ModalBackdrop>(3);
                modal.CloseComponent();
                modal.OpenComponent<ModalContent>(4);
                modal.AddAttribute(5, "IsCentered", true);
                modal.AddAttribute(6, "Size", ModalSize.ExtraLarge);
                modal.AddAttribute(7, "ChildContent", (RenderFragment)(content =>
                {
                    content.OpenComponent<ModalHeader>(8);
                    content.AddAttribute(9, "ChildContent", (RenderFragment)(header =>
                    {
                        header.OpenComponent<ModalTitle>(10);
                        header.AddAttribute(11, "Style", "color: black");
                        header.AddAttribute(12, "ChildContent", (RenderFragment)(text => text.AddContent(13, title)));
                        header.CloseComponent();
                    }));
                    content.CloseComponent();
                    content.OpenComponent<ModalBody>(14);
                    content.AddAttribute(15, "ChildContent", (RenderFragment)BuildButtonForm);
                    content.CloseComponent();
                    content.OpenComponent<ModalFooter>(16);
                    content.AddAttribute(17, "ChildContent", (RenderFragment)(footer =>
                    {
                        footer.OpenComponent<Button>(18);
                        // The confirm button is disabled while CannotSave is true, that is, while
                        // the name is empty or there are no actions.
                        footer.AddAttribute(19, "Disabled", CannotSave());
                        footer.AddAttribute(20, "Color", Blazorise.Color.Success);
                        footer.AddAttribute(21, "Clicked", EventCallback.Factory.Create(this, confirm));
                        footer.AddAttribute(22, "ChildContent", (RenderFragment)(text => text.AddContent(23, confirmText)));
                        footer.CloseComponent();
                        footer.OpenComponent<Button>(24);
                        footer.AddAttribute(25, "Color", Blazorise.Color.Secondary);
                        footer.AddAttribute(26, "Clicked", EventCallback.Factory.Create(this, cancel));
                        footer.AddAttribute(27, "ChildContent", (RenderFragment)(text => text.AddContent(28, "Storno")));
                        footer.CloseComponent();
                    }));
                    content.CloseComponent();
                }));
                modal.CloseComponent();
            }));
            // The reference capture must come after the attributes and before CloseComponent, as
            // RenderTreeBuilder requires.
            builder.AddComponentReferenceCapture(29, value => capture((Modal)value));
            builder.CloseComponent();
        }

        /// <summary>
        /// Builds the confirmation modal for deleting editedButton. Its confirm button calls
        /// DeleteButton and its cancel button only hides the modal.
        /// </summary>
        private void BuildDeleteModal(RenderTreeBuilder builder)
        {
            builder.OpenComponent<Modal>(0);
            builder.AddAttribute(1, "ChildContent", (RenderFragment)(modal =>
            {
                modal.OpenComponent<ModalBackdrop>(2);
                modal.CloseComponent();
                modal.OpenComponent<ModalContent>(3);
                modal.AddAttribute(4, "IsCentered", true);
                modal.AddAttribute(5, "ChildContent", (RenderFragment)(content =>
                {
                    content.OpenComponent<ModalHeader>(6);
                    content.AddAttribute(7, "ChildContent", (RenderFragment)(header =>
                    {
                        header.OpenComponent<ModalTitle>(8);
                        header.AddAttribute(9, "Style", "color:red;");
                        header.AddAttribute(10, "ChildContent", (RenderFragment)(text => text.AddContent(11, "Odstranění tlačítka")));
                        header.CloseComponent();
                    }));
                    content.CloseComponent();
                    content.OpenComponent<ModalBody>(12);
                    content.AddAttribute(13, "ChildContent", (RenderFragment)(body =>
                    {
                        body.OpenComponent<Text>(14);
                        body.AddAttribute(15, "Color", TextColor.Danger);
                        body.AddAttribute(16, "ChildContent", (RenderFragment)(text => text.AddContent(17, "Opravdu chcete odstranit tuto tlačítko?")));
                        body.CloseComponent();
                    }));
                    content.CloseComponent();
                    content.OpenComponent<ModalFooter>(18);
                    content.AddAttribute(19, "ChildContent", (RenderFragment)(footer =>
                    {
                        footer.OpenComponent<Button>(20);
                        footer.AddAttribute(21, "Color", Blazorise.Color.Danger);
                        footer.AddAttribute(22, "Clicked", EventCallback.Factory.Create(this, DeleteButton));
                        footer.AddAttribute(23, "ChildContent", (RenderFragment)(text => text.AddContent(24, "Odstranit")));
                        footer.CloseComponent();
                        footer.OpenComponent<Button>(25);
                        footer.AddAttribute(26, "Color", Blazorise.Color.Secondary);
                        footer.AddAttribute(27, "Clicked", EventCallback.Factory.Create(this, () => modalDeleteButton.Hide()));
                        footer.AddAttribute(28, "ChildContent", (RenderFragment)(text => text.AddContent(29, "Storno")));
                        footer.CloseComponent();
                    }));
                    content.CloseComponent();
                }));
                modal.CloseComponent();
            }));
            builder.AddComponentReferenceCapture(30, value => modalDeleteButton = (Modal)value);
            builder.CloseComponent();
        }

        /// <summary>
        /// The action list starts empty so CannotSave can read actions.Count before any modal has
        /// been opened. Panel events are subscribed here once and removed in Dispose.
        /// </summary>
        protected override void OnInitialized()
        {
            actions = new List<Action>();
            if (PushButtonPanelObject!=null)
            {
                PushButtonPanelObject.ButtonAdded += PushButtonPanel_ButtonAdded;
                PushButtonPanelObject.ButtonRemoved += PushButtonPanel_ButtonRemoved;
                PushButtonPanelObject.OrderChanged += PushButtonPanel_OrderChanged;
            }
        }
        /// <summary>
        /// Shows a two-second success notification with the button name, then asks the control
        /// panel to execute the button's actions.
        /// </summary>
        private void ClickButton(PushButton button)
        {
            notificationState.AddNotification($"Akce tlačítka {button.Name} zahájena", JBlazor.NotificationStyle.Success, 2000);
            controlPanel.ExecuteAction(button);
        }
        private bool CannotSave()
        {
            return modalButtonName == "" || !(actions.Count > 0);
        }

        /// <summary>
        /// Resets every shared form field to the add defaults before showing the modal; otherwise
        /// values left by a previous edit would appear. StateHasChanged runs first so the modal
        /// opens with the reset values rendered.
        /// </summary>
        private void ModalAddButton_Show()
        {
            actions = new List<Action>();
            modalButtonName = "";
            modalColor = Color.LightBlue;
            modalForeColor = Color.Black;
            modalTextSize = 20;
            this.StateHasChanged();
            modalAddButton.Show();
        }
        private void ModalDeleteButton_Show(PushButton button)
        {
            editedButton = button;
            modalDeleteButton.Show();
        }
        /// <summary>
        /// Loads the button into the form. The actions are copied into a new list, so changes made
        /// in ActionsManager do not reach the button until SaveButton assigns the list.
        /// </summary>
        private void ModalEditButton_Show(PushButton button)
        {
            editedButton = button;
            actions = new List<Action>();
            actions.AddRange(button.Actions);
            modalButtonName = button.Name;
            Dictionary<string, string> styleParts = new Dictionary<string, string>();
            // Parses the inline style back into fields. For example, "background-color: #ADD8E6;
            // color:#000000; font-size: 20px;" splits into three declarations (the trailing empty
            // one is dropped), and each becomes a lower-cased key and value pair.
            string[] styles =  button.Style.Split(';', System.StringSplitOptions.RemoveEmptyEntries);
            foreach (string style in styles)
            {
                string[] parts = style.Split(':', System.StringSplitOptions.RemoveEmptyEntries);
                // Declarations that do not split into exactly two parts on ':' are skipped. A key
                // that appears twice makes Dictionary.Add throw.
                if (parts.Length==2)
                {
                    styleParts.Add(parts[0].Trim().ToLower(), parts[1].Trim().ToLower());
                }
            }
            // Missing keys fall back to the add defaults: LightBlue, Black and 20px. "20px"
            // becomes 20 after "px" is removed, and a value that is still not an integer makes
            // int.Parse throw.
            modalColor = styleParts.ContainsKey("background-color") ? ColorTranslator.FromHtml(styleParts["background-color"]) : Color.LightBlue;
            modalForeColor = styleParts.ContainsKey("color") ? ColorTranslator.FromHtml(styleParts["color"]) : Color.Black;
            modalTextSize = styleParts.ContainsKey("font-size") ? int.Parse(styleParts["font-size"].Replace("px", "")) : 20;
            this.StateHasChanged();
            modalEditButton.Show();
        }
        /// <summary>
        /// Builds a new button from the form and passes the current button count to the
        /// constructor. The style uses the same layout that ModalEditButton_Show parses back.
        /// </summary>
        private void AddButton()
        {
            
            PushButton button = new PushButton(PushButtonPanelObject, modalButtonName, 0, PushButtonPanelObject.Buttons.Count, $"background-color: {HexConverter(modalColor)}; color:{HexConverter(modalForeColor)}; font-size: {modalTextSize}px;", true, "");
            // The working list itself becomes the button's action list; the next add or edit
            // replaces the field with a new list, so the two do not stay linked.
            button.Actions = actions;
            PushButtonPanelObject.AddButton(button);
            modalAddButton.Hide();
            // The button is added to the in-memory panel before it is persisted, and the modal is
            // closed between the two steps.
            controlPanel.SaveButton(button);
            this.StateHasChanged();
        }
        /// <summary>
        /// Removes editedButton from the panel and from the control panel; the modal is hidden even
        /// when no button is selected.
        /// </summary>
        private void DeleteButton()
        {
            if (editedButton != null)
            {
                PushButtonPanelObject.RemoveButton(editedButton);
                controlPanel.DeleteButton(editedButton);
            }
            modalDeleteButton.Hide();
            this.StateHasChanged();
        }
        /// <summary>
        /// Writes the form fields back onto editedButton, rebuilding Style in the same format
        /// AddButton uses, and persists it. The re-render comes from the Clicked EventCallback.
        /// </summary>
        private void SaveButton()
        {
            if (editedButton!=null)
            {
                editedButton.Actions = actions;
                editedButton.Style = $"background-color: {HexConverter(modalColor)}; color:{HexConverter(modalForeColor)}; font-size: {modalTextSize}px;";
                editedButton.Name = modalButtonName;
                controlPanel.SaveButton(editedButton);
            }
            modalEditButton.Hide();
        }
        /// <summary>
        /// Called by ActionsManager with its current list. InvokeAsync moves the re-render onto the
        /// renderer's context, so the confirm button's disabled state picks up the new action
        /// count.
        /// </summary>
        private void ActionsManager_OnActionsChanged(List<Ralrorex.Core.Action> actions)
        {
            this.actions = actions;
            InvokeAsync(() =>{this.StateHasChanged(); });
        }
        /// <summary>
        /// Formats the RGB channels as two-digit upper-case hex and drops alpha; Color.LightBlue
        /// (173, 216, 230) becomes "#ADD8E6".
        /// </summary>
        private string HexConverter(System.Drawing.Color c)
        {
            return "#" + c.R.ToString("X2") + c.G.ToString("X2") + c.B.ToString("X2");
        }
        /// <summary>
        /// Swaps Order with the button one position earlier, moving this tile one place left in the
        /// grid. With orders 1 and 2, the button at 2 becomes 1 and its neighbour becomes 2. If no
        /// button holds Order-1, nothing is swapped, but the panel is still saved and RepairOrder
        /// still runs.
        /// </summary>
        private void MoveDown(PushButton button)
        {
            PushButton previous = PushButtonPanelObject.Buttons.Find(b => b.Order == button.Order - 1);
            if (previous !=null)
            {
                button.Order--;
                previous.Order++;
            }
            controlPanel.SaveButtonPanel(PushButtonPanelObject);
            PushButtonPanelObject.RepairOrder();
        }
        /// <summary>
        /// The mirror of MoveDown: it swaps with the button at Order+1, moving the tile one place
        /// right.
        /// </summary>
        private void MoveUp(PushButton button)
        {
            PushButton next = PushButtonPanelObject.Buttons.Find(b => b.Order == button.Order + 1);
            if (next != null)
            {
                button.Order++;
                next.Order--;
            }
            controlPanel.SaveButtonPanel(PushButtonPanelObject);
            PushButtonPanelObject.RepairOrder();
        }
        /// <summary>
        /// Panel events may be raised outside the renderer's context, so these handlers re-render
        /// through InvokeAsync.
        /// </summary>
        private void PushButtonPanel_ButtonAdded(object sender, EventArgs e)
        {
            InvokeAsync(() => { this.StateHasChanged(); });
        }
        private void PushButtonPanel_ButtonRemoved(object sender, EventArgs e)
        {
            InvokeAsync(() => { this.StateHasChanged(); });
        }
        /// <summary>
        /// A change of order is also persisted for the whole panel before the re-render.
        /// </summary>
        private void PushButtonPanel_OrderChanged()
        {
            controlPanel.SaveButtonPanel(PushButtonPanelObject);
            InvokeAsync(() => { this.StateHasChanged(); });
        }

        /// <summary>
        /// Unsubscribes all three handlers so the panel no longer calls into this component after
        /// it is removed.
        /// </summary>
        void IDisposable.Dispose()
        {
            if (PushButtonPanelObject != null)
            {
                PushButtonPanelObject.ButtonAdded -= PushButtonPanel_ButtonAdded;
                PushButtonPanelObject.ButtonRemoved -= PushButtonPanel_ButtonRemoved;
                PushButtonPanelObject.OrderChanged -= PushButtonPanel_OrderChanged;
            }
        }
    }
}
