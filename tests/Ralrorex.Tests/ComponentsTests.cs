using System;
using System.Collections.Generic;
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
