/*
 * Renders the home screen: a header bar for kiosk users, then a startup panel whose choice depends
 * on who is viewing. The first AuthorizeView shows the logo and a logout link only to the Kiosk
 * role. The second chooses between PanelFloorplans and PanelButtons from a StartupPage string. For
 * signed-in users that string comes from their UserExtension once loaded, otherwise from the
 * global ControlPanel settings. Anonymous visitors see a panel only when guests are allowed.
 * OnInitializedAsync loads the extension after the first render and then requests a re-render, so
 * the first render may show the global page.
 */
using System;
using System.Threading.Tasks;
using Blazorise;
using JBlazor;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Identity;
using Ralrorex.Core;

namespace Ralrorex.Components
{
    public class PanelHome : ComponentBase
    {
        /// <summary>
        /// Identity Id of the signed-in user, set only when OnInitializedAsync finds a non-empty
        /// user name.
        /// </summary>
        private int userId;
        /// <summary>
        /// Stays null until OnInitializedAsync assigns it, and also if GetUserExtension returns
        /// null; while null the authorized branch falls back to the global StartupPage.
        /// </summary>
        private UserExtension userExtension = null;
        /// <summary>
        /// Awaited once during initialization to read the current user's name.
        /// </summary>
        [CascadingParameter]
        protected Task<AuthenticationState> AuthStat { get; set; }

        /// <summary>
        /// Supplied by an ancestor under the cascade name "ClientDevice"; its DeviceId is carried
        /// into the logout URL.
        /// </summary>
        [CascadingParameter(Name = "ClientDevice")]
        protected ClientDevice ClientDevice { get; set; }

        [Inject] private UserManager<JBlazor.IdentityUser> userManager { get; set; }
        [Inject] private ControlPanel controlPanel { get; set; }
        [Inject] private NavigationManager navigation { get; set; }

