using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using Blazorise;
using Bunit;
using JBlazor;
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.DependencyInjection;
using Ralrorex.Components;
using Ralrorex.Core;
using Xunit;
using IdentityUser = JBlazor.IdentityUser;

namespace Ralrorex.Tests
{
    /// <summary>
    /// The older Components screens rendered over a ControlPanel on a fresh database (no gateway
    /// is ever contacted: nothing here has nodes or sends a command).
    /// </summary>
    public class ComponentsTests : PanelContext
    {
        public ComponentsTests()
        {
            Services.AddBlazorise(o => o.ChangeTextOnKeyPress = true);
        }

        private bool Notified(string text) => Services.GetRequiredService<NotificationState>().Notifications.Values.Any(n => n.Text == text);

        [Fact]
        public void Gateways_TopMenuAddsAGateway_AndAnIpInUseIsRefused()
        {
            ControlPanel.AddGateway(new Gateway("A", GatewayType.Mixed, -1, IPAddress.Parse("127.0.0.5")));
            ClientDevice device = new ClientDevice("d1", null);
            var cut = Render<Gateways>(p => p.AddCascadingValue("ClientDevice", device));

            cut.InvokeAsync(() => device.Context.RaiseAction(Context.Action.GatewayAdd));
            Gateway added = ControlPanel.Gateways[1];
            Assert.StartsWith("Nová brána", added.Name);

            // The new gateway opens; its IP is set to A's and saved.
            cut.WaitForAssertion(() => cut.Find("input[placeholder='Validní IP...']").Input("127.0.0.5"));
            cut.FindAll("button").First(b => b.TextContent == "Uložit").Click();

            Assert.True(Notified("IP je již přiřazená jiné bráně"));
            Assert.Equal(IPAddress.Parse("169.254.0.1"), added.IPAddress);
        }

        [Fact]
        public void ActionsManager_DeletesTheClickedUnsavedAction()
        {
            var first = new Core.Action(ActionType.RALROREX_POWERSWITCH_SET) { Order = 0 };
            var second = new Core.Action(ActionType.RALROREX_POWERSWITCH_SET) { Order = 1 };
            var actions = new List<Core.Action> { first, second };
            var cut = Render<ActionsManager>(p => p.Add(a => a.Actions, actions));

            cut.FindAll("i.fa-trash-alt")[1].Click();

            Assert.Same(first, Assert.Single(actions));
        }

        [Fact]
        public void ChangePasswordModal_ShowUser_SetsThatUsersPassword()
        {
            var userManager = Services.GetRequiredService<UserManager<IdentityUser>>();
            var user = new IdentityUser { UserName = "novak" };
            userManager.CreateAsync(user, "Stare-Heslo1").Wait();
            var cut = Render<ChangePasswordModal>();

            cut.InvokeAsync(() => cut.Instance.Show(user));
            var inputs = cut.FindAll("input[type=password]");
            Assert.Equal(2, inputs.Count);
            inputs[0].Input("Nove-Heslo1");
            cut.FindAll("input[type=password]")[1].Input("Nove-Heslo1");
            cut.FindAll("button").First(b => b.TextContent == "Změnit heslo").Click();

            cut.WaitForAssertion(() => Assert.True(Notified("Heslo změněno")));
            Assert.True(userManager.CheckPasswordAsync(user, "Nove-Heslo1").Result);
        }

        [Fact]
        public void PanelGroups_ShowsEachGroupAndItsNodeDialog()
        {
            ControlPanel.AddGroup(new Group("Chodba", "", PowerState.OFF, 100));

            var cut = Render<PanelGroups>();

            Assert.Contains("Chodba", cut.Markup);
            // Its node dialogs open (their filtered lists exist from the start).
            cut.Find(".group-nodes").Click();
            cut.FindAll("button").First(b => b.TextContent == "Přidat prvek").Click();
            Assert.Contains("Přidání prvku", cut.Markup);
        }

