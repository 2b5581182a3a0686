/*
 * Drives the root page, reached at the base path or with a guid segment. On first render it reads
 * a device id from the browser through JS interop, finds or registers a matching ClientDevice in
 * the shared ControlPanel, and may redirect a remembered user to the login page. It subscribes to
 * ControlPanel backup and service-mode events and to notification and navigation changes. The
 * backup, notification and navigation handlers re-render through InvokeAsync. Dispose detaches the
 * ControlPanel and notification handlers and calls the browser's RemoveResizeEvent helper.
 */
using JBlazor;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Identity;
using Microsoft.JSInterop;
using NLog;
using Ralrorex.Components;
using Ralrorex.Core;
using System;
using System.Collections.Generic;
using System.Security.Claims;
using System.Threading.Tasks;
using System.Web;

namespace Ralrorex.Pages
{
    [Route("/")]
    [Route("/{RouteGuid:guid}")]
    public partial class Index : IDisposable
    {
        #region private sections
        private ClaimsPrincipal user;
        private LoginModal loginModal;
        private ChangePasswordModal changePasswordModal;
        private ServiceModeCover serviceModeCover = null;
        private ClientDevice clientDevice;

        private Logger logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Fresh random GUID strings are made for each component instance in OnInitialized, and
        /// redToken starts empty.
        /// </summary>
        private string cookieName;
        private string redToken;
        private string newToken;
        /// <summary>
        /// Loader visibility and text are set by the backup start and finish handlers.
        /// </summary>
        private bool showLoader = false;
        private string loaderText = "";
        [Inject]
        private AutoLoginTokenManager autoLoginTokenManager { get; set; }
        [Inject]
        private IJSRuntime jsRuntime { get; set; }
        [Inject]
        private UserManager<JBlazor.IdentityUser> userManager { get; set; }
        [Inject]
        private ControlPanel controlPanel { get; set; }
        [Inject]
        private NotificationState notificationState { get; set; }
        [Inject]
        private NavigationManager navigation { get; set; }
        [Inject]
        private BrowserResizeService browserResizeService { get; set; }
        #endregion


        [CascadingParameter]
        protected Task<AuthenticationState> AuthStat { get; set; }
        [Parameter]
        public Guid RouteGuid { get; set; }
        /// <summary>
        /// Created empty in OnInitialized, which Blazor runs before the first OnParametersSet reads
        /// it.
        /// </summary>
        public Dictionary<Guid, string> Routes { get; set; }

        protected override void OnParametersSet()
        {
            // An unknown guid sends the user back to the base path. Example: with a Uri made of
            // BaseUri followed by a guid, Replace leaves the guid text, which is non-empty, so
            // NavigateTo("") runs. On the base path itself the result is empty and no navigation
            // happens.
            if (RouteGuid != Guid.Empty)
            {
                if (!Routes.ContainsKey(RouteGuid))
                {
                    if (navigation.Uri.Replace(navigation.BaseUri, "") != "")
                    {
                        // Navigation failures are swallowed so parameter setting still finishes
                        // and the page re-renders.
                        try
                        {
                            navigation.NavigateTo("", false);
                        }
                        catch
                        { }
                    }
                }
            }

            StateHasChanged();
        }
        protected override void OnInitialized()
        {
            Routes = new Dictionary<Guid, string>();

            // The ControlPanel and notification subscriptions here are removed again in Dispose.
            this.navigation.LocationChanged += Navigation_LocationChanged;
            controlPanel.BackupStarted += ControlPanel_BackupStarted;
            controlPanel.BackupFinished += ControlPanel_BackupFinished;
            controlPanel.Settings.ServiceModeChanged += Settings_ServiceModeChanged;

            cookieName = Guid.NewGuid().ToString();
            newToken = Guid.NewGuid().ToString();
            redToken = "";
        }
        protected override async Task OnInitializedAsync()
        {
            // Hands the resize service to the browser helper as a .NET object reference so script
            // code can call into it.
            this.jsRuntime.InvokeVoidAsync("RegisterHelper", DotNetObjectReference.Create(this.browserResizeService));
            // The authentication state is awaited once, and the cached user is used later by the
            // device and service-mode checks.
            var cascadingStateClass = (await this.AuthStat);
            this.user = cascadingStateClass.User;
            this.notificationState.NotificationsChanged += Notification_Changed;
        }
        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            // JS interop is available only after rendering, so device lookup runs here once per
            // component instance.
            if (firstRender)
            {
                var deviceId = await jsRuntime.InvokeAsync<string>("getDeviceId");
                // With no stored id, one is generated and saved in the browser, and a new device
                // is registered under the signed-in user's name, or an empty name for anonymous
                // users.
                if (string.IsNullOrEmpty(deviceId))
                {
                    deviceId = Guid.NewGuid().ToString();
                    await jsRuntime.InvokeVoidAsync("setDeviceId", deviceId);
                    this.clientDevice = new ClientDevice(deviceId, this.user.Identity.IsAuthenticated? this.user.Identity.Name: "");
                    this.controlPanel.ClientDevices.Add(this.clientDevice);
                    this.controlPanel.SaveClientDevice(this.clientDevice);
                }
                else
                {
                    // A known id is matched against the shared device list, and an id the server
                    // lacks is registered the same way as a new one.
                    this.clientDevice = this.controlPanel.ClientDevices.Find((c) => { return c.DeviceId == deviceId; });
                    if (this.clientDevice == null)
                    {
                        this.clientDevice = new ClientDevice(deviceId, this.user.Identity.IsAuthenticated ? this.user.Identity.Name : "");
                        this.controlPanel.ClientDevices.Add(this.clientDevice);
                        this.controlPanel.SaveClientDevice(this.clientDevice);
                    }
                    else
                    {
                        // A device remembered for a user while the current session is anonymous
                        // triggers auto-login for members of the Kiosk or User role.
                        if (!string.IsNullOrEmpty(this.clientDevice.UserName) && !this.user.Identity.IsAuthenticated)
                        {
                            var user_ = await this.userManager.FindByNameAsync(this.clientDevice.UserName);
                            if (user_ != null)
                            {
                                // The username is replaced by the token returned from
                                // InsertUserName and the password is empty. forceLoad true makes a
                                // full page load to /Login with the URL-encoded values.
                                if (await this.userManager.IsInRoleAsync(user_, "Kiosk") || await this.userManager.IsInRoleAsync(user_, "User"))
                                    this.navigation.NavigateTo("/Login?paramUsername=" + encode(this.autoLoginTokenManager.InsertUserName(this.clientDevice.UserName).ToString()) + "&paramPassword=" + encode("") + "&paramDeviceId=" + encode(deviceId), true);
                            }
                        }
                    }
                }
                // The page is covered in service mode unless the user is in role SA or the device
                // has its ServiceModeFlag set.
                if (this.controlPanel.Settings.ServiceMode && this.clientDevice != null)
                {
                    if (!this.user.IsInRole("SA"))
                    {
                        if (!this.clientDevice.ServiceModeFlag)
                        {
                            this.serviceModeCover.Show();
                        }
                    }
                }
                this.StateHasChanged();

            }
        }

