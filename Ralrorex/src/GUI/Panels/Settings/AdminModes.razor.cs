/*
 * Renders a collapsible settings panel with three on/off switches bound to admin flags in
 * controlPanel.Settings, each writing its new value and saving the settings at once. The header
 * toggles whether the switches are rendered at all. OnInitialized subscribes to the settings'
 * language and flag change events so the panel re-renders when those values change elsewhere, and
 * Dispose removes exactly those four subscriptions.
 */
using NLog;
using System;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using JBlazor;
using Ralrorex.Core;

namespace Ralrorex.GUI.Panels.Settings
{
  public class SettingAdminModes : ComponentBase, IDisposable
  {
    /// <summary>
    /// Supplied by an ancestor that cascades a value named "ClientDevice"; the service-mode switch
    /// writes to it, so it must be present before that switch is toggled.
    /// </summary>
    [CascadingParameter(Name = "ClientDevice")]
    public ClientDevice ClientDevice { get; set; }

    [Inject]
    private NotificationState notificationState { get; set; }
    [Inject]
    GuiTextManager guiTextManager { get; set; }
    [Inject]
    ControlPanel controlPanel { get; set; }

    private Logger logger = LogManager.GetCurrentClassLogger();

    /// <summary>
    /// Starts true, so the first render shows only the header; Collapse flips it.
    /// </summary>
    private bool collapsed = true;

    /// <summary>
    /// Sequence numbers are fixed per position in this method so Blazor can diff renders; numbers 8
    /// to 46 appear only when expanded, while the header and outer div keep the same numbers either
    /// way.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
      builder.OpenElement(0, "div");
      builder.AddAttribute(1, "class", "setting");
      builder.OpenElement(2, "div");
      builder.AddAttribute(3, "class", "header");
      // Clicking the header calls Collapse, which shows or hides the switches below.
      builder.AddAttribute(4, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Collapse));
      // Keeps the header click from bubbling to enclosing elements that also handle onclick.
      builder.AddEventStopPropagationAttribute(5, "onclick", true);
      builder.OpenElement(6, "div");
      builder.AddContent(7, guiTextManager.GetTextFirstUpper(335, controlPanel.Settings.Language));
      builder.CloseElement();
      builder.CloseElement();

      if (!collapsed)
      {
        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "content");
        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "admin-modes-wrapper");

        builder.OpenElement(12, "div");
        builder.AddAttribute(13, "class", "_new-form-wrapper");
        builder.OpenElement(14, "div");
        builder.AddAttribute(15, "class", "_new-form-label");
        builder.AddContent(16, guiTextManager.GetTextFirstUpper(268, controlPanel.Settings.Language));
        builder.CloseElement();
        builder.AddMarkupContent(17, "\r\n     ");
        builder.OpenElement(18, "div");
        builder.AddAttribute(19, "class", "_new-form-text");
        builder.OpenComponent<Shared.NewSwitch>(20);
        // Value is read from the settings on every render, so the switch shows the current setting
        // whenever a change event triggers a re-render.
        builder.AddAttribute(21, "Value", controlPanel.Settings.BlockGatewaysCommunication);
        builder.AddAttribute(22, "ValueChanged", (Action<bool>)(value =>
        {
          controlPanel.Settings.BlockGatewaysCommunication = value;
          // Each switch saves as soon as it changes; there is no separate confirm step.
          controlPanel.SaveSettings();
        }));
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(23, "\r\n    ");

        builder.OpenElement(24, "div");
        builder.AddAttribute(25, "class", "_new-form-wrapper");
        builder.OpenElement(26, "div");
        builder.AddAttribute(27, "class", "_new-form-label");
        builder.AddContent(28, guiTextManager.GetTextFirstUpper(269, controlPanel.Settings.Language));
        builder.CloseElement();
        builder.AddMarkupContent(29, "\r\n     ");
        builder.OpenElement(30, "div");
        builder.AddAttribute(31, "class", "_new-form-text");
        builder.OpenComponent<Shared.NewSwitch>(32);
        builder.AddAttribute(33, "Value", controlPanel.Settings.ServiceMode);
        builder.AddAttribute(34, "ValueChanged", (Action<bool>)(value =>
        {
          // Service mode is also written to the cascaded ClientDevice, so the device flag and the
          // stored setting change together.
          ClientDevice.ServiceModeFlag = value;
          controlPanel.Settings.ServiceMode = value;
          controlPanel.SaveSettings();
        }));
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(35, "\r\n    ");

        builder.OpenElement(36, "div");
        builder.AddAttribute(37, "class", "_new-form-wrapper");
        builder.OpenElement(38, "div");
        builder.AddAttribute(39, "class", "_new-form-label");
        builder.AddContent(40, guiTextManager.GetTextFirstUpper(270, controlPanel.Settings.Language));
        builder.CloseElement();
        builder.AddMarkupContent(41, "\r\n     ");
        builder.OpenElement(42, "div");
        builder.AddAttribute(43, "class", "_new-form-text");
        builder.OpenComponent<Shared.NewSwitch>(44);
        builder.AddAttribute(45, "Value", controlPanel.Settings.PauseAutoRegulation);
        builder.AddAttribute(46, "ValueChanged", (Action<bool>)(value =>
        {
          controlPanel.Settings.PauseAutoRegulation = value;
          controlPanel.SaveSettings();
        }));
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
      }

      builder.CloseElement();
    }

    protected override void OnInitialized()
    {
      // Each subscription here has a matching removal in Dispose; without it, the settings events
      // would keep a reference to this component after it is gone.
      this.controlPanel.Settings.LanguageChanged += Settings_LanguageChanged;
      this.controlPanel.Settings.BlockGatewaysCommunicationChanged += Settings_AdminModesChanged;
      this.controlPanel.Settings.ServiceModeChanged += Settings_AdminModesChanged;
      this.controlPanel.Settings.PauseAutoRegulationChanged += Settings_AdminModesChanged;
    }

    private void Collapse()
    {
      this.collapsed = !this.collapsed;
      this.StateHasChanged();
    }

    private void Settings_LanguageChanged()
    {
      // InvokeAsync runs StateHasChanged on the component's dispatcher, which Blazor requires when
      // the event is raised from another thread.
      this.InvokeAsync(() =>
      {
        this.StateHasChanged();
      });
    }
    /// <summary>
    /// The three flag events share this handler because each only needs a re-render to refresh the
    /// switch values.
    /// </summary>
    private void Settings_AdminModesChanged()
    {
      this.InvokeAsync(() =>
      {
        this.StateHasChanged();
      });
    }

    /// <summary>
    /// Explicit interface implementation; Blazor calls it when the component leaves the render
    /// tree.
    /// </summary>
    void IDisposable.Dispose()
    {
      this.controlPanel.Settings.LanguageChanged -= Settings_LanguageChanged;
      this.controlPanel.Settings.BlockGatewaysCommunicationChanged -= Settings_AdminModesChanged;
      this.controlPanel.Settings.ServiceModeChanged -= Settings_AdminModesChanged;
      this.controlPanel.Settings.PauseAutoRegulationChanged -= Settings_AdminModesChanged;
    }
  }
}
