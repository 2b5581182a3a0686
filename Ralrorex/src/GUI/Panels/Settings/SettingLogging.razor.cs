/*
 * Edits the logging and mail-alert settings held in the injected NlogConfig through a collapsible
 * form built by hand in BuildRenderTree. LoadLogSettings copies the config into private fields.
 * The input helpers write edits back into those fields, and NeedSave compares the fields with the
 * config to enable the Save and Cancel buttons. Save copies the fields into the config, writes it
 * to NlogConfig.cfg in the config folder and swaps in the logger that ConfigureNLog returns;
 * Cancel reloads the fields from the config. Per-level test buttons log a message at that level
 * through the current logger, and a SettingActualLog child shows the log on demand.
 */
using JBlazor;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using NLog;
using Ralrorex.Core;
using Ralrorex.GUI.Shared;
using System;
using System.IO;
using System.Linq;
using Action = System.Action;

namespace Ralrorex.GUI.Panels.Settings
{
  public class SettingLogging : ComponentBase, IDisposable
  {
    [Inject]
    private NlogConfig nLogConfig { get; set; }
    
    [Inject]
    private NotificationState notificationState { get; set; }
    
    [Inject]
    private PathConfig pathConfig { get; set; }
    
    [Inject]
    private GuiTextManager guiTextManager { get; set; }
    
    [Inject]
    private ControlPanel controlPanel { get; set; }

    /// <summary>
    /// Replaced by the logger that ConfigureNLog returns after each successful save, so later test
    /// messages and log entries go through the reconfigured setup.
    /// </summary>
    private Logger logger = LogManager.GetCurrentClassLogger();

    /// <summary>
    /// Starts true, so only the header is rendered until the first header click expands the form.
    /// </summary>
    bool collapsed = true;

    /// <summary>
    /// Recipient lists for each level are held as one editable string joined with "; ". For
    /// example, a list of a@x and b@x becomes "a@x; b@x", and Save splits it back.
    /// </summary>
    private string logInfo;
    private string logWarn;
    private string logError;
    private string logFatal;

    private string smtpServer;
    private string smtpSender;
    private string smtpUserName;
    private string smtpPassword;
    private string appName;
    private string backupPath;

    int smtpPort;
    int logDays;

    bool smtpSSL;
    /// <summary>
    /// Full path of NlogConfig.cfg under the config folder; it is set in OnInitialized and read
    /// only when saving.
    /// </summary>
    private string pathLogConfig;
    bool fatal;
    bool error;
    bool warn;
    bool info;
    /// <summary>
    /// Set by the component reference capture once the child has rendered; ShowLog calls into it.
    /// </summary>
    private SettingActualLog settingActualLog;

    #region Rendering ------------------------------------------------------------------------------------

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
      // Sequence numbers here are fixed per code position so the diff can match frames between
      // renders. The helpers wrap their output in regions, which gives each call its own numbering
      // starting at 0.
      builder.OpenElement(0, "div");
      builder.AddAttribute(1, "class", "setting");

      builder.OpenElement(2, "div");
      builder.AddAttribute(3, "class", "header");
      builder.AddAttribute(4, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Collapse));
      // Stops the header click from bubbling to enclosing elements, so a parent handler does not
      // also react when the section is toggled.
      builder.AddEventStopPropagationAttribute(5, "onclick", true);
      builder.OpenElement(6, "div");
      builder.AddContent(7, Text(255));
      builder.CloseElement();
      builder.CloseElement();

      if (!collapsed)
      {
        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "content");

        AddLabeled(builder, 10, "form-line", "form-line-label", 259, "form-line-text",
          b => AddInputText(b, 0, appName, value => appName = value, false));
        AddLabeled(builder, 11, "form-line", "form-line-label", 257, "form-line-text",
          b => AddInputText(b, 0, smtpSender, value => smtpSender = value, false));
        AddLabeled(builder, 12, "form-line", "form-line-label", 260, "form-line-text",
          b => AddInputText(b, 0, smtpUserName, value => smtpUserName = value, false));
        AddLabeled(builder, 13, "form-line", "form-line-label", 170, "form-line-text",
          b => AddInputText(b, 0, smtpPassword, value => smtpPassword = value, true));

