using System;
using Ralrorex.Core;
using Xunit;

namespace Ralrorex.Tests
{
    public class ClientDeviceTests
    {
        [Fact]
        public void SetDefaultsTakesTheUsersStartPageOverTheSystemOne()
        {
            var settings = new Settings { StartupPage = "Floorplans-Nodes", StartupObj = "3" };
            var device = new ClientDevice("device-1", new UserExtension(5, "user", "User") { StartupPage = "Buttons", StartupObj = "7" });
            int defaultIdSet = 0;
            device.Context.DefaultIdSet += () => defaultIdSet++;

            device.SetDefaults(settings);
            Assert.Equal(Context.Routes.Buttons, device.Context.Route);
            Assert.Equal(7, device.Context.SelectedButtonsId);
            Assert.Equal(1, defaultIdSet);

            // The guest extension has no start page of its own.
            device.UserExtension = new UserExtension();
            device.SetDefaults(settings);
            Assert.Equal("Guest", device.UserName);
            Assert.Equal(Context.Routes.FloorplansNodes, device.Context.Route);
            Assert.Equal(3, device.Context.SelectedFloorplanId);
            Assert.Equal(2, defaultIdSet);
        }

        [Fact]
        public void KioskLoginTokenGivesItsUserNameOnce()
        {
            var tokens = new AutoLoginTokenManager();
            string paramUsername = tokens.InsertUserName("kiosk").ToString();

            Assert.True(Guid.TryParse(paramUsername, out Guid token) && token != Guid.Empty);
            Assert.Equal("kiosk", tokens.ReadUserName(token));
            Assert.Null(tokens.ReadUserName(token));
            Assert.Null(tokens.ReadUserName(Guid.NewGuid()));
        }
    }
}
