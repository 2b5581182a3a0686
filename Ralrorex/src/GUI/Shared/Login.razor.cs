/*
 * Shows a login dialog inside a NewModal component, with a login-name field, a password field, a
 * confirm button and a cancel button, all labelled with texts looked up through guiTextManager in
 * the language from controlPanel settings. Show clears earlier input and opens the modal through
 * the reference captured while rendering, so the component must have rendered once before Show or
 * HideLogin is called. LogIn looks the user up by name and checks the password. On success it
 * hands the credentials and device id to the JavaScript function postLogin; on failure it sets
 * loginError and rerenders so the error label appears. SignOut leaves the page with a full browser
 * navigation to the logout route, carrying the device id.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.JSInterop;
using NLog;
using JBlazor;
using Ralrorex.Core;
using System;
using System.Security.Claims;
using System.Web;
using IdentityUser = JBlazor.IdentityUser;
using Action = System.Action;

namespace Ralrorex.GUI.Shared
{
    public class Login : ComponentBase
    {
        [Inject]
        private IJSRuntime jsRuntime { get; set; }

        [Inject]
        private GuiTextManager guiTextManager { get; set; }
        [Inject]
        private ControlPanel controlPanel { get; set; }
        [Inject]
        private NavigationManager navigationManager { get; set; }
        [Inject]
        private SignInManager<IdentityUser> signInManager { get; set; }
        [Inject]
        private UserManager<IdentityUser> userManager { get; set; }
        [CascadingParameter(Name = "ClientDevice")]
        protected ClientDevice ClientDevice { get; set; }
        private NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
        [Parameter] public Action<ClaimsPrincipal> LoginSucceeded { get; set; }

        /// <summary>
        /// Typed values kept by the OnChange callbacks of the two inputs and read by LogIn; Show
        /// resets both to empty.
        /// </summary>
        private string loginName = "";
        private string password = "";
        /// <summary>
        /// When true, BuildRenderTree adds the error label above the form; set by LogIn and cleared
        /// by Show.
        /// </summary>
        private bool loginError;

        /// <summary>
        /// Filled by the reference capture in BuildRenderTree, so it stays null until the first
        /// render.
        /// </summary>
        private NewModal loginModal;
        private bool show;

        /// <summary>
        /// Sequence numbers are fixed literals, so the renderer can match elements between renders
        /// even when the optional error block is left out.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<NewModal>(0);
            builder.AddAttribute(1, "ChildContent", (RenderFragment)(modal =>
            {
                modal.OpenElement(2, "div");
                modal.AddAttribute(3, "class", "_new-modal-heading");
                modal.OpenElement(4, "div");
                modal.AddContent(5, guiTextManager.GetTextFirstUpper(167, controlPanel.Settings.Language));
                modal.CloseElement();
                modal.OpenElement(6, "div");
                modal.AddAttribute(7, "class", "storno");
                modal.AddAttribute(8, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, HideLogin));
                modal.AddMarkupContent(9, "×");
                modal.CloseElement();
                modal.CloseElement();
                modal.AddMarkupContent(10, "\r\n ");
                modal.OpenElement(11, "div");
                modal.AddAttribute(12, "class", "_new-form-wrapper");
                // The error block uses sequence numbers 13 to 15 whether or not it is present, so
                // the elements after it keep their numbers.
                if (loginError)
                {
                    modal.OpenElement(13, "div");
                    modal.AddAttribute(14, "class", "_new-label-error");
                    modal.AddContent(15, guiTextManager.GetTextFirstUpper(172, controlPanel.Settings.Language));
                    modal.CloseElement();
                }
                modal.OpenElement(16, "div");
                modal.AddAttribute(17, "class", "_new-form-label");
                modal.AddContent(18, guiTextManager.GetTextFirstUpper(168, controlPanel.Settings.Language));
                modal.CloseElement();
                modal.AddMarkupContent(19, "\r\n  ");
                modal.OpenComponent<NewInputText>(20);
                modal.AddAttribute(21, "Value", loginName);
                modal.AddAttribute(22, "Placeholder", guiTextManager.GetTextFirstUpper(169, controlPanel.Settings.Language));
                // Only stores the value; nothing is rerendered here, and LogIn reads the latest
                // text when it runs.
                modal.AddAttribute(23, "OnChange", (Action<string>)(value => { loginName = value; }));
                modal.CloseComponent();
                modal.AddMarkupContent(24, "\r\n  ");
                modal.OpenElement(25, "div");
                modal.AddAttribute(26, "class", "_new-form-label");
                modal.AddContent(27, guiTextManager.GetTextFirstUpper(170, controlPanel.Settings.Language));
                modal.CloseElement();
                modal.AddMarkupContent(28, "\r\n  ");
                modal.OpenComponent<NewInputText>(29);
                modal.AddAttribute(30, "Value", password);
                modal.AddAttribute(31, "Placeholder", guiTextManager.GetTextFirstUpper(171, controlPanel.Settings.Language));
                modal.AddAttribute(32, "IsPassword", true);
                modal.AddAttribute(33, "OnChange", (Action<string>)(value => { password = value; }));
                // Pressing Enter in the password field starts the same LogIn as the confirm
                // button.
                modal.AddAttribute(34, "OnEnter", LogIn);
                modal.CloseComponent();
                modal.CloseElement();
                modal.AddMarkupContent(35, "\r\n ");
                modal.OpenElement(36, "div");
                modal.AddAttribute(37, "class", "_new-modal-buttons");
                modal.OpenComponent<NewButton>(38);
                modal.AddAttribute(39, "Type", NewButton.Style.Blue);
                modal.AddAttribute(40, "OnClick", LogIn);
                modal.AddAttribute(41, "ChildContent", (RenderFragment)(button =>
                {
                    button.AddContent(42, guiTextManager.GetTextFirstUpper(167, controlPanel.Settings.Language));
                }));
                modal.CloseComponent();
                modal.AddMarkupContent(43, "\r\n  ");
                modal.OpenComponent<NewButton>(44);
                modal.AddAttribute(45, "Type", NewButton.Style.Gray);
                modal.AddAttribute(46, "OnClick", HideLogin);
                modal.AddAttribute(47, "ChildContent", (RenderFragment)(button =>
                {
                    button.AddContent(48, guiTextManager.GetTextFirstUpper(4, controlPanel.Settings.Language));
                }));
                modal.CloseComponent();
                modal.CloseElement();
            }));
            // Keeps the rendered NewModal instance so Show and HideLogin can call its Show and
            // Hide.
            builder.AddComponentReferenceCapture(49, value => { loginModal = (NewModal)value; });
            builder.CloseComponent();
        }

        public void Show()
        {
            // Clearing the fields and the error flag makes a reopened dialog start empty, and
            // StateHasChanged passes the cleared values to the inputs.
            loginName = "";
            password = "";
            loginError = false;
            loginModal.Show();
            StateHasChanged();
        }

        public void SignOut()
        {
            // Passing true forces a full page load, so the request reaches the server route
            // instead of client-side routing; UrlEncode escapes characters of the device id for
            // the query string.
            navigationManager.NavigateTo("/Logout?paramDeviceId=" + HttpUtility.UrlEncode(ClientDevice.DeviceId), true);
        }
        private void HideLogin()
        {
            loginModal.Hide();
        }
        private async void LogIn()
        {
            IdentityUser user = await userManager.FindByNameAsync(loginName);
            // The && short-circuits, so the password is checked only for a user that was found; an
            // unknown name and a wrong password both give false and the same error label.
            bool passwordSignIn = user != null && await signInManager.UserManager.CheckPasswordAsync(user, password);

            if (passwordSignIn)
            {
                loginError = false;
                // The credentials and device id go to the page script; this component does not
                // rerender on success.
                await jsRuntime.InvokeVoidAsync("postLogin", loginName, password, ClientDevice.DeviceId);
            }
            else
            {
                loginError = true;
                logger.Trace("Username or password is incorrect.");
                // LogIn runs after awaited calls, so an explicit StateHasChanged is what makes the
                // error label show.
                StateHasChanged();
            }
        }
    }
}
