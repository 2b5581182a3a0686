/*
 * Code-behind for a settings panel where the user picks a language from a fixed list and saves it.
 * The pending choice lives in a local field, seeded from the shared control panel settings and
 * compared with them to tell whether a save is pending. A subscription to the settings' change
 * event keeps the panel in step with changes made elsewhere, and is removed on dispose.
 */
using JBlazor;
using Microsoft.AspNetCore.Components;
using NLog;
using Ralrorex.Core;
using Ralrorex.GUI.Shared;
using System;
using System.Collections.Generic;

namespace Ralrorex.GUI.Panels.Settings
{
  public partial class SettingLanguage : IDisposable
  {
    #region Private Fields
    //-----------------------------------------------------------------------------

    private Logger logger = LogManager.GetCurrentClassLogger();

    private bool collapsed = true;

    /// <summary>
    /// Pending selection, kept apart from the stored setting until ChangeLanguage writes it back.
    /// </summary>
    private string language;

    private List<string> languages = new List<string>() { "CZ", "EN", "DE", "PL" };

    #endregion Private Fields
    //=============================================================================
    #region Protected Methods
    //-----------------------------------------------------------------------------

    protected override void OnInitialized()
    {
      language = controlPanel.Settings.Language;
      controlPanel.Settings.LanguageChanged += Settings_LanguageChanged;
    }

    #endregion Protected Methods
    //=============================================================================
    #region Private Methods
    //-----------------------------------------------------------------------------

    private void Collapse()
    {
      collapsed = !collapsed;
      StateHasChanged();
    }

    private bool NeedSave()
    {
      // True only while the choices differ, e.g. "EN" picked while settings hold "CZ".
      return language != controlPanel.Settings.Language;

    }

    private void ChangeLanguage(){

      // The setting is assigned before SaveSettings so the save includes the new value.
      controlPanel.Settings.Language = language;
      controlPanel.SaveSettings();
    }

    private void Cancel()
    {
      // Discards the pending choice by reloading the stored one.
      language = controlPanel.Settings.Language;
      StateHasChanged();
    }

    #endregion Private Methods
    //=============================================================================
    #region IDisposable Members
    //-----------------------------------------------------------------------------

    private void Settings_LanguageChanged()
    {
      language = controlPanel.Settings.Language;
      // The event may fire off the renderer's context, so the re-render goes through InvokeAsync.
      InvokeAsync(() =>
      {
        StateHasChanged();
      });
    }

    void IDisposable.Dispose()
    {
      // Without this the shared settings would keep calling a disposed component.
      controlPanel.Settings.LanguageChanged -= Settings_LanguageChanged;
    }

    #endregion IDisposable Members
    //=============================================================================
    #region Inject

    [Inject] NotificationState notificationState { get; set; }

    [Inject] GuiTextManager guiTextManager { get; set; }
    [Inject] ControlPanel controlPanel { get; set; }

    #endregion Inject
    //=============================================================================
  }
}
