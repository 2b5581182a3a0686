using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using Bunit;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using Xunit;
using Settings = Ralrorex.GUI.Panels.Settings.Settings;

namespace Ralrorex.Tests
{
    public class SettingsPanelTests : PanelContext
    {
        [Fact]
        public void ChosenLanguageIsSaved()
        {
            IRenderedComponent<IComponent> settings = RenderPanel<Settings>();
            settings.FindAll(".setting > .header")[2].Click();
            settings.Find(".language .ralrorex-select > div").Click();
            settings.FindAll(".language .drop-down > div").First(d => d.TextContent.Trim() == "EN").Click();
            ClickButton(settings, 329);

            Assert.Equal("EN", ControlPanel.Settings.Language);
            Assert.Equal("EN", Db.LoadSettings().Language);
        }

        [Fact]
        public void HistoryReportIsPublishedForDownload()
        {
            IRenderedComponent<IComponent> settings = RenderPanel<Settings>();
            settings.FindAll(".setting > .header")[1].Click();
            ClickButton(settings, 254);

            Rig.Wait(() => Directory.Exists(Path.Combine(PathConfig.WebRootFolder, "temp")) && Directory.GetFiles(Path.Combine(PathConfig.WebRootFolder, "temp"), "report_*.csv").Length == 1);
            settings.WaitForAssertion(() => JSInterop.VerifyInvoke("downloadFile"));
            settings.WaitForAssertion(() => Assert.DoesNotContain("_new-disabled", settings.FindAll("._new-button")[1].ClassName));
        }

        /// <summary>
        /// A folder gets a zip named with the 24-hour time; a path naming a file becomes that
        /// file with ".zip".
        /// </summary>
        [Fact]
        public void BackupGoesIntoAFolderOrToTheNamedFile()
        {
            string folder = Directory.CreateDirectory(Path.Combine(Root, "usb")).FullName;
            File.WriteAllText(Path.Combine(folder, "mybackup"), "");
            IRenderedComponent<IComponent> settings = RenderPanel<Settings>();
            settings.FindAll(".setting > .header")[1].Click();

            settings.Find(".backup-path input").Input(folder);
            ClickButton(settings, 253);
            Rig.Wait(() => Directory.GetFiles(folder, "backup-data_*.zip").Length == 1);
            string name = Path.GetFileNameWithoutExtension(Directory.GetFiles(folder, "backup-data_*.zip")[0]);
            DateTime stamp = DateTime.ParseExact(name.Substring("backup-data_".Length), "yyyyMMdd_HHmmss", CultureInfo.InvariantCulture);
            Assert.True(Math.Abs((DateTime.Now - stamp).TotalMinutes) < 5);

            settings.Find(".backup-path input").Input(Path.Combine(folder, "mybackup"));
            ClickButton(settings, 253);
            Rig.Wait(() => File.Exists(Path.Combine(folder, "mybackup.zip")));
        }

        /// <summary>
        /// With the backup and update folders unusable, the data download and the update each
        /// report their failure, and the download button is usable again.
        /// </summary>
        [Fact]
        public void FailedDataDownloadAndUpdateAreReported()
        {
            foreach (string folder in new[] { PathConfig.BackupFolder, PathConfig.UpdateFolder })
            {
                Directory.Delete(folder, true);
                File.WriteAllText(folder, "");
            }
            var notifications = Services.GetRequiredService<JBlazor.NotificationState>();
            IRenderedComponent<IComponent> settings = RenderPanel<Settings>();
            settings.FindAll(".setting > .header")[1].Click();

            ClickButton(settings, 249);
            settings.WaitForAssertion(() => Assert.Contains(notifications.Notifications.Values, n => n.Text == "Proces zálohování selhal."));
            settings.WaitForAssertion(() => Assert.DoesNotContain("_new-disabled", settings.FindAll("._new-button")[0].ClassName));

            ClickButton(settings, 250);
            settings.FindComponent<Microsoft.AspNetCore.Components.Forms.InputFile>().UploadFiles(InputFileContent.CreateFromBinary(new byte[] { 1 }, "update.zip"));
            settings.WaitForAssertion(() => ClickButton(settings, 284));
            settings.WaitForAssertion(() => Assert.Contains(notifications.Notifications.Values, n => n.Text == "Aktualizace selhala!"));
        }

        /// <summary>
        /// The live log shows the newest log file and stays quiet until it is written (reading it
        /// must not raise the watcher again).
        /// </summary>
        [Fact]
        public void LiveLogShowsTheFileWithoutRereadingItself()
        {
            File.WriteAllText(Path.Combine(PathConfig.LogFolder, "log-20260101.log"), "first line");
            IRenderedComponent<IComponent> settings = RenderPanel<Settings>();
            settings.FindAll(".setting > .header")[3].Click();
            ClickButton(settings, 256);
            settings.WaitForAssertion(() => Assert.Equal("first line", settings.Find(".log").TextContent));
            Thread.Sleep(500);

            Assert.Empty(Services.GetRequiredService<JBlazor.NotificationState>().Notifications);
        }

        [Fact]
        public void DataDownloadLeavesNoTemporaryCopy()
        {
            IRenderedComponent<IComponent> settings = RenderPanel<Settings>();
            settings.FindAll(".setting > .header")[1].Click();
            ClickButton(settings, 249);

            settings.WaitForAssertion(() => JSInterop.VerifyInvoke("downloadFile"));
            Assert.Single(Directory.GetFiles(Path.Combine(PathConfig.WebRootFolder, "temp"), "backup-data_*.zip"));
            Assert.Empty(Directory.GetDirectories(PathConfig.BackupFolder));
        }
    }
}
