/*
 * Signs a user in and redirects to the application root. A user name that parses as a non-empty
 * GUID is treated as an auto-login token: it is resolved to a user name and signed in with a
 * persistent cookie. Any other value goes through a username and password sign-in with a
 * non-persistent cookie. After either kind of success, the client device record is fetched, given
 * this request's JS runtime and saved in the control panel, then the login is logged with the
 * user's highest matched role. POST reuses the GET handler, so both verbs share one flow.
 */
using JBlazor;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using NLog;
using Ralrorex.Core;
using System;
using System.Threading.Tasks;
using Microsoft.JSInterop;
using System.Security.Claims;
using IdentityUser = JBlazor.IdentityUser;

namespace Ralrorex.Pages
{
    /// <summary>
    /// The page has to be reachable before anyone is signed in.
    /// </summary>
    [AllowAnonymous]
    public class LoginModel : PageModel
    {
        private readonly SignInManager<IdentityUser> _signInManager;
        private readonly AutoLoginTokenManager _autoLoginTokenManager;
        private readonly UserManager<IdentityUser> _userManager;
        private readonly ControlPanel _controlPanel;
        private readonly IJSRuntime _jsRuntime;
        private readonly ClientDeviceManager _clientDeviceManager;
        private readonly UserExtensionManager _userExtensionManager;
        private readonly Logger logger = LogManager.GetCurrentClassLogger();
        public LoginModel(
            SignInManager<IdentityUser> signInManager
            , AutoLoginTokenManager autoLoginTokenManager
            , UserManager<IdentityUser> userManager
            , ControlPanel controlPanel
            , IJSRuntime jsRuntime
            , ClientDeviceManager clientDeviceManager
            , UserExtensionManager userExtensionManager)
        {
            _signInManager = signInManager;
            _userManager = userManager;
            _autoLoginTokenManager = autoLoginTokenManager;
            _controlPanel = controlPanel;
            _jsRuntime = jsRuntime;
            _clientDeviceManager = clientDeviceManager;
            _userExtensionManager = userExtensionManager;
        }

        public string ReturnUrl { get; set; }

        /// <summary>
        /// A GET carries the kiosk's auto-login token. A password is taken only from a posted
        /// form (OnPostAsync), so it never stands in a URL.
        /// </summary>
        public async Task<IActionResult> OnGetAsync(string paramUsername, [FromForm] string paramPassword, string paramDeviceId)
        {
            // The redirect target is always the root, whether the sign-in succeeded or failed.
            string returnUrl = Url.Content("~/");


            // Any input that is not a GUID, or is the empty GUID, falls through to the password
            // path below.
            if (Guid.TryParse(paramUsername, out Guid autoLoginToken) && autoLoginToken != Guid.Empty)
            {
                // A null or empty result means the token is unknown to the token manager.
                string userName = _autoLoginTokenManager.ReadUserName(autoLoginToken);
                if (!string.IsNullOrEmpty(userName))
                {
                    var user = await _userManager.FindByNameAsync(userName);
                    if (user != null)
                    {
                        // The persistent cookie keeps the auto-login session across browser
                        // restarts, unlike the password path.
                        await _signInManager.SignInAsync(user, isPersistent: true);

                        // The device record is keyed by device id and user name, and the current
                        // JS runtime is attached before it is saved.
                        var clientDevice = _clientDeviceManager.GetClientDevice(paramDeviceId, user.UserName);
                        clientDevice.JS = _jsRuntime;
                        _controlPanel.SaveClientDevice(clientDevice);

                        // If the user has none of the checked roles, GetUserInfo returns an empty
                        // string and the line carries no role text.
                        logger.Info($"LOGIN - {await GetUserInfo(user)} DeviceId: {clientDevice.DeviceId};");

                    }
                    else
                    {
                        logger.Warn($"AutoLogin failed - cannot find user for user name '{userName}'");
                    }
                }
                else
                {
                    logger.Warn($"AutoLogin failed - cannot find user name in AutoLoginTokenManager");
                }
            }
            else
            {

                // With lockoutOnFailure false, failed attempts do not count toward lockout. The
                // user is looked up separately and may be null when the name is unknown.
                var result = await _signInManager.PasswordSignInAsync(paramUsername, paramPassword, isPersistent: false, lockoutOnFailure: false);
                IdentityUser user = await _userManager.FindByNameAsync(paramUsername);
                if (result.Succeeded)
                {
                    var clientDevice = _clientDeviceManager.GetClientDevice(paramDeviceId, paramUsername);
                    clientDevice.JS = _jsRuntime;
                    _controlPanel.SaveClientDevice(clientDevice);
                    string guiLoginLogText = await GetUserInfo(user);

                    // A successful login is logged only when the user matched one of the checked
                    // roles.
                    if (!string.IsNullOrEmpty(guiLoginLogText))
                    {
                        logger.Info($"LOGIN - {await GetUserInfo(user)} DeviceId: {clientDevice.DeviceId};");
                    }
                }
                else
                {
                    // Failures are logged at Trace level and still end in the same redirect.
                    logger.Trace($"Login of user '{paramUsername}' failed.");
                }
            }

            return LocalRedirect(returnUrl);
        }

        public Task<IActionResult> OnPostAsync(string paramUsername, [FromForm] string paramPassword, string paramDeviceId)
        {
            return OnGetAsync(paramUsername, paramPassword, paramDeviceId);
        }

        /// <summary>
        /// Roles are checked in the fixed order SA, Admin, PowerUser, User, Kiosk, and the first
        /// match wins. For example, a user in both Admin and User is reported as Admin.
        /// </summary>
        private async Task<string> GetUserInfo(IdentityUser user)
        {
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

            // This is reached for a null user or for a user in none of the five roles.
            return "";
        }
    }
}