        /// <summary>
        /// An image uploaded while editing a plan replaces the plan's own only when the edit is
        /// saved; a cancelled edit removes the upload and keeps the plan's image.
        /// </summary>
        [Fact]
        public void PanelFloorplans_EditReplacesThePlansImageOnlyWhenSaved()
        {
            Services.AddSingleton<Microsoft.AspNetCore.Hosting.IHostingEnvironment>(new WebRoot { WebRootPath = PathConfig.WebRootFolder });
            JSInterop.Setup<int[]>("getCanvasSize", _ => true).SetResult(new[] { 800, 600 });
            Directory.CreateDirectory(Path.Combine(PathConfig.WebRootFolder, "data"));
            File.WriteAllBytes(Path.Combine(PathConfig.WebRootFolder, "data", "noimage.png"), FloorplanPanelTests.PlanImage());
            // PanelFloorplans keeps plan images in data/files beside the running executable's folder.
            string folderFiles = Directory.CreateDirectory(Path.Combine(Directory.GetParent(Path.GetDirectoryName(Environment.ProcessPath)).FullName, "data/files")).FullName;
            string image = Guid.NewGuid() + ".png";
            File.WriteAllBytes(Path.Combine(folderFiles, image), FloorplanPanelTests.PlanImage());
            ControlPanel.AddFloorplan(new Floorplan("Plan", "", image));
            AddAuthorization().SetAuthorized("admin").SetRoles("Admin");
            var cut = Render<PanelFloorplans>(p => p.AddCascadingValue("ClientDevice", Device));

            string Upload()
            {
                cut.FindAll(".floorplan-right-panel-btn").First(d => d.TextContent == "Upravit rozložení").Click();
                string[] before = Directory.GetFiles(folderFiles);
                cut.FindComponents<Microsoft.AspNetCore.Components.Forms.InputFile>().Last().UploadFiles(InputFileContent.CreateFromBinary(FloorplanPanelTests.PlanImage(), "new.png"));
                cut.WaitForAssertion(() => Assert.Contains("úspěšně nahrán", cut.Markup));
                return Path.GetFileName(Directory.GetFiles(folderFiles).Except(before).Single());
            }

            string cancelled = Upload();
            cut.FindAll("button").Last(b => b.TextContent == "Storno").Click();
            Assert.True(File.Exists(Path.Combine(folderFiles, image)));
            Assert.False(File.Exists(Path.Combine(folderFiles, cancelled)));

            string saved = Upload();
            cut.FindAll("button").First(b => b.TextContent == "Upravit rozložení").Click();
            Assert.False(File.Exists(Path.Combine(folderFiles, image)));
            Assert.Equal(saved, ControlPanel.Floorplans.Single().File);
            File.Delete(Path.Combine(folderFiles, saved));
        }

#pragma warning disable 618
        private class WebRoot : Microsoft.AspNetCore.Hosting.IHostingEnvironment
        {
            public string EnvironmentName { get; set; }
            public string ApplicationName { get; set; }
            public string WebRootPath { get; set; }
            public Microsoft.Extensions.FileProviders.IFileProvider WebRootFileProvider { get; set; }
            public string ContentRootPath { get; set; }
            public Microsoft.Extensions.FileProviders.IFileProvider ContentRootFileProvider { get; set; }
        }
#pragma warning restore 618

        [Fact]
        public void PanelUsers_NewUsersExtensionCarriesTheirName()
        {
            var cut = Render<PanelUsers>();
            cut.FindAll("div").Last(d => d.TextContent == "Přidat uživatele").Click();
            cut.Find("input[placeholder='Zadejte přihlašovací jméno...']").Input("novak");
            cut.Find("input[placeholder='Zadejte heslo...']").Input("Heslo-Novak1");
            cut.FindAll("button").First(b => b.TextContent == "Vytvořit uživatele").Click();

            var userManager = Services.GetRequiredService<UserManager<IdentityUser>>();
            cut.WaitForAssertion(() => Assert.NotNull(userManager.FindByNameAsync("novak").Result));
            int id = userManager.FindByNameAsync("novak").Result.Id;
            cut.WaitForAssertion(() => Assert.Equal("novak", Services.GetRequiredService<UserExtensionManager>().UserExtensions.Single(u => u.Id == id).UserName));
        }
    }
}
