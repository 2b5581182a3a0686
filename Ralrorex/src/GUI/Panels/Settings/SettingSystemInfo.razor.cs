/*
 * Renders a settings panel with three labelled rows: the app version, a live date-time component,
 * and the free space on the drive holding the app folder. Labels are fetched by number in the
 * current language, so the component subscribes to language changes on initialization to
 * re-render, and unsubscribes on disposal.
 */
using System;
using System.IO;
using Microsoft.AspNetCore.Components;
using JBlazor;
using Ralrorex.Components;
using Ralrorex.Core;

namespace Ralrorex.GUI.Panels.Settings
{
  public class SettingSystemInfo : ComponentBase, IDisposable
  {
    protected override void BuildRenderTree (Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder builder)
    {
      builder.OpenElement (0, "div");
      builder.AddAttribute (1, "class", "setting system-info");
        builder.OpenElement (2, "div");
        builder.AddAttribute (3, "class", "header");
          builder.OpenElement (4, "div");
            builder.AddContent (6, guiTextManager.GetTextFirstUpper (246, controlPanel.Settings.Language));
            builder.AddContent (7, ":");
          builder.CloseElement ();
          builder.OpenElement (8, "div");
            builder.AddContent (9, "v");
            builder.AddContent (10, controlPanel.Settings.Version);
          builder.CloseElement ();
        builder.CloseElement ();
        builder.AddMarkupContent (11, "\r\n  ");
        builder.OpenElement (12, "div");
          builder.OpenElement (13, "div");
            builder.AddContent (14, guiTextManager.GetTextFirstUpper (247, controlPanel.Settings.Language));
            builder.AddContent (15, ":");
          builder.CloseElement ();
          builder.OpenElement (16, "div");
            builder.OpenComponent<DateTimeComponent> (17);
            builder.CloseComponent ();
          builder.CloseElement ();
        builder.CloseElement ();
        builder.AddMarkupContent (18, "\r\n  ");
        builder.OpenElement (19, "div");
          builder.OpenElement (20, "div");
            builder.AddContent (21, guiTextManager.GetTextFirstUpper (248, controlPanel.Settings.Language));
            builder.AddContent (22, ":");
          builder.CloseElement ();
          builder.OpenElement (23, "div");
            // Free space is re-read from the drive on every render and divided by 1024 twice to
            // give megabytes, e.g. 5368709120 bytes becomes 5120.
            builder.AddContent (24, (new DriveInfo (Path.GetPathRoot (pathConfig.AppFolder)).AvailableFreeSpace / 1024L / 1024L).ToString ("# ### ### ### ###"));
            builder.AddContent (25, " MB");
          builder.CloseElement ();
        builder.CloseElement ();
      builder.CloseElement ();
    }

    [Inject]
    private PathConfig pathConfig { get; set; }

    [Inject]
    private GuiTextManager guiTextManager { get; set; }

    [Inject]
    private ControlPanel controlPanel { get; set; }

    protected override void OnInitialized ()
    {
      // Paired with the removal in Dispose, so every subscription made here is undone.
      controlPanel.Settings.LanguageChanged += Settings_LanguageChanged;
    }

    private void Settings_LanguageChanged ()
    {
      // The event may be raised outside the renderer's context, so the re-render is marshalled
      // through InvokeAsync.
      InvokeAsync (() =>
      {
        StateHasChanged ();
      });
    }

    void IDisposable.Dispose ()
    {
      // Detaches the handler so the settings object no longer calls back into this disposed
      // component.
      controlPanel.Settings.LanguageChanged -= Settings_LanguageChanged;
    }
  }
}
