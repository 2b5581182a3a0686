/*
 * A Blazor settings panel, built by hand in BuildRenderTree, offers five actions behind a
 * collapsible header: a browser download of zipped config, data and log folders; a CSV report for
 * a date range; a backup to a typed server path; an uploaded zip update package; and a service
 * restart. The report is produced in two steps: ReportStats asks controlPanel.LoadHistory for the
 * range, and the HistoryLoaded event, subscribed in OnInitialized and removed in Dispose, hands
 * the text to HistLoaded. The update modal gathers the file through NewInputFile callbacks that
 * fill actualizationFileName, isFileReady and stream, which StartActualization then saves, unpacks
 * and applies as SQL and a shell script. Downloads reach the browser by writing into the web
 * root's temp folder and calling the JavaScript function downloadFile. The cant* flags disable a
 * button while its action runs.
 */
using JBlazor;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using NLog;
using Ralrorex.Core;
using Ralrorex.Shared;
using System;
using System.IO;
using System.IO.Compression;
using Blazorise;
using Ralrorex.GUI.Shared;
using Action = System.Action;

namespace Ralrorex.GUI.Panels.Settings
{
    /// <summary>
    /// Implementing IDisposable lets the renderer remove the two event subscriptions when the
    /// component leaves the tree.
    /// </summary>
    public class SettingBasic : ComponentBase, IDisposable
    {
        /// <summary>
        /// JS interop is used only to start browser downloads through the page's downloadFile
        /// function.
        /// </summary>
        [Inject]
        private IJSRuntime js { get; set; }

        [Inject]
        private NotificationState notificationState { get; set; }
        /// <summary>
        /// Supplies every folder this panel reads or writes: backup, web root, config, data, log
        /// and update.
        /// </summary>
        [Inject]
        private PathConfig pathConfig { get; set; }

        /// <summary>
        /// Labels are looked up by numeric id together with the current language, so they change
        /// when the component re-renders after a language switch.
        /// </summary>
        [Inject]
        private GuiTextManager guiTextManager { get; set; }
        /// <summary>
        /// Provides settings and language, report history loading, backups and database updates;
        /// its HistoryLoaded event drives the report download.
        /// </summary>
        [Inject]
        private ControlPanel controlPanel { get; set; }

        private NLog.Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Starts collapsed, so the action buttons and their inputs are not rendered until the
        /// header is clicked.
        /// </summary>
        private bool collapsed = true;
        /// <summary>
        /// Set while a data download is being prepared so the button cannot start a second run; it
        /// is cleared after the catch, so a failure also re-enables it.
        /// </summary>
        private bool cantDownload = false;
        /// <summary>
        /// Stays true from ReportStats until HistLoaded runs, so the report button remains disabled
        /// until the history arrives.
        /// </summary>
        private bool cantReport = false;
        private bool cantBackup = false;

        /// <summary>
        /// Both report bounds default to today's date at midnight and are passed unchanged to
        /// LoadHistory.
        /// </summary>
        private DateTime dayReportStart = DateTime.Now.Date;
        private DateTime dayReportEnd = DateTime.Now.Date;

        /// <summary>
        /// Free text from the input. An existing directory gets a timestamped zip inside it; an
        /// existing file path is used as the target.
        /// </summary>
        private string backupPath;

        /// <summary>
        /// Filled by the component reference capture in BuildRenderTree after the first render;
        /// Show and Hide are only reachable from rendered buttons, so they run after it is set.
        /// </summary>
        private NewModal modalActualization;

        /// <summary>
        /// Set when loading starts and again when it finishes; used as the file name inside the
        /// update folder.
        /// </summary>
        private string actualizationFileName;
        /// <summary>
        /// True once upload progress reaches 100 percent, which enables the modal's confirm button;
        /// the cancel button resets it.
        /// </summary>
        private bool isFileReady;

        /// <summary>
        /// Holds the uploaded package from File_LoadingFinished until StartActualization writes it
        /// to disk.
        /// </summary>
        private MemoryStream stream;
        private string streamFileType;

