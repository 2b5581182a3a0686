using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Claims;
using Bunit;
using JBlazor;
using Microsoft.AspNetCore.Components.Web;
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
            DefaultWaitTimeout = TimeSpan.FromSeconds(10);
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

        /// <summary>
        /// Stores gateway G1 of the given type with nodes "Lamp 1".."Lamp n" at addresses 1..n,
        /// for a ControlPanel started afterwards to load.
        /// </summary>
        protected Gateway SaveLamps(GatewayType type, NodeType nodeType, int count)
        {
            Gateway gateway = new Gateway("G1", type, 0, IPAddress.Parse("127.0.0.1"));
            db.SaveGateway(gateway);
            for (int number = 1; number <= count; number++)
                db.SaveNode(new Node("Lamp " + number, nodeType, number, gateway));
            return gateway;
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
        private void SavePlanImage()
        {
            File.WriteAllBytes(Path.Combine(paths.FilesFolder, "plan.png"), PlanImage());
        }

        internal static byte[] PlanImage()
        {
            using (SKBitmap image = new SKBitmap(200, 100))
                return image.Encode(SKEncodedImageFormat.Png, 100).ToArray();
        }

        [Fact]
        public void FloorplanShowsItsImageAtFitScaleAndPlacesAGroup()
        {
            SavePlanImage();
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
        public void EditFloorplanAfterAnEarlierVisitOpensTheDialog()
        {
            // The first visit has no floorplan yet; its instance must not answer the device's
            // actions once the page is left (it threw on FloorplanEdit and ended the circuit).
            Start();
            Render<GUI.Panels.Floorplans.Floorplan>(p => p.Add(f => f.Groups, true));
            DisposeComponentsAsync().Wait();
            SavePlanImage();
            controlPanel.AddFloorplan(new Core.Floorplan("Ground", "", "plan.png"));
            var cut = Render<GUI.Panels.Floorplans.Floorplan>(p => p.Add(f => f.Groups, true));

            cut.InvokeAsync(() => device.Context.RaiseAction(Context.Action.FloorplanEdit)).Wait();

            cut.WaitForAssertion(() => Assert.Equal("Ground", cut.FindAll("._new-modal input").First().GetAttribute("value")));
        }

        [Fact]
        public void PlanWidgetsFollowTheirOwnGroupAndNodeAndLeaveNoHandlers()
        {
            Gateway gateway = SaveLamps(GatewayType.DaliBridge, NodeType.Ralrorex_DaliBridge, 2);
            SavePlanImage();
            Start().AddFloorplan(new Core.Floorplan("Ground", "", "plan.png"));
            Core.Floorplan plan = controlPanel.Floorplans.Single();
            int[] values = { 60, 100 };
            for (int i = 0; i < 2; i++)
            {
                Core.Group group = new Core.Group("G" + i, "", PowerState.ON, values[i]);
                controlPanel.AddGroup(group);
                controlPanel.AddToGroup(group, controlPanel.GetNodes()[i]);
                controlPanel.AddToFloorplan(plan, new GroupLocation(group, new System.Drawing.PointF()));
            }
            var cut = Render<GUI.Panels.Floorplans.Floorplan>(p => p.Add(f => f.Groups, true));
            cut.WaitForAssertion(() => Assert.Equal(2, cut.FindAll(".floorplan-group-dali-value").Count));

            // The remaining widget shows its own group's level, not the removed one's.
            cut.InvokeAsync(() => controlPanel.RemoveFromFloorplan(plan, plan.Groups[0])).Wait();
            cut.WaitForAssertion(() => Assert.Equal("100", cut.Find(".floorplan-group-dali-value").TextContent));

            // A DALI marker set up again by each parent render, and a luxmeter marker, leave no
            // handler on their node once disposed.
            Node lamp = new Node("Lamp 3", NodeType.Ralrorex_DaliBridge, 3, gateway);
            Node lux = new Node("Lux", NodeType.Ralrorex_Luxmeter, 4, gateway);
            var dali = Render<GUI.Panels.Floorplans.FloorplanNodeDali>(p => p.Add(n => n.Node, lamp));
            dali.Render(p => p.Add(n => n.Node, lamp));
            dali.Render(p => p.Add(n => n.Node, lamp));
            Render<GUI.Panels.Floorplans.FloorplanNodeLux>(p => p.Add(n => n.Node, lux));
            DisposeComponentsAsync().Wait();
            foreach (Node node in new[] { lamp, lux })
                foreach (string name in new[] { "PowerChanged", "ConnectedChanged", "PowerLoaded", "ValueChanged", "ValueLoaded" })
                    Assert.Null(typeof(Node).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(node));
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

        /// <summary>
        /// A floorplan added without a file, after one added with an upload, gets the placeholder
        /// image and not an empty file.
        /// </summary>
        [Fact]
        public void FloorplanAddedWithoutAFileAfterAnUploadGetsThePlaceholder()
        {
            Start();
            var cut = Render<GUI.Panels.Floorplans.Floorplan>(p => p.Add(f => f.Groups, true));
            foreach (string name in new[] { "Ground", "Roof" })
            {
                cut.InvokeAsync(() => device.Context.RaiseAction(Context.Action.FloorplanAdd)).Wait();
                cut.FindAll("._new-modal input").First().Input(name);
                if (name == "Ground")
                    cut.FindComponent<Microsoft.AspNetCore.Components.Forms.InputFile>().UploadFiles(InputFileContent.CreateFromBinary(PlanImage(), "plan.png"));
                cut.WaitForAssertion(() => Assert.DoesNotContain("_new-disabled", cut.FindAll("._new-modal-buttons ._new-button").First().ClassName));
                cut.FindAll("._new-modal-buttons ._new-button").First().Click();
                cut.WaitForAssertion(() => Assert.Contains(controlPanel.Floorplans, f => f.Name == name));
            }

            Assert.Equal("noimage.png", Reloaded().Floorplans.Single(f => f.Name == "Roof").File);
        }

        /// <summary>
        /// On a device with touch and mouse: a tap (touch, then the mouse down and up a browser
        /// adds), then a mouse drag, which is stored.
        /// </summary>
        [Fact]
        public void NodeDraggedByMouseAfterATapKeepsItsPlace()
        {
            SaveLamps(GatewayType.PowerSwitch, NodeType.Ralrorex_PowerSwitch, 1);
            NodeLocation location = new NodeLocation(Start().GetNodes().Single(), new System.Drawing.PointF());
            var cut = Render<GUI.Panels.Floorplans.FloorplanNode>(p => p.AddCascadingValue("Scale", 1.0).Add(n => n.NodeLocation, location).Add(n => n.EditMode, true));
            cut.Find(".edit").TouchStart(new TouchEventArgs { Touches = new[] { new TouchPoint() } });
            cut.Find(".edit").TouchEnd();
            cut.Find(".edit").MouseDown();
            cut.Find(".edit").MouseUp();

            cut.Find(".edit").MouseDown(new MouseEventArgs { ScreenX = 100 });
            cut.Find(".edit").MouseMove(new MouseEventArgs { ScreenX = 130 });
            cut.Find(".edit").MouseUp();

            Assert.Equal(30, location.Location.X);
        }
    }
}
