using System;
using Bunit;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.AspNetCore.Mvc.Routing;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using Ralrorex.Core;
using Ralrorex.GUI.Shared;
using Ralrorex.Pages;
using Xunit;
using IdentityUser = JBlazor.IdentityUser;

namespace Ralrorex.Tests
{
    /// <summary>
    /// The /Login and /Logout page models on the test root's database, each request in its own
    /// HttpContext, with the device manager the pages and the circuits share.
    /// </summary>
    public class SignInTests : PanelContext
    {
        private ClientDeviceManager devices;

        private ClientDeviceManager Devices => devices ??= new ClientDeviceManager(Db, Services.GetRequiredService<UserExtensionManager>());

        private void Request(PageModel page)
        {
            // A scope per request, as the host gives one: the cookie handler is kept per scope.
            var http = new DefaultHttpContext { RequestServices = Services.CreateScope().ServiceProvider };
            Services.GetRequiredService<SignInManager<IdentityUser>>().Context = http;
            page.PageContext = new PageContext { HttpContext = http, RouteData = new RouteData() };
            page.Url = new UrlHelper(page.PageContext);
        }

        private void AddUser(string name, string role)
        {
            var userManager = Services.GetRequiredService<UserManager<IdentityUser>>();
            IdentityUser user = new IdentityUser { UserName = name, Email = name + "@company.example" };
            Assert.True(userManager.CreateAsync(user, "Secret-1").Result.Succeeded);
            userManager.AddToRoleAsync(user, role).Wait();
        }

        [Fact]
        public void PasswordAndTokenSignInBindTheDevice()
        {
            AddUser("anna", "User");
            AddUser("hall", "Kiosk");
            var tokens = new AutoLoginTokenManager();

            var page = new LoginModel(Services.GetRequiredService<SignInManager<IdentityUser>>(), tokens, Services.GetRequiredService<UserManager<IdentityUser>>(), ControlPanel, null, Devices, Services.GetRequiredService<UserExtensionManager>());
            Request(page);
            IActionResult result = page.OnPostAsync("anna", "wrong", "device-a").Result;
            Assert.Equal("/", Assert.IsType<LocalRedirectResult>(result).Url);
            Assert.Equal("Guest", Devices.GetClientDevice("device-a").UserName);
            Assert.DoesNotContain(".AspNetCore.Identity.Application", page.HttpContext.Response.Headers.SetCookie.ToString());

            Request(page);
            page.OnPostAsync("anna", "Secret-1", "device-a").Wait();
            Assert.Equal("anna", Devices.GetClientDevice("device-a").UserName);
            Assert.Contains(".AspNetCore.Identity.Application", page.HttpContext.Response.Headers.SetCookie.ToString());

            // The kiosk device logs itself in again by a one-time token; its cookie persists.
            string token = tokens.InsertUserName("hall").ToString();
            Request(page);
            page.OnGetAsync(token, "", "device-k").Wait();
            Assert.Equal("hall", Devices.GetClientDevice("device-k").UserName);
            Assert.Contains("expires=", page.HttpContext.Response.Headers.SetCookie.ToString());
            Request(page);
            page.OnGetAsync(token, "", "device-l").Wait();
            Assert.Equal("Guest", Devices.GetClientDevice("device-l").UserName);
        }

        /// <summary>
        /// The sign-in dialog hands a correct password to the page in a form post, never in the
        /// URL.
        /// </summary>
        [Fact]
        public void SignInDialogPostsThePasswordOutsideTheUrl()
        {
            AddUser("anna", "User");
            IRenderedComponent<Login> login = RenderPanel<Login>();
            login.InvokeAsync(() => login.Instance.Show()).Wait();
            login.FindAll("input")[0].Input("anna");
            login.FindAll("input")[1].Input("Secret-1");
            ClickButton(login, 167);

            login.WaitForAssertion(() => Assert.Equal(new object[] { "anna", "Secret-1", "device-1" }, JSInterop.VerifyInvoke("postLogin").Arguments));
            Assert.DoesNotContain("Secret-1", Services.GetRequiredService<Microsoft.AspNetCore.Components.NavigationManager>().Uri);
        }

        [Fact]
        public void LogoutReturnsTheDeviceToGuestAndEndsItsServiceMode()
        {
            AddUser("anna", "Admin");
            ClientDevice device = Devices.GetClientDevice("device-a", "anna");
            device.ServiceModeFlag = true;
            ControlPanel.Settings.ServiceMode = true;
            ControlPanel.SaveSettings();

            var logout = new LogoutModel(Services.GetRequiredService<SignInManager<IdentityUser>>(), Services.GetRequiredService<UserManager<IdentityUser>>(), ControlPanel, Devices, Services.GetRequiredService<UserExtensionManager>());
            Request(logout);
            Assert.IsType<LocalRedirectResult>(logout.OnGetAsync("device-a").Result);
            Assert.Equal("Guest", device.UserName);
            Assert.False(device.ServiceModeFlag);
            Assert.False(ControlPanel.Settings.ServiceMode);
            // Service mode stays off after a restart.
            Assert.False(Db.LoadSettings().ServiceMode);
        }

        [Fact]
        public void TimeInputShowsAFractionalTimeOfDay()
        {
            IRenderedComponent<NewInputTime> input = Render<NewInputTime>(p => p.Add(t => t.Value, new TimeSpan(0, 11, 13, 25, 106)));
            Assert.Equal("11:13:25", input.Find("input").GetAttribute("value"));
        }
    }
}