        /// <summary>
        /// Sequence numbers are fixed per source position so the renderer can match frames between
        /// renders. The modal is rendered outside the collapsible div, so its reference is captured
        /// even while the panel is collapsed.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "setting");

            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "header");
            // The header click toggles collapsed; stopping propagation keeps the click from
            // reaching handlers on parent elements.
            builder.AddAttribute(4, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Collapse));
            builder.AddEventStopPropagationAttribute(5, "onclick", true);
            builder.OpenElement(6, "div");
            builder.AddContent(7, guiTextManager.GetTextFirstUpper(333, controlPanel.Settings.Language));
            builder.CloseElement();
            builder.CloseElement();

            if (!collapsed)
            {
                builder.OpenElement(8, "div");
                builder.AddAttribute(9, "class", "content");

                // download of the data backup
                builder.OpenElement(10, "div");
                builder.OpenComponent<NewButton>(11);
                builder.AddAttribute(12, "Disabled", cantDownload);
                builder.AddAttribute(13, "Type", NewButton.Style.Blue);
                // The method group is handed to NewButton; the cantDownload flag is what blocks a
                // second start while one runs.
                builder.AddAttribute(14, "OnClick", DownloadData);
                builder.AddAttribute(15, "ChildContent", (RenderFragment)(content =>
                    content.AddContent(16, guiTextManager.GetTextFirstUpper(249, controlPanel.Settings.Language))));
                builder.CloseComponent();
                builder.CloseElement();
                builder.AddMarkupContent(17, "\r\n   ");

                // report for the chosen days
                builder.OpenElement(18, "div");
                builder.OpenComponent<NewButton>(19);
                builder.AddAttribute(20, "Disabled", cantReport);
                builder.AddAttribute(21, "Type", NewButton.Style.Blue);
                builder.AddAttribute(22, "OnClick", ReportStats);
                builder.AddAttribute(23, "ChildContent", (RenderFragment)(content =>
                    content.AddContent(24, guiTextManager.GetTextFirstUpper(254, controlPanel.Settings.Language))));
                builder.CloseComponent();
                builder.AddMarkupContent(25, "\r\n    ");
                builder.OpenComponent<NewInputDate>(26);
                builder.AddAttribute(27, "Value", dayReportStart);
                // The date inputs write straight into the fields and request no render; the values
                // are only read when the report button is pressed.
                builder.AddAttribute(28, "ValueChanged", (Action<DateTime>)(value => dayReportStart = value));
                builder.CloseComponent();
                builder.AddMarkupContent(29, "\r\n    ");
                builder.OpenComponent<NewInputDate>(30);
                builder.AddAttribute(31, "Value", dayReportEnd);
                builder.AddAttribute(32, "ValueChanged", (Action<DateTime>)(value => dayReportEnd = value));
                builder.CloseComponent();
                builder.CloseElement();
                builder.AddMarkupContent(33, "\r\n   ");

                // backup to a server path
                builder.OpenElement(34, "div");
                builder.OpenComponent<NewButton>(35);
                builder.AddAttribute(36, "Disabled", cantBackup);
                builder.AddAttribute(37, "Type", NewButton.Style.Blue);
                builder.AddAttribute(38, "OnClick", BackupSystemPath);
                builder.AddAttribute(39, "ChildContent", (RenderFragment)(content =>
                    content.AddContent(40, guiTextManager.GetTextFirstUpper(253, controlPanel.Settings.Language))));
                builder.CloseComponent();
                builder.AddMarkupContent(41, "\r\n    ");
                builder.OpenElement(42, "div");
                builder.AddAttribute(43, "class", "backup-path");
                builder.OpenComponent<NewInputText>(44);
                builder.AddAttribute(45, "Value", backupPath);
                // Stores the typed path for BackupSystemPath, which checks it for emptiness before
                // using it.
                builder.AddAttribute(46, "OnChange", (Action<string>)(value => backupPath = value));
                builder.CloseComponent();
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(47, "\r\n   ");

                // actualization
                builder.OpenElement(48, "div");
                builder.OpenComponent<NewButton>(49);
                builder.AddAttribute(50, "Type", NewButton.Style.Blue);
                // The modal reference is captured at the end of BuildRenderTree, so it is set by
                // the time a click can arrive.
                builder.AddAttribute(51, "OnClick", () => modalActualization.Show());
                builder.AddAttribute(52, "ChildContent", (RenderFragment)(content =>
                    content.AddContent(53, guiTextManager.GetTextFirstUpper(250, controlPanel.Settings.Language))));
                builder.CloseComponent();
                builder.CloseElement();
                builder.AddMarkupContent(54, "\r\n   ");

                // service restart
                builder.OpenElement(55, "div");
                builder.OpenComponent<NewButton>(56);
                builder.AddAttribute(57, "Type", NewButton.Style.Orange);
                builder.AddAttribute(58, "OnClick", ResetService);
                builder.AddAttribute(59, "ChildContent", (RenderFragment)(content =>
                    content.AddContent(60, guiTextManager.GetTextFirstUpper(251, controlPanel.Settings.Language))));
                builder.CloseComponent();
                builder.CloseElement();

                builder.CloseElement();
            }

            builder.CloseElement();
            builder.AddMarkupContent(61, "\r\n\r\n");

            builder.OpenComponent<NewModal>(62);
            builder.AddAttribute(63, "Size", NewModal.ModalSize.Large);
            builder.AddAttribute(64, "ChildContent", (RenderFragment)(modal =>
            {
                modal.OpenElement(65, "div");
                modal.AddAttribute(66, "class", "_new-modal-heading");
                modal.OpenElement(67, "div");
                modal.AddContent(68, guiTextManager.GetTextFirstUpper(283, controlPanel.Settings.Language));
                modal.CloseElement();
                modal.OpenElement(69, "div");
                modal.AddAttribute(70, "class", "storno");
                // The × closes the modal without clearing isFileReady, unlike the cancel button
                // below, so a loaded package is still ready when the modal is reopened.
                modal.AddAttribute(71, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => modalActualization.Hide()));
                modal.AddMarkupContent(72, "×");
                modal.CloseElement();
                modal.CloseElement();
                modal.AddMarkupContent(73, "\r\n ");

                modal.OpenElement(74, "div");
                modal.AddAttribute(75, "class", "_new-form-wrapper");
                modal.OpenElement(76, "div");
                modal.AddAttribute(77, "class", "_new-form-label");
                modal.AddContent(78, guiTextManager.GetTextFirstUpper(234, controlPanel.Settings.Language));
                modal.CloseElement();
                modal.AddMarkupContent(79, "\r\n  ");
                modal.OpenComponent<NewInputFile>(80);
                modal.AddAttribute(81, "FileName", actualizationFileName);
                // Only zip files are offered, matching the ZipFile extraction in
                // StartActualization.
                modal.AddAttribute(82, "Filter", ".zip");
                // Start records the name, progress toggles readiness, and finish hands over the
                // stream.
                modal.AddAttribute(83, "LoadingStarted", File_LoadingStarted);
                modal.AddAttribute(84, "LoadingProgressed", File_LoadingProgressed);
                modal.AddAttribute(85, "LoadingFinished", File_LoadingFinished);
                modal.CloseComponent();
                modal.CloseElement();
                modal.AddMarkupContent(86, "\r\n ");

                modal.OpenElement(87, "div");
                modal.AddAttribute(88, "class", "_new-modal-buttons");
                modal.OpenComponent<NewButton>(89);
                // Confirm stays disabled until the upload reports 100 percent.
                modal.AddAttribute(90, "Disabled", !isFileReady);
                modal.AddAttribute(91, "Type", NewButton.Style.Blue);
                modal.AddAttribute(92, "OnClick", StartActualization);
                modal.AddAttribute(93, "ChildContent", (RenderFragment)(content =>
                    content.AddContent(94, guiTextManager.GetTextFirstUpper(284, controlPanel.Settings.Language))));
                modal.CloseComponent();
                modal.AddMarkupContent(95, "\r\n  ");
                modal.OpenComponent<NewButton>(96);
                modal.AddAttribute(97, "Type", NewButton.Style.Gray);
                // Cancel clears readiness so confirm is disabled on the next open; the stored
                // stream and file name stay as they are.
                modal.AddAttribute(98, "OnClick", () =>
                {
                    isFileReady = false;
                    modalActualization.Hide();
                });
                modal.AddAttribute(99, "ChildContent", (RenderFragment)(content =>
                    content.AddContent(100, guiTextManager.GetTextFirstUpper(4, controlPanel.Settings.Language))));
                modal.CloseComponent();
                modal.CloseElement();
            }));
            builder.AddComponentReferenceCapture(101, value => modalActualization = (NewModal)value);
            builder.CloseComponent();
        }

        /// <summary>
        /// The two subscriptions here are matched by the two removals in Dispose.
        /// </summary>
        protected override void OnInitialized()
        {
            controlPanel.HistoryLoaded += HistLoaded;
            controlPanel.Settings.LanguageChanged += Settings_LanguageChanged;
        }

        // Methods
        private void Collapse()
        {
            // Only flips the flag; the next render adds or removes the whole content block.
            collapsed = !collapsed;
            StateHasChanged();
        }
        /// <summary>
        /// Copies the config, data and log folders into a timestamped staging folder under the
        /// backup folder and zips it there as backup-data_yyyyMMdd_HHmmss.zip. It then deletes the
        /// staging folder, copies the zip into the web root's temp folder, and has the browser
        /// download it from temp/ plus that name.
        /// </summary>
        private async void DownloadData()
        {
            // Awaiting a short delay first makes the rest of the method run as a continuation,
            // after the click dispatch has returned.
            await System.Threading.Tasks.Task.Delay(1);
            cantDownload = true;
            StateHasChanged();
            notificationState.AddNotification("Zahajuji vytváření zálohy dat...", NotificationStyle.Info, 2000);

            try
            {
                // The second-resolution timestamp names both the zip and its staging folder, so
                // two runs in the same second would produce the same names.
                string datetime = DateTime.Now.ToString("yyyyMMdd_HHmmss");
                string filename = "backup-data_" + datetime + ".zip";
                string zipFile = Path.Combine(pathConfig.BackupFolder, filename);
                string sourceDir = Path.Combine(pathConfig.BackupFolder, "temp-backup-data_" + datetime);
                string tempFolder = Path.Combine(pathConfig.WebRootFolder, "temp");
                string outputFolder = Path.Combine(tempFolder, filename);

                if(!Directory.Exists(sourceDir))
                    Directory.CreateDirectory(sourceDir);
                // Old backup zips in the web temp folder are removed before the new one is copied
                // in, so one backup stays published. A file that cannot be deleted is logged at
                // debug level and skipped.
                if (!Directory.Exists(tempFolder))
                    Directory.CreateDirectory(tempFolder);
                else
                    foreach (string filepath in Directory.GetFiles(tempFolder, "backup-data_*.zip", SearchOption.TopDirectoryOnly))
                    {
                        try
                        {
                            File.Delete(filepath);
                        }
                        catch (Exception e)
                        {
                            LogManager.GetCurrentClassLogger().Debug("Can't delete file " + filepath + " - " + e.Message);
                        }
                    }

                // The three source folders go into config, data and log subfolders of the staging
                // folder, and so become the zip's top-level entries.
                IOExtension.CopyDir(pathConfig.ConfigFolder, Path.Combine(sourceDir, "config"));
                IOExtension.CopyDir(pathConfig.DataFolder, Path.Combine(sourceDir, "data"));
                IOExtension.CopyDir(pathConfig.LogFolder, Path.Combine(sourceDir, "log"));

                notificationState.AddNotification("Vytvářím archiv zálohy dat...", NotificationStyle.Info, 2000);
                // CreateFromDirectory throws if the zip already exists, which ends in the catch
                // with the failure notification.
                ZipFile.CreateFromDirectory(sourceDir, zipFile);
                // Runs only after the zip succeeded; an exception earlier leaves the staging
                // folder in place.
                Directory.Delete(sourceDir, true);
                // The zip also stays in the backup folder. File.Copy without overwrite throws if
                // the target name already exists in temp.
                File.Copy(zipFile, outputFolder);

                notificationState.AddNotification("Publikuji soubor dat...", NotificationStyle.Success, 2000);
                // downloadFile receives the suggested file name and its path relative to the web
                // root.
                await js.InvokeVoidAsync("downloadFile", new object[2] { filename, "temp/" + filename });
            }
            catch (Exception e)
            {
                notificationState.AddNotification("Proces zálohování selhal.", NotificationStyle.Error, 2000);
                logger.Error("PanelSettings.DownloadData(): " + e.Message);
            }

            // Reached after both success and failure, so the button is always re-enabled.
            cantDownload = false;
            StateHasChanged();
        }
        /// <summary>
        /// Only starts the history load; the file is produced in HistLoaded when controlPanel
        /// raises HistoryLoaded with the report text.
        /// </summary>
        private void ReportStats()
        {
            notificationState.AddNotification("Zahajuji vytváření reportu...", NotificationStyle.Info, 2000);
            cantReport = true;
            StateHasChanged();

            // The load is queued through InvokeAsync and not awaited, so the click handler returns
            // at once.
            InvokeAsync(() =>
            {
                controlPanel.LoadHistory(dayReportStart, dayReportEnd);
            });
        }
        /// <summary>
        /// Deletes earlier report_*.csv files from the web temp folder, writes the report text to
        /// report_yyyyMMdd_HHmmss.csv there, starts the browser download, and re-enables the report
        /// button.
        /// </summary>
        private async void HistLoaded(string report)
        {
            await System.Threading.Tasks.Task.Delay(1);
            string datetime = DateTime.Now.ToString("yyyyMMdd_HHmmss");
            string filename = "report_" + datetime + ".csv";
            string tempFolder = Path.Combine(pathConfig.WebRootFolder, "temp");
            string tempFile = Path.Combine(tempFolder, filename);

            if (!Directory.Exists(tempFolder))
                Directory.CreateDirectory(tempFolder);
            else
                foreach (string filepath in Directory.GetFiles(tempFolder, "report_*.csv", SearchOption.TopDirectoryOnly))
                {
                    try
                    {
                        File.Delete(filepath);
                    }
                    catch (Exception e)
                    {
                        LogManager.GetCurrentClassLogger().Debug("Can't delete file " + filepath + " - " + e.Message);
                    }
                }

            notificationState.AddNotification("Publikuji soubor reportu...", NotificationStyle.Success, 2000);
            // The report string is written as is; its CSV layout comes from whatever LoadHistory
            // produced.
            File.WriteAllText(tempFile, report);
            await js.InvokeVoidAsync("downloadFile", new object[2] { filename, "temp/" + filename });

            cantReport = false;
            // HistoryLoaded comes from the control panel's worker thread.
            await InvokeAsync(StateHasChanged);
        }
        /// <summary>
        /// Chooses between directory and file by the path's attributes. For an existing file path
        /// with another extension, .zip is appended: archive.bak becomes archive.bak.zip. An
        /// upper-case .ZIP is kept, because the extension is lower-cased before the comparison.
        /// </summary>
        private void BackupSystemPath()
        {
            if (string.IsNullOrEmpty(backupPath))
            {
                notificationState.AddNotification("Zadejte cestu pro zálohování", NotificationStyle.Warning, 2000);
                return;
            }

            try
            {
                cantBackup = true;
                StateHasChanged();

                // GetAttributes throws for a path that does not exist, so only existing
                // directories or files reach the branches below.
                FileAttributes attr = File.GetAttributes(backupPath);

                if (attr.HasFlag(FileAttributes.Directory))
                {
                    if (Directory.Exists(backupPath))
                    {
                        // The archive gets the same backup-data_ timestamp naming as the download.
                        controlPanel.Backup(Path.Combine(backupPath, "backup-data_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".zip"));
                    }
                    else
                    {
                        notificationState.AddNotification("Cesta pro zálohu neexistuje.", NotificationStyle.Error, 2000);
                    }
                }
                else
                {
                    if (System.IO.Path.GetExtension(backupPath).ToLower() != ".zip")
                    {
                        // The extended name is also stored back into backupPath, which feeds the
                        // input on the next render.
                        backupPath = backupPath + ".zip";
                    }

                    controlPanel.Backup(backupPath);
                }
            }
            catch (Exception e)
            {
                logger.Error("PanelSettings.BackupSystemPath: " + e.Message);
                // Turns a not-found exception, recognised by its message text, into the
                // path-missing notification; any other error gets the generic failure message.
                if (e.Message.Contains("Could not find"))
                {
                    notificationState.AddNotification("Cesta pro zálohu neexistuje.", NotificationStyle.Error, 2000);
                }
                else
                {
                    notificationState.AddNotification("Proces zálohování selhal.", NotificationStyle.Error, 2000);
                }
            }

            cantBackup = false;
            StateHasChanged();
        }

        /// <summary>
        /// Empties the update folder, saves the uploaded stream there under its own name, and
        /// extracts it in place. Each file in its sql folder goes to controlPanel.UpdateDatabase.
        /// If app, data or config folders are present, it writes update.sh, which stops the
        /// service, replaces those folders and starts it again, then starts the saveeupdate unit.
        /// </summary>
        private async void StartActualization()
        {
            await System.Threading.Tasks.Task.Delay(1);

            // Stays empty when no stream was loaded or saving failed; File.Exists is false for it,
            // so the extraction block is skipped.
            string actualizationFile = "";
            logger.Info("Actualization started with " + actualizationFileName);
            if (stream != null)
            {
                try
                {
                    // Subfolders and files are cleared first, because ExtractToDirectory throws
                    // when a file it would write already exists.
                    foreach (string filepath in Directory.EnumerateDirectories(pathConfig.UpdateFolder))
                    {
                        Directory.Delete(filepath, true);
                    }
                    foreach (string filepath in Directory.EnumerateFiles(pathConfig.UpdateFolder))
                    {
                        File.Delete(filepath);
                    }

                    actualizationFile = Path.Combine(pathConfig.UpdateFolder, actualizationFileName);
                    using (FileStream newFile = File.Create(actualizationFile))
                    {
                        // Copies from the stream's current position to its end.
                        await stream.CopyToAsync(newFile);
                        newFile.Close();
                    }
                }
                catch (Exception e)
                {
                    notificationState.AddNotification("Aktualizace selhala!", NotificationStyle.Error, 2000);
                    logger.Error("PanelSettings.StartActualization(): Can't save actualization file - " + e.Message);
                }
            }

            try
            {
                if (File.Exists(actualizationFile))
                {
                    notificationState.AddNotification("Rozbaluji aktualizační balíček", NotificationStyle.Info, 2000);
                    logger.Info("Unzipping "+ actualizationFileName + " ...");
                    // The package is extracted next to its own zip; its top-level folders sql,
                    // app, data and config decide the steps below.
                    ZipFile.ExtractToDirectory(actualizationFile, pathConfig.UpdateFolder);

                    string sqlFolder = Path.Combine(pathConfig.UpdateFolder, "sql");
                    string appFolder = Path.Combine(pathConfig.UpdateFolder, "app");
                    string dataFolder = Path.Combine(pathConfig.UpdateFolder, "data");
                    string configFolder = Path.Combine(pathConfig.UpdateFolder, "config");
                    string tempFolder = Path.Combine(pathConfig.UpdateFolder, "temp");

                    if (Directory.Exists(sqlFolder))
                    {
                        // Files are applied in the order GetFiles returns, which the framework
                        // does not guarantee to be sorted.
                        foreach (string file in Directory.GetFiles(sqlFolder))
                        {
                            logger.Info("Updating database by "+file + " ...");
                            controlPanel.UpdateDatabase(File.ReadAllText(file));
                        }
                    }

                    // A script is built only when at least one of these folders exists; a package
                    // with only sql content updates the database and leaves the service running.
                    if (Directory.Exists(appFolder) || Directory.Exists(dataFolder) || Directory.Exists(configFolder))
                    {
                        notificationState.AddNotification("Vytvářím aktualizační skript", NotificationStyle.Info, 2000);
                        string script = "";
                        script += "echo ralrorex stopping...\n";
                        // The service is stopped before any of its folders are replaced. Lines end
                        // with a bare newline, which bash reads as separate commands.
                        script += "systemctl stop ralrorex\n";
                        script += "echo ralrorex stopped\n";
                        
                        if (Directory.Exists(appFolder))
                        {
                            if(!Directory.Exists(tempFolder))
                                Directory.CreateDirectory(tempFolder);

                            script += "echo backuping app data...\n";
                            script += "echo deleting old app data...\n";
                            // The app folder is emptied and refilled from the package's app
                            // folder. The main binary is then made executable and the plans folder
                            // under wwwroot is created.
                            script += "rm -R /srv/ralrorex/app/*\n";
                            script += "echo copying new app data...\n";
                            script += "cp -rf /srv/ralrorex/update/app/. /srv/ralrorex/app\n";
                            script += "echo rights at new app data...\n";
                            script += "chmod 755 /srv/ralrorex/app/Ralrorex\n";
                            script += "mkdir /srv/ralrorex/app/wwwroot/data/plans\n";
                        }

                        if (Directory.Exists(dataFolder))
                        {
                            script += "echo copying data folder data...\n";
                            // Data and config are copied over the existing folders, so files
                            // absent from the package are kept.
                            script += "cp -rf /srv/ralrorex/update/data/. /srv/ralrorex/data\n";
                        }
                        if (Directory.Exists(configFolder))
                        {
                            script += "echo copying config data...\n";
                            script += "cp -rf /srv/ralrorex/update/config/. /srv/ralrorex/config\n";
                        }

                        script += "systemctl start ralrorex\n";
                        script += "echo ralrorex started\n";
                        logger.Info("Creating actualization script " + Path.Combine(pathConfig.UpdateFolder, "update.sh"));
                        File.WriteAllText(Path.Combine(pathConfig.UpdateFolder, "update.sh"), script);

                        logger.Info("changing permissions on script");
                        // chmod runs first and is polled until it exits, so the script is
                        // executable before the unit is started.
                        System.Diagnostics.Process processChmod = ExecuteCommand("chmod 755 /srv/ralrorex/update/update.sh", true);
                        do
                        {
                        } while (!processChmod.HasExited);
                        logger.Info("starting script");
                        // The unit is started without waiting for it.
                        ExecuteCommand("systemctl start saveeupdate", false);
                    }
                }
            }
            catch (Exception e)
            {
                notificationState.AddNotification("Aktualizace selhala!", NotificationStyle.Error, 2000);
                logger.Error("PanelSettings.StartActualization(): " + e.Message);
            }
            // The modal closes in every case, including after the failures reported above.
            modalActualization.Hide();
        }

        /// <summary>
        /// Works like an update without a payload: the update folder is emptied, update.sh only
        /// stops and starts the service, and then chmod and the saveeupdate unit run as in
        /// StartActualization.
        /// </summary>
        private void ResetService()
        {
            try{
                string script = "";
                script += "systemctl stop ralrorex\n";
                script += "systemctl start ralrorex\n";

                // Clearing the folder also discards any package left over from a previous update.
                foreach (string filepath in Directory.EnumerateDirectories(pathConfig.UpdateFolder))
                {
                    Directory.Delete(filepath, true);
                }
                foreach (string filepath in Directory.EnumerateFiles(pathConfig.UpdateFolder))
                {
                    File.Delete(filepath);
                }

                File.WriteAllText(Path.Combine(pathConfig.UpdateFolder, "update.sh"), script);

                System.Diagnostics.Process processChmod = ExecuteCommand("chmod 755 /srv/ralrorex/update/update.sh", true);
                do
                {
                } while (!processChmod.HasExited);
                logger.Info("starting restart script");
                ExecuteCommand("systemctl start saveeupdate", false);
            }
            catch (Exception e)
            {
                notificationState.AddNotification("Restart selhal!", NotificationStyle.Error, 2000);
                logger.Error("PanelSettings.Reset(): " + e.Message);
            }
        }

        /// <summary>
        /// Runs the text through bash -c inside double quotes padded with spaces; for example,
        /// chmod 755 x becomes the arguments -c " chmod 755 x ". It returns the started process
        /// without waiting. noOutput sets RedirectStandardOutput, so with true the child's stdout
        /// goes to a pipe on the returned process and not to this program's console.
        /// </summary>
        private System.Diagnostics.Process ExecuteCommand(string command, bool noOutput)
        {
            var process = new System.Diagnostics.Process();
            process.StartInfo.FileName = "/bin/bash";
            process.StartInfo.Arguments = "-c \" " + command + " \"";
            process.StartInfo.UseShellExecute = false;
            process.StartInfo.RedirectStandardOutput = noOutput;
            process.Start();
            return process;
        }

        private void File_LoadingStarted(IFileEntry fileEntry)
        {
            actualizationFileName = fileEntry.Name;
        }
        private void File_LoadingProgressed(IFileEntry fileEntry, int percentage)
        {
            // Readiness follows the latest progress value, so any value of 100 or more enables
            // confirm.
            isFileReady = percentage >= 100;
            StateHasChanged();
        }
        private void File_LoadingFinished(IFileEntry fileEntry, MemoryStream memoryStream)
        {
            // Stores the finished upload for StartActualization; a later upload replaces both the
            // name and the stream.
            actualizationFileName = fileEntry.Name;
            stream = memoryStream;
            streamFileType = Path.GetExtension(fileEntry.Name);
        }

        private void Settings_LanguageChanged()
        {
            // The re-render is queued through InvokeAsync, so it runs on the component's
            // dispatcher whichever thread raises the event.
            InvokeAsync(() =>
            {
                StateHasChanged();
            });
        }

        void IDisposable.Dispose()
        {
            // Removes both subscriptions made in OnInitialized, so the control panel no longer
            // calls into this component after disposal.
            controlPanel.HistoryLoaded -= HistLoaded;

            controlPanel.Settings.LanguageChanged -= Settings_LanguageChanged;
        }
    }
}