        builder.OpenElement(14, "div");
        builder.AddAttribute(15, "class", "form-line");
        AddLabeled(builder, 16, "form-line-group", "form-line-label", 258, "form-line-text",
          b => AddInputText(b, 0, smtpServer, value => smtpServer = value, false));
        // The port accepts 0 up to int.MaxValue, while the keep-days field below is limited to 0
        // through 60 by the same helper.
        AddLabeled(builder, 17, "form-line-group", "form-line-label-auto", 261, "form-line-numeric",
          b => AddInputNumber(b, 0, int.MaxValue, smtpPort, value => smtpPort = value));
        AddLabeled(builder, 18, "form-line-group", "form-line-label-auto", 262, "form-line-switch",
          b => AddSwitch(b, 0, smtpSSL, value => smtpSSL = value));
        builder.CloseElement();

        AddLabeled(builder, 19, "form-line", "form-line-label", 314, "form-line-numeric",
          b => AddInputNumber(b, 0, 60, logDays, value => logDays = value));

        builder.AddMarkupContent(20, "\r\n <hr>\r\n ");

        builder.OpenElement(21, "div");
        builder.AddAttribute(22, "class", "mail-logs");
        // Each row pairs a level's send switch with its recipient string and a test button, with
        // the level name shown in bold in the row label.
        AddMailLog(builder, 23, "Fatal", fatal, value => fatal = value, logFatal, value => logFatal = value, SendTestMailFatal);
        AddMailLog(builder, 24, "Error", error, value => error = value, logError, value => logError = value, SendTestMailError);
        AddMailLog(builder, 25, "Warning", warn, value => warn = value, logWarn, value => logWarn = value, SendTestMailWarn);
        AddMailLog(builder, 26, "Info", info, value => info = value, logInfo, value => logInfo = value, SendTestMailInfo);
        builder.CloseElement();

        builder.OpenElement(27, "div");
        builder.AddAttribute(28, "class", "context-buttons");
        AddButton(builder, 29, NewButton.Style.Blue, ShowLog, 256, null);
        // NeedSave runs on every render. Save and Cancel become enabled as soon as any field
        // differs from the config and are disabled again once all fields match.
        AddButton(builder, 30, NewButton.Style.Blue, Save, 329, !NeedSave());
        AddButton(builder, 31, NewButton.Style.Gray, Cancel, 4, !NeedSave());
        builder.CloseElement();