        #region Private sections
        /// <summary>
        /// Stamps the device's LastActive with local time, and does nothing until a device is
        /// resolved on first render.
        /// </summary>
        private void Activity()
        {
            if (clientDevice != null)
                this.clientDevice.LastActive = DateTime.Now;
        }
        /// <summary>
        /// URL-encodes a query value, so an empty string gives an empty string.
        /// </summary>
        private string encode(string param)
        {
            return HttpUtility.UrlEncode(param);
        }
        /// <summary>
        /// Events may arrive outside the renderer's context, so the re-render is dispatched through
        /// InvokeAsync.
        /// </summary>
        private async void Navigation_LocationChanged(object sender, LocationChangedEventArgs e)
        {
            await InvokeAsync(() =>
            {
                this.StateHasChanged();
            });
        }
        private void Notification_Changed(object sender, EventArgs e)
        {
            this.InvokeAsync(() =>
            {
                this.StateHasChanged();
            });
        }
        /// <summary>
        /// Shows the loader with a backup message while the ControlPanel backs up, and
        /// BackupFinished clears it.
        /// </summary>
        private void ControlPanel_BackupStarted(object sender, EventArgs e)
        {
            this.loaderText = "Probíhá zálohování systému, vyčkejte ...";
            this.showLoader = true;
            this.InvokeAsync(() =>
            {
                this.StateHasChanged();
            });
        }
        private void ControlPanel_BackupFinished(object sender, EventArgs e)
        {
            this.loaderText = "";
            this.showLoader = false;
            this.InvokeAsync(() =>
            {
                this.StateHasChanged();
            });
        }
        /// <summary>
        /// Turning service mode on applies the same rule as first render, while turning it off
        /// hides the cover for every user.
        /// </summary>
        private void Settings_ServiceModeChanged()
        {
            if (this.controlPanel.Settings.ServiceMode)
            {
                if (this.clientDevice != null)
                {
                    if (!this.user.IsInRole("SA"))
                    {
                        if (!this.clientDevice.ServiceModeFlag)
                        {
                            this.serviceModeCover.Show();
                        }
                    }
                }
            }
            else
            {
                this.serviceModeCover.Hide();
            }

        }
        #endregion
        /// <summary>
        /// Detaches from the long-lived ControlPanel and notification services so they stop calling
        /// this component, and asks the browser helper to remove the resize hookup.
        /// </summary>
        void IDisposable.Dispose()
        {

            this.jsRuntime.InvokeVoidAsync("RemoveResizeEvent", DotNetObjectReference.Create(this.browserResizeService));
            controlPanel.BackupStarted -= ControlPanel_BackupStarted;
            controlPanel.BackupFinished -= ControlPanel_BackupFinished;
            controlPanel.Settings.ServiceModeChanged -= Settings_ServiceModeChanged;
            this.notificationState.NotificationsChanged -= Notification_Changed;
        }
    }
}
