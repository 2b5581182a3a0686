using System;
using System.IO;
using System.Linq;
using System.Security.Claims;
using Bunit;
using JBlazor;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using Ralrorex.Core;
using Ralrorex.Data;
using Ralrorex.HAL;
using SkiaSharp;
using Xunit;

namespace Ralrorex.Tests
{
    /// <summary>
    /// Services and cascades the Floorplans, Groups and Nodes panels need; effects are read back
    /// through a new ControlPanel on the same SQLite file in a temp root. Hardware commands are
    /// dropped (HalManager.BlockCommunication), as none of these jobs needs a gateway answer.
    /// </summary>
    public class PanelTestContext : BunitContext
    {
        private readonly string root = Path.Combine(Path.GetTempPath(), "ralrorex-gui1-" + Guid.NewGuid().ToString("N"));
        protected readonly PathConfig paths;
        protected readonly DbManager db;
        protected readonly ClientDevice device = new ClientDevice("device", null);
        protected ControlPanel controlPanel;

        public PanelTestContext()
        {
            paths = new PathConfig(root, Path.Combine(root, "wwwroot"));
            db = new DbManager(Path.Combine(paths.DatabaseFolder, "database.sqlite"));
            JSInterop.Mode = JSRuntimeMode.Loose;
            JSInterop.Setup<int[]>("getRectangle", _ => true).SetResult(new[] { 0, 0, 800, 600 });
            AddAuthorization().SetAuthorized("admin").SetRoles("Admin");
            Services.AddSingleton(paths);
            Services.AddSingleton(new GuiTextManager(db));
            Services.AddSingleton(new NotificationState());
            Services.AddSingleton(new BrowserResizeService());
            Services.AddSingleton(_ => controlPanel);
            Services.AddCascadingValue("ClientDevice", _ => device);
            Services.AddCascadingValue("User", _ => new ClaimsPrincipal(new ClaimsIdentity()));
        }

        protected ControlPanel Start() => controlPanel = new ControlPanel(new HalManager { BlockCommunication = true }, db, paths, null, null);

        protected ControlPanel Reloaded() => new ControlPanel(new HalManager { BlockCommunication = true }, new DbManager(Path.Combine(paths.DatabaseFolder, "database.sqlite")), paths, null, null);

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            SqliteConnection.ClearAllPools();
            Directory.Delete(root, true);
        }

        protected string Text(int id) => Services.GetRequiredService<GuiTextManager>().GetTextFirstUpper(id, controlPanel.Settings.Language);
    }

    public class FloorplanPanelTests : PanelTestContext
    {
        [Fact]
        public void FloorplanShowsItsImageAtFitScaleAndPlacesAGroup()
        {
            using (SKBitmap image = new SKBitmap(200, 100))
            using (FileStream file = File.Create(Path.Combine(paths.FilesFolder, "plan.png")))
                image.Encode(file, SKEncodedImageFormat.Png, 100);
            Start().AddFloorplan(new Core.Floorplan("Ground", "", "plan.png"));
            controlPanel.AddGroup(new Core.Group("Hall", "", PowerState.OFF, 100));

            var cut = Render<GUI.Panels.Floorplans.Floorplan>(p => p.Add(f => f.Groups, true));
            // 200x100 in an 800x600 div fits by width: scale 4.
            cut.WaitForAssertion(() => Assert.Contains("background-size: 800px 400px", cut.Find("#floorplan-background").GetAttribute("style")));

            cut.Find(".floorplan-buttons ._new-button").Click();
            cut.Find(".item-row").Click();
            cut.Find("._new-modal-buttons ._new-button-red").Click();

            Assert.Equal("Hall", Reloaded().Floorplans.Single().Groups.Single().Group.Name);
            Assert.Equal("Hall", cut.Find("._new-floorplan-group-nondali .floorplan-group-name").TextContent.Trim());
        }

        [Fact]
        public void DaliGroupIconIsHiddenThroughItsStyleWhileTheSliderIsOpen()
        {
            Start();
            var cut = Render<GUI.Panels.Floorplans.FloorplanGroupDali>(p => p.Add(g => g.Group, new Core.Group("Hall", "", PowerState.OFF, 50)));
            var icon = cut.Find(".floorplan-group-dali-value").ParentElement;
            Assert.Equal("floorplan-group-icon node-on", icon.ClassName);

            icon.MouseDown();
            cut.WaitForAssertion(() => Assert.Equal("visibility: hidden;", cut.Find(".floorplan-group-dali-value").ParentElement.GetAttribute("style")));
        }
    }
}