        /// <summary>
        /// Sequence numbers are fixed literals and differ across every branch, so the renderer's
        /// diff can match frames between renders when the chosen branch changes.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<AuthorizeView>(0);
            builder.AddAttribute(1, "Roles", "Kiosk");
            builder.AddAttribute(2, "Authorized", (RenderFragment<AuthenticationState>)(context => header =>
            {
                header.OpenElement(3, "div");
                header.AddAttribute(4, "style", "position:relative;height:65px;background-color:#373636;margin-bottom:10px;");
                header.OpenElement(5, "div");
                header.AddAttribute(6, "style", "position:absolute;left:0px;width:238px;top:0px;bottom:0px;background-color:white; display:flex;padding-left:30px;");
                header.OpenElement(7, "div");
                header.AddAttribute(8, "style", "display:flex; flex-wrap:nowrap;align-self:center;");
                header.OpenElement(9, "i");
                header.AddAttribute(10, "class", "a-bar-icon");
                header.OpenComponent<Blazorise.Image>(11);
                header.AddAttribute(12, "Source", "/data/ralrorex-logo-icon.png");
                header.AddAttribute(13, "Margin", Margin.Is2.FromRight);
                header.AddAttribute(14, "Style", "height:2rem;float:left;");
                header.CloseComponent();
                header.CloseElement();
                header.AddMarkupContent(15, "\r\n     <img src=\"/data/ralrorex-logo-text.png\" class=\"logo-text\">");
                header.CloseElement();
                header.CloseElement();
                header.AddMarkupContent(16, "\r\n   ");
                header.OpenElement(17, "div");
                header.AddAttribute(18, "style", "position:absolute; right:0px;top:0px;bottom:0px;color:#9B9B9B; display:flex;padding-right:15px;");
                header.OpenElement(19, "div");
                header.AddAttribute(20, "style", "align-self:center; cursor:pointer;");
                // forceLoad true makes the browser issue a full request to /Logout instead of
                // client-side routing, so a server endpoint handles sign-out. The device id is
                // URL-encoded so characters such as spaces or '&' cannot split the query string.
                header.AddAttribute(21, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () =>
                {
                    navigation.NavigateTo("/Logout?paramDeviceId=" + encode(ClientDevice.DeviceId), true);
                }));
                header.OpenComponent<BarIcon>(22);
                header.AddAttribute(23, "IconName", (object)"fa-user fa-fw");
                header.CloseComponent();
                header.AddMarkupContent(24, "\r\n     Odhlásit\r\n    ");
                header.CloseElement();
                header.CloseElement();
                header.CloseElement();
            }));
            builder.CloseComponent();
            builder.AddMarkupContent(25, "\r\n\r\n");
            builder.OpenComponent<AuthorizeView>(26);
            // A user holding any one of these roles gets the Authorized fragment; everyone else
            // gets NotAuthorized.
            builder.AddAttribute(27, "Roles", "SA,Admin,PowerUser,User,Kiosk");
            builder.AddAttribute(28, "Authorized", (RenderFragment<AuthenticationState>)(context => content =>
            {
                if (userExtension == null)
                {
                    // A StartupPage value matching none of the three cases renders no panel at
                    // all.
                    switch (controlPanel.Settings.StartupPage)
                    {
                        case "Floorplans-Groups":
                            content.OpenComponent<PanelFloorplans>(29);
                            content.AddAttribute(30, "ShowGroups", true);
                            content.CloseComponent();
                            break;
                        case "Floorplans-Nodes":
                            content.OpenComponent<PanelFloorplans>(31);
                            content.AddAttribute(32, "ShowGroups", false);
                            content.CloseComponent();
                            break;
                        case "Buttons":
                            content.OpenComponent<PanelButtons>(33);
                            content.CloseComponent();
                            break;
                    }
                }
                else
                {
                    // Same mapping as the global setting, but driven by the per-user preference.
                    switch (userExtension.StartupPage)
                    {
                        case "Floorplans-Groups":
                            content.OpenComponent<PanelFloorplans>(34);
                            content.AddAttribute(35, "ShowGroups", true);
                            content.CloseComponent();
                            break;
                        case "Floorplans-Nodes":
                            content.OpenComponent<PanelFloorplans>(36);
                            content.AddAttribute(37, "ShowGroups", false);
                            content.CloseComponent();
                            break;
                        case "Buttons":
                            content.OpenComponent<PanelButtons>(38);
                            content.CloseComponent();
                            break;
                    }
                }
            }));
            builder.AddAttribute(39, "NotAuthorized", (RenderFragment<AuthenticationState>)(context => content =>
            {
                // Guest access is decided only by the global settings, since no user extension can
                // exist without a user name.
                if (controlPanel.Settings.GuestAllowed)
                {
                    switch (controlPanel.Settings.StartupPage)
                    {
                        case "Floorplans-Groups":
                            content.OpenComponent<PanelFloorplans>(40);
                            content.AddAttribute(41, "ShowGroups", true);
                            content.CloseComponent();
                            break;
                        case "Floorplans-Nodes":
                            content.OpenComponent<PanelFloorplans>(42);
                            content.AddAttribute(43, "ShowGroups", false);
                            content.CloseComponent();
                            break;
                        case "Buttons":
                            content.OpenComponent<PanelFloorplans>(44);
                            content.AddAttribute(45, "ShowGroups", false);
                            content.CloseComponent();
                            break;
                    }
                }
                else
                {
                    // Renders an empty div so the area has content but shows no panel.
                    content.AddMarkupContent(46, "<div style=\"left:0px;right:0px;\"></div>");
                }
            }));
            builder.CloseComponent();
        }

        /// <summary>
        /// Runs after the cascaded authentication task resolves; StateHasChanged then re-renders so
        /// the Authorized branch can switch from the global page to the user's own page.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            var authState = await AuthStat;
            var user = authState.User;
            var username = user.Identity.Name;
            // An anonymous principal has no name, so lookup is skipped and userExtension stays
            // null.
            if (!string.IsNullOrEmpty(username))
            {
                var thisUser = await userManager.FindByNameAsync(username);
                userId = thisUser.Id;
                userExtension = controlPanel.GetUserExtension(userId);
                StateHasChanged();
            }
        }

        /// <summary>
        /// Uses HttpUtility.UrlEncode, which writes a space as '+', e.g. "kiosk 1" becomes
        /// "kiosk+1".
        /// </summary>
        private string encode(string param)
        {
            return System.Web.HttpUtility.UrlEncode(param);
        }
    }
}
