/*
 * Edits the SCADA connection settings in a collapsible panel. OnInitialized copies the values from
 * controlPanel.Settings into private fields, the inputs change only those copies, and NeedSave
 * compares the copies with the settings to enable or disable the Save and Cancel buttons. Save
 * writes every copy back and then calls SaveSettings, while Cancel reloads the copies from the
 * settings. The component subscribes to LanguageChanged when it initializes and unsubscribes in
 * Dispose, so the labels re-render in a new language while the panel exists.
 */
using JBlazor;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using System;
using Ralrorex.Core;
using Microsoft.AspNetCore.Identity;
using Ralrorex.GUI.Shared;
using NLog;
using Action = System.Action;

namespace Ralrorex.GUI.Panels.Settings
{
    public class SettingScada : ComponentBase, IDisposable
    {
        [Inject]
        private NotificationState notificationState { get; set; }

        [Inject]
        private GuiTextManager guiTextManager { get; set; }

        [Inject]
        private ControlPanel controlPanel { get; set; }

        private Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Starts true, so only the header row renders until the first click on it.
        /// </summary>
        private bool collapsed = true;

        /// <summary>
        /// Working copies of the settings. They differ from controlPanel.Settings only between an
        /// edit and a Save or Cancel.
        /// </summary>
        private string scadaIp;
        private string scadaUnit;
        private int scadaTimeout;
        private int scadaHeartbeat;
        private int scadaErrorDelay;
        private bool scadaV2;
        private bool scadaON;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "setting");

            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "header");
            builder.AddAttribute(4, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Collapse));
            // Stops the header click from bubbling to handlers on enclosing elements, so toggling
            // this panel does not also trigger them.
            builder.AddEventStopPropagationAttribute(5, "onclick", true);
            builder.AddMarkupContent(6, "<div>SCADA</div>");
            builder.CloseElement();

            if (!collapsed)
            {
                builder.OpenElement(7, "div");
                builder.AddAttribute(8, "class", "content scada");

                // Each form line takes an odd sequence number and opens its own region, so the
                // numbers used inside AddFormLine cannot clash with the even numbers of the
                // separators here.
                AddFormLine(builder, 9, GetText(277), SwitchInput(scadaON, value => scadaON = value));
                builder.AddMarkupContent(10, "\r\n ");
                AddFormLine(builder, 11, GetText(337), SwitchInput(scadaV2, value => scadaV2 = value));
                builder.AddMarkupContent(12, "\r\n ");
                AddFormLine(builder, 13, GetText(278), TextInput(scadaIp, value => scadaIp = value));
                builder.AddMarkupContent(14, "\r\n ");
                AddFormLine(builder, 15, GetText(279), TextInput(scadaUnit, value => scadaUnit = value));
                builder.AddMarkupContent(16, "\r\n ");
                AddFormLine(builder, 17, GetText(280), NumberInput(0, scadaTimeout, value => scadaTimeout = value));
                builder.AddMarkupContent(18, "\r\n ");
                AddFormLine(builder, 19, GetText(281), NumberInput(0, scadaHeartbeat, value => scadaHeartbeat = value));
                builder.AddMarkupContent(20, "\r\n ");
                // The error delay input has a minimum of 1, while the timeout and heartbeat inputs
                // allow 0.
                AddFormLine(builder, 21, "Error delay", NumberInput(1, scadaErrorDelay, value => scadaErrorDelay = value));
                builder.AddMarkupContent(22, "\r\n ");

                builder.OpenElement(23, "div");
                builder.AddAttribute(24, "class", "context-buttons");

                builder.OpenComponent<NewButton>(25);
                // Both buttons are disabled while the copies match the stored settings. NeedSave
                // is evaluated again on every render, so each edit that calls StateHasChanged
                // updates them.
                builder.AddAttribute(26, "Disabled", !NeedSave());
                builder.AddAttribute(27, "Type", NewButton.Style.Blue);
                builder.AddAttribute(28, "OnClick", new Action(Save));
                builder.AddAttribute(29, "ChildContent", (RenderFragment)(content => content.AddContent(0, GetText(329))));
                builder.CloseComponent();

                builder.AddMarkupContent(30, "\r\n  ");

                builder.OpenComponent<NewButton>(31);
                builder.AddAttribute(32, "Disabled", !NeedSave());
                builder.AddAttribute(33, "Type", NewButton.Style.Gray);
                builder.AddAttribute(34, "OnClick", new Action(Cancel));
                builder.AddAttribute(35, "ChildContent", (RenderFragment)(content => content.AddContent(0, GetText(4))));
                builder.CloseComponent();

                builder.CloseElement();

                builder.CloseElement();
            }

            builder.CloseElement();
        }

        /// <summary>
        /// Wraps one label and input pair in a region opened at the caller's sequence number.
        /// Sequence numbers restart inside a region, which lets this method use 0 to 8 on every
        /// call without confusing the renderer's diffing.
        /// </summary>
        private void AddFormLine(RenderTreeBuilder builder, int sequence, string label, RenderFragment input)
        {
            builder.OpenRegion(sequence);
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "form-line");
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "form-line-label");
            builder.AddContent(4, label);
            builder.CloseElement();
            builder.AddMarkupContent(5, "\r\n  ");
            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "class", "form-line-text");
            builder.AddContent(8, input);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseRegion();
        }

        /// <summary>
        /// The fragment captures the value as it was at this render. A change writes through
        /// setValue and then calls StateHasChanged, because a plain Action delegate, unlike an
        /// EventCallback, does not make Blazor re-render this component.
        /// </summary>
        private RenderFragment SwitchInput(bool value, Action<bool> setValue) => input =>
        {
            input.OpenComponent<NewSwitch>(0);
            input.AddAttribute(1, "Value", value);
            input.AddAttribute(2, "ValueChanged", new Action<bool>(newValue =>
            {
                setValue(newValue);
                StateHasChanged();
            }));
            input.CloseComponent();
        };

        private RenderFragment TextInput(string value, Action<string> setValue) => input =>
        {
            input.OpenComponent<NewInputText>(0);
            input.AddAttribute(1, "Value", value);
            input.AddAttribute(2, "OnChange", new Action<string>(newValue =>
            {
                setValue(newValue);
                StateHasChanged();
            }));
            input.CloseComponent();
        };

        /// <summary>
        /// Max is fixed at int.MaxValue, so only the lower bound differs between callers.
        /// </summary>
        private RenderFragment NumberInput(int min, int value, Action<int> setValue) => input =>
        {
            input.OpenComponent<NewInputNumber>(0);
            input.AddAttribute(1, "Min", min);
            input.AddAttribute(2, "Max", int.MaxValue);
            input.AddAttribute(3, "Value", value);
            input.AddAttribute(4, "ValueChanged", EventCallback.Factory.Create<int>(this, new Action<int>(newValue =>
            {
                setValue(newValue);
                StateHasChanged();
            })));
            input.CloseComponent();
        };

        /// <summary>
        /// Reads the text for id in the language currently stored in the settings. Because it is
        /// called at render time, a re-render is enough to switch the labels to a new language.
        /// </summary>
        private string GetText(int id)
        {
            return guiTextManager.GetTextFirstUpper(id, controlPanel.Settings.Language);
        }

        protected override void OnInitialized()
        {
            controlPanel.Settings.LanguageChanged += Settings_LanguageChanged;
            LoadScada();
        }

        private void LoadScada()
        {
            scadaIp = controlPanel.Settings.ScadaIP;
            scadaUnit = controlPanel.Settings.ScadaUnit;
            // The timeout is stored as text. If it is not a valid integer, TryParse leaves
            // scadaTimeout at 0.
            int.TryParse(controlPanel.Settings.ScadaTimeout, out scadaTimeout);
            scadaHeartbeat = controlPanel.Settings.ScadaHeartbeatAddress;
            scadaErrorDelay = controlPanel.Settings.ScadaErrorDelay;
            scadaV2 = controlPanel.Settings.ScadaV2;
            scadaON = controlPanel.Settings.ScadaON;
        }

        private void Collapse()
        {
            collapsed = !collapsed;
            StateHasChanged();
        }

        /// <summary>
        /// The timeout is compared as text. A stored value such as "05" loads as 5 and compares as
        /// "5", so the buttons stay enabled until it is saved.
        /// </summary>
        private bool NeedSave()
        {
            return scadaIp != controlPanel.Settings.ScadaIP
                || scadaUnit != controlPanel.Settings.ScadaUnit
                || scadaTimeout.ToString() != controlPanel.Settings.ScadaTimeout
                || scadaHeartbeat != controlPanel.Settings.ScadaHeartbeatAddress
                || scadaErrorDelay != controlPanel.Settings.ScadaErrorDelay
                || scadaV2 != controlPanel.Settings.ScadaV2
                || scadaON != controlPanel.Settings.ScadaON;
        }

        /// <summary>
        /// Every field is assigned before SaveSettings is called, so that call sees the complete
        /// new set. The re-render afterwards checks NeedSave again for the buttons.
        /// </summary>
        private void Save()
        {
            controlPanel.Settings.ScadaIP = scadaIp;
            controlPanel.Settings.ScadaUnit = scadaUnit;
            controlPanel.Settings.ScadaTimeout = scadaTimeout.ToString();
            controlPanel.Settings.ScadaHeartbeatAddress = scadaHeartbeat;
            controlPanel.Settings.ScadaErrorDelay = scadaErrorDelay;
            controlPanel.Settings.ScadaV2 = scadaV2;
            controlPanel.Settings.ScadaON = scadaON;
            controlPanel.SaveSettings();
            StateHasChanged();
        }

        /// <summary>
        /// Discards the edits by copying the stored settings back into the working fields.
        /// </summary>
        private void Cancel()
        {
            LoadScada();
            StateHasChanged();
        }

        /// <summary>
        /// The event may be raised outside this component's rendering context, so the re-render
        /// goes through InvokeAsync instead of calling StateHasChanged directly.
        /// </summary>
        private void Settings_LanguageChanged()
        {
            InvokeAsync(StateHasChanged);
        }

        /// <summary>
        /// Removes the handler added in OnInitialized, so the settings object no longer holds or
        /// calls this component after it is disposed.
        /// </summary>
        void IDisposable.Dispose()
        {
            controlPanel.Settings.LanguageChanged -= Settings_LanguageChanged;
        }
    }
}
