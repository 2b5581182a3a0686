/*
 * Handles the logout GET for a client device. It ends the sign-in, resets the device named by the
 * query parameter to the Guest user extension, and saves the device through ControlPanel. The
 * device's stored UserName identifies who was logged in, and GetUserInfo turns that user's first
 * matching role into a log fragment. A LOGOUT line is written only when that fragment is
 * non-empty. If the device had service mode on, it is switched off both on the device and in the
 * shared settings.
 */
using JBlazor;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using NLog;
using Ralrorex.Core;
using System;
using System.Security.Claims;
using System.Threading.Tasks;
using IdentityUser = JBlazor.IdentityUser;

namespace Ralrorex.Pages
{
    public class LogoutModel : PageModel
    {
        private readonly SignInManager<IdentityUser> _signInManager;
        private readonly ControlPanel _controlPanel;
        private readonly ClientDeviceManager _clientDeviceManager;
        private readonly UserExtensionManager _userExtensionManager;

        private readonly Logger logger = LogManager.GetCurrentClassLogger();

        private readonly UserManager<IdentityUser> _userManager;
        public LogoutModel(
            SignInManager<IdentityUser> signInManager
            , UserManager<IdentityUser> userManager
            , ControlPanel controlPanel
            , ClientDeviceManager clientDeviceManager
            , UserExtensionManager userExtensionManager)
        {
            _signInManager = signInManager;
            _controlPanel = controlPanel;
            _clientDeviceManager = clientDeviceManager;
            _userExtensionManager = userExtensionManager;
            _userManager = userManager;
        }
        public async Task<IActionResult> OnGetAsync(string paramDeviceId)
        {
            await _signInManager.SignOutAsync();
            var clientDevice = _clientDeviceManager.GetClientDevice(paramDeviceId);
            // The device record still names the previous user here, since only its UserExtension
            // is replaced below; FindByNameAsync returns null when no account has that name.
            IdentityUser user = await _userManager.FindByNameAsync(clientDevice.UserName);
            clientDevice.UserExtension = _userExtensionManager.GetUserExtension("Guest");
            // Service mode held by this device is cleared in the shared settings too, and those
            // settings are saved before the device itself.
            if (clientDevice.ServiceModeFlag)
            {
                clientDevice.ServiceModeFlag = false;
                _controlPanel.Settings.ServiceMode = false;
                _controlPanel.SaveSettings();
            }
            _controlPanel.SaveClientDevice(clientDevice);
            string guiLogoutLogText = await GetUserInfo(user);

            if (!string.IsNullOrEmpty(guiLogoutLogText))
            {
                logger.Info($"LOGOUT - {guiLogoutLogText} DeviceId: {clientDevice.DeviceId};");
            }
            // LocalRedirect accepts only local URLs; "~/" resolves to the application root.
            return LocalRedirect("~/");
        }

        private async Task<string> GetUserInfo(IdentityUser user)
        {
            // Roles are tested in the order SA, Admin, PowerUser, User, Kiosk, and the first match
            // wins, so a user in both Admin and User is logged as Admin.
            if (user != null)
            {
                //SUPER ADMIN
                if (await _userManager.IsInRoleAsync(user, "SA"))
                {
                    return $"role: SA; name: {user.UserName};";
                }
                //ADMIN
                else if (await _userManager.IsInRoleAsync(user, "Admin"))
                {
                    return $"role: Admin; name: {user.UserName};";
                }
                //POWER USER
                else if (await _userManager.IsInRoleAsync(user, "PowerUser"))
                {
                    return $"role: PowerUser; name: {user.UserName};";
                }
                //USER
                else if (await _userManager.IsInRoleAsync(user, "User"))
                {
                    return $"role: User; name: {user.UserName};";
                }
                //KIOSK
                else if (await _userManager.IsInRoleAsync(user, "Kiosk"))
                {
                    return $"role: Kiosk; name: {user.UserName};";
                }
            }

            // A null user, or one with none of these roles, yields an empty string, and that
            // suppresses the log line in OnGetAsync.
            return "";
        }
    }
}
