using System.Linq;
using Bunit;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.DependencyInjection;
using Xunit;
using IdentityUser = JBlazor.IdentityUser;
using Users = Ralrorex.GUI.Panels.Users.Users;

namespace Ralrorex.Tests
{
    public class UsersPanelTests : PanelContext
    {
        [Fact]
        public void AddedUserGetsItsRoleAndExtension()
        {
            IRenderedComponent<IComponent> users = RenderPanel<Users>();
            ClickButton(users, 341);
            var inputs = users.FindAll("._new-modal ._new-text-input");
            inputs[0].Input("anna");
            inputs[1].Input("Secret-1");
            ClickButton(users, 301);

            users.WaitForAssertion(() => Assert.Contains(users.FindAll(".info-cell"), c => c.TextContent == "anna"));
            var userManager = Services.GetRequiredService<UserManager<IdentityUser>>();
            IdentityUser anna = userManager.FindByNameAsync("anna").Result;
            Assert.True(userManager.CheckPasswordAsync(anna, "Secret-1").Result);
            Assert.Equal("User", userManager.GetRolesAsync(anna).Result.Single());
            // The extension is written by DbManager's background worker.
            Rig.Wait(() => Db.LoadUserExtensions().Any(u => u.UserName == "anna" && u.UserRole == "User"));
        }
    }
}
