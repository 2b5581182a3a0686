/*
 * Blazor component that displays the push-button panel chosen for the current client device and
 * lets the user add, rename and remove panels and append button groups. The cascading ClientDevice
 * setter wires up device and context events and calls SelectButton, which resolves the panel from
 * the context's selected id and moves the panel event subscriptions onto it. BuildRenderTree draws
 * the ordered button groups plus three modals whose references are captured for the action
 * handlers, and the add and edit forms share the newPanelName field. Events raised outside
 * rendering are passed through InvokeAsync before StateHasChanged, and Dispose detaches every
 * subscription.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using System;
using System.Drawing;
using System.Linq;
using Ralrorex.Core;
using Microsoft.JSInterop;
using static Ralrorex.Core.Context;
using Action = Ralrorex.Core.Context.Action;

namespace Ralrorex.GUI.Panels.Buttons
{
  public class Buttons : ComponentBase, IDisposable
  {
    /// <summary>
    /// Only takes effect when a ClientDevice is set, where GetCenterClasses adds the kiosk class.
    /// </summary>
    [CascadingParameter(Name = "Kiosk")]
    public bool Kiosk { get; set; }
    private ClientDevice clientDevice;
    [CascadingParameter(Name = "ClientDevice")]
    public ClientDevice ClientDevice
    {
      get
      {
        return clientDevice;
      }
      set
      {
        // Handlers move from the old device to the new one, so a replaced device no longer calls
        // into this component, and the panel is then resolved again for the new device's selected
        // id. Assigning the same instance again does nothing.
        if (clientDevice != value)
        {
          if (clientDevice != null)
          {
            clientDevice.Context.SelectedButtonsIdChanged -= ClientDeviceContext_ButtonsIdChanged;
            clientDevice.Context.ActionRaised -= ClientDeviceContext_ActionRaised;
            clientDevice.UserExtensionChanged -= ClientDevice_UserExtensionChanged;
          }
          clientDevice = value;
          if (clientDevice != null)
          {
            clientDevice.Context.SelectedButtonsIdChanged += ClientDeviceContext_ButtonsIdChanged;
            clientDevice.Context.ActionRaised += ClientDeviceContext_ActionRaised;
            clientDevice.UserExtensionChanged += ClientDevice_UserExtensionChanged;
            SelectButton();
          }
        }
      }
    }

    private ButtonsActionAnimation buttonsActionAnimation;
    /// <summary>
    /// Set by ButtonGroup_FocusedIn, which clears Focused on every other group of the panel when
    /// this changes.
    /// </summary>
    private PushButtonGroup focusedButtonGroup;
    private Shared.NewModal addButtonsPanel;
    private Shared.NewModal editButtonsPanel;
    private Shared.NewModal confirmRemove;

    /// <summary>
    /// Backs the name input in both the add and edit modals; it is cleared or prefilled when either
    /// modal is opened through ClientDeviceContext_ActionRaised.
    /// </summary>
    private string newPanelName;
    /// <summary>
    /// Panel currently shown; while it is null the button area is not rendered, but the three
    /// modals still are.
    /// </summary>
    private PushButtonPanel selectedButtons;
    private bool editMode;
    private double buttonRemWidth;
    private Rectangle buttonsFlexRectangle;

    [Inject]
    IJSRuntime js { get; set; }

    [Inject]
    BrowserResizeService browserResizeService { get; set; }

    [Inject]
    ControlPanel controlPanel { get; set; }

    [Inject]
    GuiTextManager guiTextManager { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
      if (selectedButtons != null)
      {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "buttons-flex" + GetCenterClasses());
        builder.AddAttribute(2, "id", "buttons-flex");
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "buttons-wrapper");
        // Groups are drawn by ascending Order rather than in dictionary order.
        foreach (PushButtonGroup buttonGroup in selectedButtons.ButtonGroups.Values.ToList().OrderBy(b => b.Order))
        {
          builder.OpenComponent<ButtonsButton>(5);
          builder.AddAttribute(6, "ButtonGroup", buttonGroup);
          builder.AddAttribute(7, "EditMode", editMode);
          // Each child reports focus back through this callback so that only one group stays
          // focused.
          builder.AddAttribute(8, "FocusedIn", new Action<PushButtonGroup>(ButtonGroup_FocusedIn));
          builder.CloseComponent();
        }
        // The add tile appears only in edit mode, which the ButtonsStartEdit and ButtonsStopEdit
        // actions switch on and off.
        if (editMode)
        {
          builder.OpenElement(9, "div");
          builder.AddAttribute(10, "class", "buttons-new-button");
          builder.AddAttribute(11, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddButton));
          builder.OpenElement(12, "div");
          builder.AddMarkupContent(13, "<div class=\"ralrorex-icon\">t</div>\r\n      ");
          builder.AddContent(14, GetText(20));
          builder.CloseElement();
          builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(15, "\r\n  ");
        builder.OpenComponent<ButtonsActionAnimation>(16);
        // Reference used by Button_ActionRaised; it is set only after a render in which a panel
        // was selected.
        builder.AddComponentReferenceCapture(17, component => buttonsActionAnimation = (ButtonsActionAnimation)component);
        builder.CloseComponent();
        builder.CloseElement();
      }

      // The three modals are rendered whether or not a panel is selected, so their references
      // exist when the action handler calls Show or Hide.
      builder.OpenComponent<Shared.NewModal>(18);
      builder.AddAttribute(19, "Size", Shared.NewModal.ModalSize.Medium);
      builder.AddAttribute(20, "ChildContent", (RenderFragment)(content =>
      {
        RenderModalHeading(content, () => addButtonsPanel.Hide());
        RenderNameForm(content, AddNewPanel);
        content.OpenElement(40, "div");
        content.AddAttribute(41, "class", "_new-modal-buttons");
        RenderModalButton(content, Shared.NewButton.Style.Blue, AddNewPanel, 317);
        content.AddMarkupContent(42, "\r\n  ");
        RenderModalButton(content, Shared.NewButton.Style.Gray, () => addButtonsPanel.Hide(), 4);
        content.CloseElement();
      }));
      builder.AddComponentReferenceCapture(21, component => addButtonsPanel = (Shared.NewModal)component);
      builder.CloseComponent();
      builder.AddMarkupContent(22, "\r\n\r\n");

      builder.OpenComponent<Shared.NewModal>(23);
      builder.AddAttribute(24, "Size", Shared.NewModal.ModalSize.Medium);
      builder.AddAttribute(25, "ChildContent", (RenderFragment)(content =>
      {
        RenderModalHeading(content, () => editButtonsPanel.Hide());
        RenderNameForm(content, EditPanel);
        content.OpenElement(40, "div");
        content.AddAttribute(41, "class", "_new-modal-buttons");
        RenderModalButton(content, Shared.NewButton.Style.Blue, EditPanel, 318);
        content.AddMarkupContent(42, "\r\n  ");
        // Delete does not remove anything directly; it opens the confirmation modal, whose red
        // button calls RemovePanel.
        RenderModalButton(content, Shared.NewButton.Style.Red, () => confirmRemove.Show(1099), 319);
        content.AddMarkupContent(43, "\r\n  ");
        RenderModalButton(content, Shared.NewButton.Style.Gray, () => editButtonsPanel.Hide(), 4);
        content.CloseElement();
      }));
      builder.AddComponentReferenceCapture(26, component => editButtonsPanel = (Shared.NewModal)component);
      builder.CloseComponent();
      builder.AddMarkupContent(27, "\r\n\r\n");

      builder.OpenComponent<Shared.NewModal>(28);
      // No Size attribute is passed, so this modal keeps NewModal's default size.
      builder.AddAttribute(29, "ChildContent", (RenderFragment)(content =>
      {
        RenderModalHeading(content, () => confirmRemove.Hide());
        content.OpenElement(50, "div");
        content.AddAttribute(51, "class", "_new-form-wrapper");
        content.OpenElement(52, "div");
        content.AddContent(53, GetText(216));
        content.CloseElement();
        content.CloseElement();
        content.AddMarkupContent(54, "\r\n ");
        content.OpenElement(40, "div");
        content.AddAttribute(41, "class", "_new-modal-buttons");
        RenderModalButton(content, Shared.NewButton.Style.Red, RemovePanel, 319);
        content.AddMarkupContent(42, "\r\n  ");
        RenderModalButton(content, Shared.NewButton.Style.Gray, () => confirmRemove.Hide(), 4);
        content.CloseElement();
      }));
      builder.AddComponentReferenceCapture(30, component => confirmRemove = (Shared.NewModal)component);
      builder.CloseComponent();
    }

    /// <summary>
    /// Shared by all three modals; the close action is passed in so that the × hides the modal it
    /// belongs to. Sequence numbers are fixed inside the helper, so each call site produces the
    /// same frame sequence on every render.
    /// </summary>
    private void RenderModalHeading(RenderTreeBuilder content, System.Action close)
    {
      content.OpenElement(0, "div");
      content.AddAttribute(1, "class", "_new-modal-heading");
      content.OpenElement(2, "div");
      content.AddContent(3, GetText(210));
      content.CloseElement();
      content.OpenElement(4, "div");
      content.AddAttribute(5, "class", "storno");
      content.AddAttribute(6, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, close));
      content.AddMarkupContent(7, "×");
      content.CloseElement();
      content.CloseElement();
      content.AddMarkupContent(8, "\r\n ");
    }

    /// <summary>
    /// Submit runs when Enter is pressed in the input. Typing updates newPanelName through
    /// OnChange, and each render seeds the input from that field.
    /// </summary>
    private void RenderNameForm(RenderTreeBuilder content, System.Action submit)
    {
      content.OpenElement(10, "div");
      content.AddAttribute(11, "class", "_new-form-wrapper");
      content.OpenElement(12, "div");
      content.AddAttribute(13, "class", "_new-form-label");
      content.AddContent(14, GetText(3));
      content.CloseElement();
      content.AddMarkupContent(15, "\r\n  ");
      content.OpenComponent<Shared.NewInputText>(16);
      content.AddAttribute(17, "Value", newPanelName);
      content.AddAttribute(18, "OnEnter", submit);
      content.AddAttribute(19, "Placeholder", GetText(211));
      content.AddAttribute(20, "OnChange", new Action<string>(value => newPanelName = value));
      content.CloseComponent();
      content.CloseElement();
      content.AddMarkupContent(21, "\r\n ");
    }

    /// <summary>
    /// textId selects the localised caption through GetText.
    /// </summary>
    private void RenderModalButton(RenderTreeBuilder content, Shared.NewButton.Style style, System.Action onClick, int textId)
    {
      content.OpenComponent<Shared.NewButton>(30);
      content.AddAttribute(31, "Type", style);
      content.AddAttribute(32, "OnClick", onClick);
      content.AddAttribute(33, "ChildContent", (RenderFragment)(text => text.AddContent(34, GetText(textId))));
      content.CloseComponent();
    }

    /// <summary>
    /// Looks up text by numeric id in the control panel's current language, with the first letter
    /// capitalised, so captions follow a language change on the next render.
    /// </summary>
    private string GetText(int id)
    {
      return guiTextManager.GetTextFirstUpper(id, controlPanel.Settings.Language);
    }

    private void Button_ActionRaised()
    {
      buttonsActionAnimation.Show();
    }

    /// <summary>
    /// With a device, the order is: the panel whose Id equals the context's SelectedButtonsId, else
    /// the first panel, else null when no panels exist. Without a device, an existing selection is
    /// dropped to null, and an empty selection takes the first panel if there is one.
    /// </summary>
    private void SelectButton()
    {
      PushButtonPanel lastSelectedButton = selectedButtons;
      if (clientDevice != null)
      {
        selectedButtons = controlPanel.ButtonPanels.Find(b => b.Id == clientDevice.Context.SelectedButtonsId);
        if (selectedButtons == null && controlPanel.ButtonPanels.Count > 0)
        {
          selectedButtons = controlPanel.ButtonPanels.First();
        }
      }
      else if (selectedButtons == null && controlPanel.ButtonPanels.Count > 0)
      {
        selectedButtons = controlPanel.ButtonPanels.First();
      }
      else
      {
        selectedButtons = null;
      }
      // Subscriptions follow the panel. With no previous panel, the new one is subscribed;
      // otherwise they move only when the Id changes, e.g. switching from panel 2 to panel 5
      // unsubscribes 2 and subscribes 5.
      if (lastSelectedButton == null)
      {
        if (selectedButtons != null)
        {
          selectedButtons.ButtonGroupAdded += SelectedButtons_ButtonGroupAdded;
          selectedButtons.ButtonGroupRemoved += SelectedButtons_ButtonGroupRemoved;
          selectedButtons.OrderChanged += SelectedButtons_OrderChanged;
        }
      }
      else
      {
        if (selectedButtons != null && selectedButtons.Id != lastSelectedButton.Id)
        {
          if (lastSelectedButton != null)
          {
            lastSelectedButton.ButtonGroupAdded -= SelectedButtons_ButtonGroupAdded;
            lastSelectedButton.ButtonGroupRemoved -= SelectedButtons_ButtonGroupRemoved;
            lastSelectedButton.OrderChanged -= SelectedButtons_OrderChanged;
          }
          if (selectedButtons != null)
          {
            selectedButtons.ButtonGroupAdded += SelectedButtons_ButtonGroupAdded;
            selectedButtons.ButtonGroupRemoved += SelectedButtons_ButtonGroupRemoved;
            selectedButtons.OrderChanged += SelectedButtons_OrderChanged;
          }
        }
      }
    }

    /// <summary>
    /// Each class carries a leading space so it can be appended to buttons-flex; with both centre
    /// flags and Kiosk set, the result is " v-center h-center kiosk".
    /// </summary>
    private string GetCenterClasses()
    {
      string classes = "";
      if (clientDevice != null)
      {
        if (clientDevice.UserExtension != null)
        {
          if (clientDevice.UserExtension.PushButtonVerticalCenter)
          {
            classes += " v-center";
          }
          if (clientDevice.UserExtension.PushButtonHorizontalCenter)
          {
            classes += " h-center";
          }
        }
        if (Kiosk)
        {
          classes += " kiosk";
        }
      }
      return classes;
    }

    /// <summary>
    /// SelectButton still resolves from the context's selected id, with the first panel as
    /// fallback, so adding a panel does not by itself switch the view to it.
    /// </summary>
    private void AddNewPanel()
    {
      PushButtonPanel pushButtonPanel = new PushButtonPanel(newPanelName, 5, "");
      controlPanel.AddButtonPanel(pushButtonPanel);
      addButtonsPanel.Hide();
      SelectButton();
      StateHasChanged();
    }

    /// <summary>
    /// Renames the shown panel in place and persists it. It relies on a selected panel, since the
    /// edit modal is opened by the ButtonsEditPanel action, which already reads
    /// selectedButtons.Name.
    /// </summary>
    private void EditPanel()
    {
      selectedButtons.Name = newPanelName;
      controlPanel.SaveButtonPanel(selectedButtons);
      editButtonsPanel.Hide();
    }

    /// <summary>
    /// Both modals are hidden because the confirmation is opened from the edit modal, which is
    /// still shown. SelectButton then falls back to the first remaining panel when the context
    /// still names the removed one.
    /// </summary>
    private void RemovePanel()
    {
      controlPanel.RemoveButtonPanel(selectedButtons);
      confirmRemove.Hide();
      editButtonsPanel.Hide();
      SelectButton();
      StateHasChanged();
    }

    private void AddButton()
    {
      // The new group is made of two buttons created with identical initial arguments.
      PushButton button = new PushButton(selectedButtons, "*****|***|*****", 0, 0, "", true, "");
      PushButton button2 = new PushButton(selectedButtons, "*****|***|*****", 0, 0, "", true, "");
      // Order equals the current group count, e.g. 3 for a panel with three groups, so the new
      // group sorts after every group whose Order is lower.
      PushButtonGroup pushButtonGroup = new PushButtonGroup(System.Guid.NewGuid(), selectedButtons, button, button2, selectedButtons.ButtonGroups.Count);
      selectedButtons.AddButtonGroup(pushButtonGroup);
      controlPanel.SaveButtonPanel(selectedButtons);
      // Focused is set here because ButtonGroup_FocusedIn only clears the flag on the other
      // groups; that call also triggers the re-render.
      pushButtonGroup.Focused = true;
      ButtonGroup_FocusedIn(pushButtonGroup);
      selectedButtons.ButtonGroupsRepairIds();
    }

    private void ButtonGroup_FocusedIn(PushButtonGroup pushButtonGroup)
    {
      focusedButtonGroup = pushButtonGroup;
      foreach (PushButtonGroup pushButtonGroup1 in selectedButtons.ButtonGroups.Values)
      {
        if (pushButtonGroup1 != focusedButtonGroup)
        {
          pushButtonGroup1.Focused = false;
        }
      }
      StateHasChanged();
    }

    /// <summary>
    /// Panel events can arrive outside the renderer's context, so the re-render is dispatched
    /// through InvokeAsync; the removal and order handlers below follow the same pattern.
    /// </summary>
    private void SelectedButtons_ButtonGroupAdded(PushButtonGroup buttonGroup)
    {
      InvokeAsync(() =>
      {
        StateHasChanged();
      });
    }

    private void SelectedButtons_ButtonGroupRemoved(PushButtonGroup buttonGroup)
    {
      InvokeAsync(() =>
      {
        StateHasChanged();
      });
    }

    private void SelectedButtons_OrderChanged()
    {
      InvokeAsync(() =>
      {
        StateHasChanged();
      });
    }

    /// <summary>
    /// SelectButton runs synchronously inside the handler, and only the re-render goes through
    /// InvokeAsync.
    /// </summary>
    private void ClientDeviceContext_ButtonsIdChanged(int id)
    {
      SelectButton();
      InvokeAsync(() =>
      {
        StateHasChanged();
      });
    }

    /// <summary>
    /// Opening the add modal clears the shared name, and opening the edit modal prefills it with
    /// the current panel's name, which requires a selected panel. Actions not listed here are
    /// ignored.
    /// </summary>
    private void ClientDeviceContext_ActionRaised(Action action)
    {
      if (action == Action.ButtonsAddPanel)
      {
        newPanelName = "";
        addButtonsPanel.Show();
      }
      else if (action == Action.ButtonsEditPanel)
      {
        newPanelName = selectedButtons.Name;
        editButtonsPanel.Show();
      }
      else if (action == Action.ButtonsStartEdit)
      {
        editMode = true;
        StateHasChanged();
      }
      else if (action == Action.ButtonsStopEdit)
      {
        editMode = false;
        StateHasChanged();
      }
    }

    /// <summary>
    /// The centre flags are read from the user extension in GetCenterClasses, so a re-render is
    /// enough to apply a change.
    /// </summary>
    private void ClientDevice_UserExtensionChanged()
    {
      InvokeAsync(() =>
      {
        StateHasChanged();
      });
    }

    /// <summary>
    /// Detaches from the device, its context and the current panel so those objects stop calling
    /// into this component once it has been removed.
    /// </summary>
    void IDisposable.Dispose()
    {
      if (clientDevice != null)
      {
        clientDevice.Context.SelectedButtonsIdChanged -= ClientDeviceContext_ButtonsIdChanged;
        clientDevice.Context.ActionRaised -= ClientDeviceContext_ActionRaised;
        clientDevice.UserExtensionChanged -= ClientDevice_UserExtensionChanged;
      }
      if (selectedButtons != null)
      {
        selectedButtons.ButtonGroupAdded -= SelectedButtons_ButtonGroupAdded;
        selectedButtons.ButtonGroupRemoved -= SelectedButtons_ButtonGroupRemoved;
        selectedButtons.OrderChanged -= SelectedButtons_OrderChanged;
      }
    }
  }
}
