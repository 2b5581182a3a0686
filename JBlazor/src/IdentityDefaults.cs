/*
 * Seeds ASP.NET Core Identity with five fixed roles and five accounts, with each account put in
 * one of those roles. All three methods resolve RoleManager or UserManager from the given service
 * provider and can safely run again: a role is created only when RoleExistsAsync reports it
 * missing, and an account only when no user is found by its email. Roles have to be seeded before
 * the account methods run, because AddToRoleAsync looks the role up by name. VytvorVychozihoAdmina
 * calls VytvorTestovaciUzivatele only from the branch where it has just created its own account.
 */
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Threading.Tasks;

namespace JBlazor
{
    /// <summary>
    /// Výchzí objekt pro uživatele a role.
    /// </summary>
    public static class IdentityDefaults
    {
        /// <summary>
        /// Vytvoření sady unikátních rolí v systému.
        /// </summary>
        /// <param name="serviceProvider">Poskytovatel systémových služeb.</param>
        /// <returns></returns>
        public static async Task VytvorVychoziRole(IServiceProvider serviceProvider)
        {
            //Kvůli uživatelským rolím
            var RoleManager = serviceProvider.GetRequiredService<RoleManager<IdentityUserRole>>();

            // Each name is checked and created on its own, so existing roles are skipped and the
            // rest are still created. These strings must match the role names passed to
            // AddToRoleAsync further down.
            string[] roleNames = { "SA", "Admin", "PowerUser", "User", "Kiosk" };
            foreach (var roleName in roleNames)
            {
                var roleExist = await RoleManager.RoleExistsAsync(roleName);
                if (!roleExist)
                {
                    // The IdentityResult of CreateAsync is not inspected, so a rejected role does
                    // not stop the loop from moving on to the next name.
                    await RoleManager.CreateAsync(new IdentityUserRole(roleName));
                }
            }
        }

        /// <summary>
        /// Vytvoření sady unikátních uživatelů a přidělení rolí.
        /// </summary>
        /// <param name="serviceProvider">Poskytovatel systémových služeb.</param>
        /// <returns></returns>
        public static async Task VytvorVychozihoAdmina(IServiceProvider serviceProvider)
        {
            var UserManager = serviceProvider.GetRequiredService<UserManager<IdentityUser>>();
            IdentityUser powerUser = new IdentityUser
            {
                UserName = "sa",
                Email = "sa@company.example"
            };
            string UserPassword = "admin";

            // Whether the account exists is decided by email alone. If the account is found, the
            // method ends without touching its roles or password, and the other accounts are not
            // checked either.
            var _user = await UserManager.FindByEmailAsync("sa@company.example");
            if (_user == null)
            {
                // A failed create, for example when the configured password rules reject the
                // password, returns Succeeded false rather than throwing. In that case no account
                // exists and the role step below is skipped.
                var createPowerUser = await UserManager.CreateAsync(powerUser, UserPassword);
                if (createPowerUser.Succeeded)
                {
                    // The SA role comes from VytvorVychoziRole. If that method has not run yet,
                    // the role cannot be found.
                    await UserManager.AddToRoleAsync(powerUser, "SA");
                }
                //Vytvořit i ostatní
                await VytvorTestovaciUzivatele(serviceProvider);
            }
        }

        /// <summary>
        /// Creates four more accounts, each guarded by its own email lookup, so the method can also
        /// be called directly and repeatedly. Accounts that already exist are left as they are. The
        /// same locals are reassigned before each account.
        /// </summary>
        public static async Task VytvorTestovaciUzivatele(IServiceProvider serviceProvider)
        {
            var UserManager = serviceProvider.GetRequiredService<UserManager<IdentityUser>>();
            IdentityUser identityUser = new IdentityUser
            {
                UserName = "admin",
                Email = "admin@company.example"
            };
            string UserPassword = "admin";

            var _user = await UserManager.FindByEmailAsync("admin@company.example");
            if (_user == null)
            {
                var create = await UserManager.CreateAsync(identityUser, UserPassword);
                if (create.Succeeded)
                {
                    await UserManager.AddToRoleAsync(identityUser, "Admin");
                }
            }
            identityUser = new IdentityUser
            {
                UserName = "poweruser",
                Email = "poweruser@company.example"
            };
            UserPassword = "poweruser";

            // The same pattern is used for every account: look up by email, create only if
            // missing, and assign the role only on success.
            _user = await UserManager.FindByEmailAsync("poweruser@company.example");
            if (_user == null)
            {
                var createPowerUser = await UserManager.CreateAsync(identityUser, UserPassword);
                if (createPowerUser.Succeeded)
                {
                    await UserManager.AddToRoleAsync(identityUser, "PowerUser");
                }
            }

            identityUser = new IdentityUser
            {
                UserName = "user",
                Email = "user@company.example"
            };
            UserPassword = "user";

            _user = await UserManager.FindByEmailAsync("user@company.example");
            if (_user == null)
            {
                var create = await UserManager.CreateAsync(identityUser, UserPassword);
                if (create.Succeeded)
                {
                    await UserManager.AddToRoleAsync(identityUser, "User");
                }
            }

            identityUser = new IdentityUser
            {
                UserName = "kiosk",
                Email = "kiosk@company.example"
            };
            UserPassword = "kiosk";

            _user = await UserManager.FindByEmailAsync("kiosk@company.example");
            if (_user == null)
            {
                // The Kiosk account is created last. Its role assignment depends on the Kiosk role
                // seeded by VytvorVychoziRole.
                var createKiosk = await UserManager.CreateAsync(identityUser, UserPassword);
                if (createKiosk.Succeeded)
                {
                    await UserManager.AddToRoleAsync(identityUser, "Kiosk");
                }
            }
        }
    }
}