        builder.CloseElement();
      }

      builder.CloseElement();

      // Rendered outside the setting div and regardless of collapsed, so the reference used by
      // ShowLog is captured even while the form is collapsed.
      builder.OpenComponent<SettingActualLog>(32);
      builder.AddComponentReferenceCapture(33, value => settingActualLog = (SettingActualLog)value);
      builder.CloseComponent();
    }

    private string Text(int id)
    {
      // Looks up text by numeric id in the language currently selected in the control panel, so
      // every render picks up a language switch.
      return guiTextManager.GetTextFirstUpper(id, controlPanel.Settings.Language);
    }

    private void AddLabeled(RenderTreeBuilder builder, int sequence, string wrapperClass, string labelClass, int textId, string controlClass, RenderFragment control)
    {
      builder.OpenRegion(sequence);
      builder.OpenElement(0, "div");
      builder.AddAttribute(1, "class", wrapperClass);
      builder.OpenElement(2, "div");
      builder.AddAttribute(3, "class", labelClass);
      builder.AddContent(4, Text(textId));
      builder.CloseElement();
      builder.OpenElement(5, "div");
      builder.AddAttribute(6, "class", controlClass);
      // control is a RenderFragment that receives this builder. The input helpers it calls open
      // their own region, so their sequence 0 does not clash with the frames here.
      builder.AddContent(7, control);
      builder.CloseElement();
      builder.CloseElement();
      builder.CloseRegion();
    }

    private void AddInputText(RenderTreeBuilder builder, int sequence, string value, Action<string> setValue, bool isPassword)
    {
      builder.OpenRegion(sequence);
      builder.OpenComponent<NewInputText>(0);
      builder.AddAttribute(1, "Value", value);
      // The IsPassword attribute is added only for the password field; for the other fields
      // NewInputText keeps its own default.
      if (isPassword)
        builder.AddAttribute(2, "IsPassword", true);
      // OnChange is passed as a plain Action rather than an EventCallback, so no re-render follows
      // automatically. StateHasChanged makes NeedSave and the button states update after each
      // edit.
      builder.AddAttribute(3, "OnChange", new Action<string>(newValue =>
      {
        setValue(newValue);
        StateHasChanged();
      }));
      builder.CloseComponent();
      builder.CloseRegion();
    }

    private void AddInputNumber(RenderTreeBuilder builder, int sequence, int max, int value, Action<int> setValue)
    {
      builder.OpenRegion(sequence);
      builder.OpenComponent<NewInputNumber>(0);
      builder.AddAttribute(1, "Min", 0);
      builder.AddAttribute(2, "Max", max);
      builder.AddAttribute(3, "Value", value);
      // Unlike the text and switch helpers, this uses an EventCallback bound to this component,
      // which already re-renders the component after the handler runs.
      builder.AddAttribute(4, "ValueChanged", EventCallback.Factory.Create<int>(this, new Action<int>(newValue =>
      {
        setValue(newValue);
        StateHasChanged();
      })));
      builder.CloseComponent();
      builder.CloseRegion();
    }

    private void AddSwitch(RenderTreeBuilder builder, int sequence, bool value, Action<bool> setValue)
    {
      builder.OpenRegion(sequence);
      builder.OpenComponent<NewSwitch>(0);
      builder.AddAttribute(1, "Value", value);
      builder.AddAttribute(2, "ValueChanged", new Action<bool>(newValue =>
      {
        setValue(newValue);
        StateHasChanged();
      }));
      builder.CloseComponent();
      builder.CloseRegion();
    }

    private void AddButton(RenderTreeBuilder builder, int sequence, NewButton.Style style, Action onClick, int textId, bool? disabled)
    {
      builder.OpenRegion(sequence);
      builder.OpenComponent<NewButton>(0);
      // A null disabled leaves the attribute unset so NewButton's own default applies. ShowLog
      // passes null, while Save and Cancel pass !NeedSave().
      if (disabled.HasValue)
        builder.AddAttribute(1, "Disabled", disabled.Value);
      builder.AddAttribute(2, "Type", style);
      builder.AddAttribute(3, "OnClick", onClick);
      builder.AddAttribute(4, "ChildContent", (RenderFragment)(childBuilder => childBuilder.AddContent(0, Text(textId))));
      builder.CloseComponent();
      builder.CloseRegion();
    }

    private void AddMailLog(RenderTreeBuilder builder, int sequence, string levelName, bool enabled, Action<bool> setEnabled, string recipients, Action<string> setRecipients, Action sendTestMail)
    {
      builder.OpenRegion(sequence);
      builder.OpenElement(0, "div");
      builder.AddAttribute(1, "class", "wrapper");

      builder.OpenElement(2, "div");
      builder.AddAttribute(3, "class", "_new-form-label");
      builder.AddContent(4, Text(263));
      builder.AddContent(5, " ");
      builder.AddMarkupContent(6, "<b>" + levelName + "</b>");
      builder.CloseElement();

      // The switch and text helpers open nested regions at 7 and 11 inside this row's region, so
      // their inner numbering starting at 0 does not collide.
      AddSwitch(builder, 7, enabled, setEnabled);

      builder.OpenElement(8, "div");
      builder.AddAttribute(9, "class", "_new-form-label");
      builder.AddContent(10, Text(265));
      builder.CloseElement();

      AddInputText(builder, 11, recipients, setRecipients, false);
      AddButton(builder, 12, NewButton.Style.Blue, sendTestMail, 266, null);

      builder.CloseElement();
      builder.CloseRegion();
    }

    #endregion Rendering ---------------------------------------------------------------------------------

    #region Private methods ------------------------------------------------------------------------------

    protected override void OnInitialized()
    {
      // Subscribed here and removed in Dispose; without the removal, the shared settings object
      // would keep calling into a disposed component.
      controlPanel.Settings.LanguageChanged += Settings_LanguageChanged;
      LoadLogSettings();

      // Computed after the settings are loaded. Only SaveLogConfig reads it, and it is set before
      // any click can reach Save.
      pathLogConfig = Path.Combine(pathConfig.ConfigFolder, "NlogConfig.cfg");
    }

    private void Collapse()
    {
      collapsed = !collapsed;
      StateHasChanged();
    }

    /// <summary>
    /// Copies every editable value from the config into the fields; it is used at initialization
    /// and by Cancel to discard edits.
    /// </summary>
    private void LoadLogSettings()
    {
      appName = nLogConfig.AppName;

      smtpServer = nLogConfig.SmtpServer;
      smtpSender = nLogConfig.SmtpSender;
      smtpUserName = nLogConfig.SmtpUserName;
      smtpPassword = nLogConfig.SmtpPassword;
      smtpPort = nLogConfig.SmtpPort;
      smtpSSL = nLogConfig.SmtpSSL;

      logDays = nLogConfig.MaxDays;

      // Joins each recipient list with "; ". NeedSave rebuilds the same string to compare, so both
      // places must use the same separator.
      logInfo = String.Join("; ", nLogConfig.InfoMailRecipients);
      logWarn = String.Join("; ", nLogConfig.WarnMailRecipients);
      logError = String.Join("; ", nLogConfig.ErrorMailRecipients);
      logFatal = String.Join("; ", nLogConfig.FatalMailRecipients);

      fatal = nLogConfig.SendMailFatal;
      error = nLogConfig.SendMailError;
      warn = nLogConfig.SendMailWarn;
      info = nLogConfig.SendMailInfo;
    }

    private bool NeedSave()
    {
      // Compares each field with the config, with recipient lists compared in their joined form.
      // For example, a field typed as "a@x;b@x" saves as two entries that join back to "a@x; b@x",
      // so this still returns true after Save until Cancel reloads the joined text.
      return appName != nLogConfig.AppName
          || smtpServer != nLogConfig.SmtpServer
          || smtpSender != nLogConfig.SmtpSender
          || smtpUserName != nLogConfig.SmtpUserName
          || smtpPassword != nLogConfig.SmtpPassword
          || smtpPort != nLogConfig.SmtpPort
          || smtpSSL != nLogConfig.SmtpSSL
          || logDays != nLogConfig.MaxDays
          || logInfo != String.Join("; ", nLogConfig.InfoMailRecipients)
          || logWarn != String.Join("; ", nLogConfig.WarnMailRecipients)
          || logError != String.Join("; ", nLogConfig.ErrorMailRecipients)
          || logFatal != String.Join("; ", nLogConfig.FatalMailRecipients)
          || fatal != nLogConfig.SendMailFatal
          || error != nLogConfig.SendMailError
          || warn != nLogConfig.SendMailWarn
          || info != nLogConfig.SendMailInfo;
    }

    /// <summary>
    /// Each test method logs one message at its level through the current logger and shows a
    /// notification with the same text. Whether a mail goes out depends on the logging setup
    /// applied by the last save, not on unsaved fields.
    /// </summary>
    private void SendTestMailInfo()
    {
      logger.Info(guiTextManager.GetTextFirstUpper(266, controlPanel.Settings.Language) + " INFO");
      notificationState.AddNotification(guiTextManager.GetTextFirstUpper(266, controlPanel.Settings.Language) + " INFO", NotificationStyle.Info, 2000);
    }

    private void SendTestMailWarn()
    {
      logger.Warn(guiTextManager.GetTextFirstUpper(266, controlPanel.Settings.Language) + " WARNING");
      notificationState.AddNotification(guiTextManager.GetTextFirstUpper(266, controlPanel.Settings.Language) + " WARNING", NotificationStyle.Info, 2000);
    }

    private void SendTestMailError()
    {
      logger.Error(guiTextManager.GetTextFirstUpper(266, controlPanel.Settings.Language) + " ERROR");
      notificationState.AddNotification(guiTextManager.GetTextFirstUpper(266, controlPanel.Settings.Language) + " ERROR", NotificationStyle.Info, 2000);
    }

    private void SendTestMailFatal()
    {
      logger.Fatal(guiTextManager.GetTextFirstUpper(266, controlPanel.Settings.Language) + " FATAL");
      notificationState.AddNotification(guiTextManager.GetTextFirstUpper(266, controlPanel.Settings.Language) + " FATAL", NotificationStyle.Info, 2000);
    }

    private void ShowLog()
    {
      settingActualLog.Show();
    }

    private void Save()
    {
      // Splits on semicolons, line breaks and spaces and drops empty pieces, so "a@x; b@x\r\n"
      // gives a@x and b@x. Commas are not separators, so "a@x,b@x" stays one entry.
      nLogConfig.InfoMailRecipients = logInfo.Split(new[] { ';', '\r', '\n', ' ' }, StringSplitOptions.RemoveEmptyEntries).ToList();
      nLogConfig.WarnMailRecipients = logWarn.Split(new[] { ';', '\r', '\n', ' ' }, StringSplitOptions.RemoveEmptyEntries).ToList();
      nLogConfig.ErrorMailRecipients = logError.Split(new[] { ';', '\r', '\n', ' ' }, StringSplitOptions.RemoveEmptyEntries).ToList();
      nLogConfig.FatalMailRecipients = logFatal.Split(new[] { ';', '\r', '\n', ' ' }, StringSplitOptions.RemoveEmptyEntries).ToList();

      // The config properties are assigned before SaveLogConfig writes the file. If writing fails,
      // the in-memory config already holds the new values and NeedSave reports no change.
      nLogConfig.AppName = appName;
      nLogConfig.SmtpServer = smtpServer;
      nLogConfig.SmtpSender = smtpSender;
      nLogConfig.SmtpUserName = smtpUserName;
      nLogConfig.SmtpPassword = smtpPassword;
      nLogConfig.SmtpPort = smtpPort;
      nLogConfig.SmtpSSL = smtpSSL;

      nLogConfig.MaxDays = logDays;

      nLogConfig.SendMailFatal = fatal;
      nLogConfig.SendMailError = error;
      nLogConfig.SendMailWarn = warn;
      nLogConfig.SendMailInfo = info;

      SaveLogConfig();
      // OnClick is a plain delegate, so nothing re-renders this form (and its Save/Cancel state)
      // by itself.
      StateHasChanged();
    }

    private void SaveLogConfig()
    {
      try
      {
        // The file is written before NLog is reconfigured. If ToFile throws, ConfigureNLog is not
        // reached and the previous logger stays in place.
        nLogConfig.ToFile(pathLogConfig);
        logger = nLogConfig.ConfigureNLog();

        notificationState.AddNotification(guiTextManager.GetTextFirstUpper(290, controlPanel.Settings.Language), NotificationStyle.Info, 2000);
        logger.Debug("Logging settings saved");
      }
      catch (Exception ex)
      {
        // Any failure from writing or reconfiguring ends here: an error notification is shown, and
        // the message is logged through whichever logger is current.
        notificationState.AddNotification(guiTextManager.GetTextFirstUpper(291, controlPanel.Settings.Language), NotificationStyle.Error, 2000);
        logger.Error("PanelSettings.SaveLogSettings(): " + ex.Message);
      }
    }

    private void Cancel()
    {
      // Reloading from the config discards edits, and the explicit render is needed because
      // OnClick is a plain delegate.
      LoadLogSettings();
      StateHasChanged();
    }

    private void Settings_LanguageChanged()
    {
      // InvokeAsync runs the render on the component's dispatcher, since the event can be raised
      // from code outside this component's render context.
      InvokeAsync(() =>
      {
        StateHasChanged();
      });
    }

    void IDisposable.Dispose()
    {
      controlPanel.Settings.LanguageChanged -= Settings_LanguageChanged;
    }

    #endregion Private methods ------------------------------------------------------------------------------

  }
}
