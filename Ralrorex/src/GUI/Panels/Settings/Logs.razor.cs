/*
 * Shows log lines from the log folder in a large modal and keeps them current while it is open.
 * Show starts a FileSystemWatcher on the folder, loads the *.log files other than two excluded
 * names, and opens the modal; the watcher then reloads any such file that is written to.
 * ReadLogFile replaces the shared logs list and queues a re-render, and Hide stops the watcher
 * before closing the modal.
 */
using NLog;
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using JBlazor;
using Ralrorex.Core;

namespace Ralrorex.GUI.Panels.Settings
{
  public class SettingActualLog : ComponentBase
  {
    [Inject]
    private NlogConfig nLogConfig { get; set; }
    [Inject]
    private PathConfig pathConfig { get; set; }
    [Inject]
    private NotificationState notificationState { get; set; }
    [Inject]
    GuiTextManager guiTextManager { get; set; }
    [Inject]
    ControlPanel controlPanel { get; set; }

    /// <summary>
    /// Set by the component reference capture during the first render, so Show and Hide work only
    /// after this component has rendered once.
    /// </summary>
    private Shared.NewModal modalLog;
    /// <summary>
    /// Holds the lines of one file at a time, because each ReadLogFile call clears it first.
    /// </summary>
    List<string> logs = new List<string>();

    /// <summary>
    /// Exists only between Show and Hide; it is null before the first Show and after Hide.
    /// </summary>
    private FileSystemWatcher fileSystemWatcher;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
      builder.OpenComponent<Shared.NewModal>(0);
      builder.AddAttribute(1, "Size", Shared.NewModal.ModalSize.Large);
      builder.AddAttribute(2, "DynamicHeight", true);
      builder.AddAttribute(3, "ChildContent", (RenderFragment)(content =>
      {
        content.OpenElement(4, "div");
        content.AddAttribute(5, "class", "_new-modal-heading");
        content.OpenElement(6, "div");
        content.AddContent(7, guiTextManager.GetTextFirstUpper(285, controlPanel.Settings.Language));
        content.CloseElement();
        content.OpenElement(8, "div");
        content.AddAttribute(9, "class", "storno");
        content.AddAttribute(10, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Hide));
        content.AddMarkupContent(11, "×");
        content.CloseElement();
        content.CloseElement();
        content.AddMarkupContent(12, "\r\n ");

        content.OpenElement(13, "div");
        content.AddAttribute(14, "class", "log");
        // Every line reuses sequence numbers 15 and 16, since a sequence number marks a position
        // in this method, not an item.
        foreach (var line in logs)
        {
          content.OpenElement(15, "div");
          content.AddContent(16, line);
          content.CloseElement();
        }
        content.CloseElement();
        content.AddMarkupContent(17, "\r\n ");

        content.OpenElement(18, "div");
        content.AddAttribute(19, "class", "_new-modal-buttons");
        content.OpenComponent<Shared.NewButton>(20);
        content.AddAttribute(21, "Type", Shared.NewButton.Style.Blue);
        content.AddAttribute(22, "OnClick", Hide);
        content.AddAttribute(23, "ChildContent", (RenderFragment)(buttonContent =>
        {
          buttonContent.AddContent(24, guiTextManager.GetTextFirstUpper(286, controlPanel.Settings.Language));
        }));
        content.CloseComponent();
        content.CloseElement();
      }));
      builder.AddComponentReferenceCapture(25, value => this.modalLog = (Shared.NewModal)value);
      builder.CloseComponent();
    }

    public void Show()
    {
      this.fileSystemWatcher = new FileSystemWatcher(pathConfig.LogFolder);
      // Writes only: on Linux every read raises an access event, and the reread here would
      // raise the next one without end.
      this.fileSystemWatcher.NotifyFilter = NotifyFilters.LastWrite;
      this.fileSystemWatcher.Changed += FileSystemWatcher_OnChanged;
      this.fileSystemWatcher.Filter = "*.log";
      this.fileSystemWatcher.EnableRaisingEvents = true;

      var logDirectory = pathConfig.LogFolder;
      var directory = new DirectoryInfo(logDirectory);
      // Sorted oldest write first, and each ReadLogFile clears the list, so after the loop only
      // the most recently written file is shown: with an older a.log and a newer b.log, the modal
      // shows b.log. If every file is excluded, the list keeps what it held before.
      var logFiles = directory.GetFiles().OrderBy(f => f.LastWriteTime).ToList();
      foreach (var file in logFiles)
      {
        // The same two names are skipped here and in the watcher handler.
        if (file.Name != "log-actual.log" && file.Name != "log-yesterday.log")
        {
          ReadLogFile(file.FullName);
        }
      }

      this.modalLog.Show();
    }

    private void FileSystemWatcher_OnChanged(object sender, FileSystemEventArgs e)
    {
      // Runs on a watcher thread for each write to a matching file; the shown lines switch to
      // whichever file changed.
      if (e.Name != "log-actual.log" && e.Name != "log-yesterday.log")
      {
        // The list is refilled on the renderer's thread, so a render never reads it half-filled.
        this.InvokeAsync(() => ReadLogFile(e.FullPath));
        this.notificationState.AddNotification("Nový záznam logu přidán", NotificationStyle.Info, 2000);
      }
    }

    private void ReadLogFile(string path)
    {
      logs.Clear();

      // FileShare.ReadWrite lets the file be opened while another writer still holds it open for
      // writing.
      var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);

      // Disposing the reader also closes the FileStream it wraps.
      using (StreamReader reader = new StreamReader(stream))
      {
        while (!reader.EndOfStream)
        {
          logs.Add(reader.ReadLine());
        }
      }

      // InvokeAsync queues the re-render on the component's dispatcher.
      this.InvokeAsync(() =>
      {
        this.StateHasChanged();
      });
    }

    public void Hide()
    {
      // Detaching and disposing stop further reloads once the modal closes; the next Show builds a
      // new watcher.
      this.fileSystemWatcher.Changed -= FileSystemWatcher_OnChanged;
      this.fileSystemWatcher.Dispose();
      this.fileSystemWatcher = null;

      this.modalLog.Hide();
    }
  }
}
