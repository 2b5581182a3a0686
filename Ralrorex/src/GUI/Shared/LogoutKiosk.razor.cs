/*
 * Renders an icon that opens a modal asking for the password of the device's user, with a
 * countdown in the modal heading. OnInitialized creates a System.Timers.Timer that ticks once per
 * second. Logout sets the count to 60, starts the timer and shows the modal. Each tick decrements
 * the count and re-renders until it reaches zero, when the timer stops and the modal hides.
 * SignOut looks up ClientDevice.UserName and checks the typed password. On success it does a
 * full-page navigation to /Logout with the device id; on failure it hides the modal and clears the
 * password. The modal reference is captured during rendering, so Logout and the timer rely on a
 * render having happened first.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Identity;
using NLog;
using JBlazor;
using Ralrorex.Core;
using System;
using System.Security.Claims;
using System.Timers;
using System.Web;
using Timer = System.Timers.Timer;
using IdentityUser = JBlazor.IdentityUser;
using Action = System.Action;

namespace Ralrorex.GUI.Shared
{
    public class LogoutKiosk : ComponentBase
    {
        [Inject]
        private UserManager<IdentityUser> userManager { get; set; }
        [Inject]
        private SignInManager<IdentityUser> signInManager { get; set; }
        [Inject]
        private GuiTextManager guiTextManager { get; set; }
        [Inject]
        private ControlPanel controlPanel { get; set; }
        [Inject]
        private NavigationManager navigationManager { get; set; }
        [CascadingParameter(Name = "ClientDevice")]
        protected ClientDevice ClientDevice { get; set; }
        private NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
        [Parameter] public Action<ClaimsPrincipal> LoginSucceeded { get; set; }
        private NewModal logoutModal;
        private Timer timer;
        /// <summary>
        /// int.MaxValue is the idle value. It is restored whenever the countdown ends, and Logout
        /// overwrites it with 60 before the modal is shown.
        /// </summary>
        private int countDown = int.MaxValue;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "logout-kiosk");
            builder.OpenElement(2, "div");
            // Clicking the icon only opens the modal. Navigation to /Logout happens later, in
            // SignOut, after the password check.
            builder.AddAttribute(3, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Logout));
            builder.AddAttribute(4, "class", "logout-kiosk-icon");
            builder.AddMarkupContent(5, "<div class=\"ralrorex-icon\">i</div>");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(6, "\r\n\r\n");
            builder.OpenComponent<NewModal>(7);
            builder.AddAttribute(8, "ChildContent", (RenderFragment)(modal =>
            {
                modal.OpenElement(9, "div");
                modal.AddAttribute(10, "class", "_new-modal-heading");
                modal.OpenElement(11, "div");
                // The heading shows text 180 followed by the remaining seconds, for example "… -
                // 42s". It refreshes because each timer tick calls StateHasChanged.
                modal.AddContent(12, guiTextManager.GetTextFirstUpper(180, controlPanel.Settings.Language));
                modal.AddContent(13, " - ");
                modal.AddContent(14, countDown);
                modal.AddContent(15, "s");
                modal.CloseElement();
                modal.OpenElement(16, "div");
                modal.AddAttribute(17, "class", "storno");
                modal.AddAttribute(18, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { logoutModal.Hide(); }));
                modal.AddMarkupContent(19, "×");
                modal.CloseElement();
                modal.CloseElement();
                modal.AddMarkupContent(20, "\r\n ");
                modal.OpenElement(21, "div");
                modal.AddAttribute(22, "class", "_new-form-wrapper");
                modal.OpenElement(23, "div");
                modal.AddAttribute(24, "class", "_new-form-label");
                modal.AddContent(25, guiTextManager.GetTextFirstUpper(170, controlPanel.Settings.Language));
                modal.CloseElement();
                modal.AddMarkupContent(26, "\r\n  ");
                modal.OpenComponent<NewInputText>(27);
                // The input is given the current password and writes every change back through
                // OnChange, so SignOut reads whatever was last typed. Pressing Enter calls SignOut
                // directly, the same as the red button.
                modal.AddAttribute(28, "Value", password);
                modal.AddAttribute(29, "Placeholder", guiTextManager.GetTextFirstUpper(171, controlPanel.Settings.Language));
                modal.AddAttribute(30, "IsPassword", true);
                modal.AddAttribute(31, "OnChange", (Action<string>)(value => { password = value; }));
                modal.AddAttribute(32, "OnEnter", SignOut);
                modal.CloseComponent();
                modal.CloseElement();
                modal.AddMarkupContent(33, "\r\n ");
                modal.OpenElement(34, "div");
                modal.AddAttribute(35, "class", "_new-modal-buttons");
                modal.OpenComponent<NewButton>(36);
                modal.AddAttribute(37, "Type", NewButton.Style.Red);
                modal.AddAttribute(38, "OnClick", () => { SignOut(); });
                modal.AddAttribute(39, "ChildContent", (RenderFragment)(button =>
                {
                    button.AddContent(40, guiTextManager.GetTextFirstUpper(180, controlPanel.Settings.Language));
                }));
                modal.CloseComponent();
                modal.AddMarkupContent(41, "\r\n  ");
                modal.OpenComponent<NewButton>(42);
                modal.AddAttribute(43, "Type", NewButton.Style.Gray);
                modal.AddAttribute(44, "OnClick", () => { logoutModal.Hide(); });
                modal.AddAttribute(45, "ChildContent", (RenderFragment)(button =>
                {
                    button.AddContent(46, guiTextManager.GetTextFirstUpper(4, controlPanel.Settings.Language));
                }));
                modal.CloseComponent();
                modal.CloseElement();
            }));
            // This captured reference is what Logout, Timer_Elapsed, SignOut and the modal's close
            // controls use to show and hide the modal.
            builder.AddComponentReferenceCapture(47, value => { logoutModal = (NewModal)value; });
            builder.CloseComponent();
        }

        protected override void OnInitialized()
        {
            // With a 1000 ms interval and AutoReset, Elapsed fires every second until Stop is
            // called. The timer is created stopped, and only Logout starts it.
            timer = new Timer();
            timer.Interval = 1000;
            timer.AutoReset = true;
            timer.Elapsed += Timer_Elapsed;
        }

        private void Timer_Elapsed(object sender, EventArgs e)
        {
            // Elapsed runs off the renderer's thread, so the re-render is marshalled through
            // InvokeAsync. Example: starting from 60, the sixtieth tick brings countDown to 0.
            // That tick stops the timer, resets the count to int.MaxValue and hides the modal.
            countDown--;
            InvokeAsync(() =>
            {
                StateHasChanged();
            });
            if (countDown <= 0)
            {
                timer.Stop();
                countDown = int.MaxValue;
                logoutModal.Hide();
            }
        }

        private void Logout()
        {
            // Setting the count to 60 before Start means every opening of the modal counts down a
            // fresh minute.
            countDown = 60;
            timer.Start();
            logoutModal.Show();
        }

        private string password = "";
        public async void SignOut()
        {
            // The user checked is the one named by the cascaded ClientDevice, not the signed-in
            // principal. The password is verified with CheckPasswordAsync without signing anyone
            // in.
            IdentityUser user = await userManager.FindByNameAsync(ClientDevice.UserName);
            bool passwordSignIn = await signInManager.UserManager.CheckPasswordAsync(user, password);

            if (passwordSignIn)
            {
                // Passing true forces a full page load, so /Logout is requested from the server
                // instead of being routed inside the Blazor app. The device id is URL-encoded so
                // reserved characters survive in the query string.
                navigationManager.NavigateTo("/Logout?paramDeviceId=" + HttpUtility.UrlEncode(ClientDevice.DeviceId), true);
            }
            else
            {
                logoutModal.Hide();
                // Clearing the field means the next attempt starts from an empty password.
                password = "";
            }
        }
    }
}
