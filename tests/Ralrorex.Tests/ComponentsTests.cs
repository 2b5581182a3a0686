using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using Blazorise;
using Bunit;
using JBlazor;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Server;
using Microsoft.AspNetCore.Identity;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.DependencyInjection;
using Ralrorex.Components;
using Ralrorex.Core;
using Ralrorex.Data;
using Ralrorex.HAL;
using Xunit;
using IdentityUser = JBlazor.IdentityUser;

namespace Ralrorex.Tests
{
    /// <summary>
    /// The older Components screens rendered over a ControlPanel on a fresh database (no gateway
    /// is ever contacted: nothing here has nodes or sends a command).
    /// </summary>
    public class ComponentsTests : BunitContext
    {
        private readonly string root = Path.Combine(Path.GetTempPath(), "ralrorex-comp-" + Guid.NewGuid().ToString("N"));
        private readonly ControlPanel controlPanel;
        private readonly UserExtensionManager users;
        private readonly NotificationState notifications = new NotificationState();

        public ComponentsTests()
        {
            string file = Path.Combine(root, "database.sqlite");
            Directory.CreateDirectory(root);
            DbManager db = new DbManager(file);
            ServiceCollection identity = new ServiceCollection();
            foreach (IServiceCollection services in new IServiceCollection[] { identity, Services })
            {
                services.AddLogging();
                services.AddDbContext<IdentitySqlContext>(o => o.UseSqlite("Data Source=" + file));
                services.AddIdentity<IdentityUser, IdentityUserRole>().AddDefaultTokenProviders().AddEntityFrameworkStores<IdentitySqlContext>();
            }
            using (ServiceProvider provider = identity.BuildServiceProvider())
            {
                provider.GetRequiredService<IdentitySqlContext>().GetService<IRelationalDatabaseCreator>().CreateTables();
                provider.GetRequiredService<RoleManager<IdentityUserRole>>().CreateAsync(new IdentityUserRole("User")).Wait();
            }
            users = new UserExtensionManager(db, identity);
            controlPanel = new ControlPanel(new HalManager(), db, new PathConfig(root, Path.Combine(root, "wwwroot")), new ClientDeviceManager(db, users), users);

            Services.AddSingleton(controlPanel);
            Services.AddSingleton(users);
            Services.AddSingleton(new GuiTextManager(db));
            Services.AddSingleton(notifications);
            Services.AddSingleton<IHostEnvironmentAuthenticationStateProvider>(new ServerAuthenticationStateProvider());
            Services.AddBlazorise(o => o.ChangeTextOnKeyPress = true);
            AddAuthorization();
            JSInterop.Mode = JSRuntimeMode.Loose;
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            SqliteConnection.ClearAllPools();
            Directory.Delete(root, true);
        }

        private bool Notified(string text) => notifications.Notifications.Values.Any(n => n.Text == text);

        [Fact]
        public void Gateways_TopMenuAddsAGateway_AndAnIpInUseIsRefused()
        {
            controlPanel.AddGateway(new Gateway("A", GatewayType.Mixed, -1, IPAddress.Parse("127.0.0.5")));
            ClientDevice device = new ClientDevice("d1", null);
            var cut = Render<Gateways>(p => p.AddCascadingValue("ClientDevice", device));

            cut.InvokeAsync(() => device.Context.RaiseAction(Context.Action.GatewayAdd));
            Gateway added = controlPanel.Gateways[1];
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
            controlPanel.AddGroup(new Group("Chodba", "", PowerState.OFF, 100));

            var cut = Render<PanelGroups>();

            Assert.Contains("Chodba", cut.Markup);
            // Its node dialogs open (their filtered lists exist from the start).
            cut.Find(".group-nodes").Click();
            cut.FindAll("button").First(b => b.TextContent == "Přidat prvek").Click();
            Assert.Contains("Přidání prvku", cut.Markup);
        }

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
            cut.WaitForAssertion(() => Assert.Equal("novak", users.UserExtensions.Single(u => u.Id == id).UserName));
        }
    }
}
