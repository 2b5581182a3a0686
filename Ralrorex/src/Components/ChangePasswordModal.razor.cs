/*
 * Shows a Blazorise modal for changing a password through ASP.NET Core Identity's UserManager.
 * Show() is for the signed-in user's own change and asks for the old password; Show(user) sets
 * another user's password. Show clears the inputs and error flags and opens the modal. Login runs
 * from the primary button or Enter in the confirmation field: it validates in steps, calls
 * Identity, and sets flags that BuildRenderTree turns into red messages. Show needs the captured
 * Modal reference, so it only works after the first render.
 */
using Blazorise;
using JBlazor;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using NLog;
using System;
using System.Linq.Expressions;
using System.Security.Claims;
using System.Threading.Tasks;
using IdentityUser = JBlazor.IdentityUser;

namespace Ralrorex.Components
{
    public class ChangePasswordModal: ComponentBase
    {
        NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        // parameters
        [CascadingParameter]
        protected IdentityUser User { get; set; }

        /// <summary>
        /// Awaited in Login to get the current principal's name for the self-change lookup.
        /// </summary>
        [CascadingParameter]
        protected Task<AuthenticationState> AuthStat { get; set; }
        
        [Parameter]
        public Action<ClaimsPrincipal> LoginSucceeded { get; set; }

        /// <summary>
        /// Used to show a success notification after the password changes.
        /// </summary>
        [Inject]
        NotificationState notificationState { get; set; }

        [Inject]
        NavigationManager navigationManager { get; set; }

        [Inject]
        IHttpContextAccessor httpContextAccessor { get; set; }

        /// <summary>
        /// Only its UserManager is used, to check the old password.
        /// </summary>
        [Inject]
        SignInManager<IdentityUser> signInManager { get; set; }

        [Inject]
        UserManager<IdentityUser> userManager { get; set; }

        [Inject]
        IHostEnvironmentAuthenticationStateProvider HostAuthentication { get; set; }

        [Inject]
        AuthenticationStateProvider AuthenticationStateProvider { get; set; }

        /// <summary>
        /// Set by the reference capture in BuildRenderTree, so it is null until the component has
        /// rendered.
        /// </summary>
        private Modal modalChangePassword;

        private string loginName = "";

        private string password = "";

        private string newPassword = "";

        private string newPasswordCheck = "";

        /// <summary>
        /// Each flag drives one message. Show clears them all, and Login clears a flag only when
        /// its own check passes, so a flag from a step not reached keeps its earlier value.
        /// </summary>
        private bool loginError, lengthError, checkError, changeError;

        // The user whose password an administrator sets; null for the signed-in user's own change.
        private IdentityUser targetUser;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // Each nested RenderFragment gets its own builder. Their sequence numbers continue
            // across lambdas but only need to be stable within each builder.
            builder.OpenComponent<Modal>(0);
            builder.AddAttribute(1, "ChildContent", (RenderFragment)(modal =>
            {
                modal.OpenComponent<ModalBackdrop>(2);
                modal.CloseComponent();
                modal.AddMarkupContent(3, "\r\n ");
                modal.OpenComponent<ModalContent>(4);
                modal.AddAttribute(5, "IsCentered", true);
                modal.AddAttribute(6, "Class", "login");
                modal.AddAttribute(7, "ChildContent", (RenderFragment)(content =>
                {
                    content.OpenComponent<ModalHeader>(8);
                    content.AddAttribute(9, "ChildContent", (RenderFragment)(header =>
                    {
                        header.OpenComponent<ModalTitle>(10);
                        header.AddAttribute(11, "ChildContent", (RenderFragment)(title => title.AddMarkupContent(12, "Změna hesla")));
                        header.CloseComponent();
                        header.AddMarkupContent(13, "\r\n   ");
                        header.OpenComponent<CloseButton>(14);
                        // The close button and Storno both only hide the modal. The typed values
                        // stay until the next Show clears them.
                        header.AddAttribute(15, "Clicked", EventCallback.Factory.Create(this, HideLogin));
                        header.CloseComponent();
                    }));
                    content.CloseComponent();
                    content.AddMarkupContent(16, "\r\n  ");

                    content.OpenComponent<ModalBody>(17);
                    content.AddAttribute(18, "ChildContent", (RenderFragment)(body =>
                    {
                        // The old-password field appears only for a self-change. When an
                        // administrator sets another user's password, only the new and
                        // confirmation fields render.
                        if (targetUser == null)
                        {
                        body.OpenComponent<Field>(19);
                        body.AddAttribute(20, "ChildContent", (RenderFragment)(field =>
                        {
                            field.OpenComponent<FieldLabel>(21);
                            field.AddAttribute(22, "ChildContent", (RenderFragment)(label => label.AddMarkupContent(23, "Původní heslo")));
                            field.CloseComponent();
                            field.AddMarkupContent(24, "\r\n    ");
                            field.OpenComponent<TextEdit>(25);
                            field.AddAttribute(26, "Role", TextRole.Password);
                            field.AddAttribute(27, "Placeholder", "Zadejte původní heslo...");
                            field.AddAttribute(28, "Text", password);
                            // Text/TextChanged bind the field both ways to the password field;
                            // TextExpression identifies the bound field to Blazorise.
                            field.AddAttribute(29, "TextChanged", EventCallback.Factory.Create<string>(this, value => password = value));
                            field.AddAttribute(30, "TextExpression", (Expression<Func<string>>)(() => password));
                            field.CloseComponent();
                            if (loginError)
                            {
                                field.OpenComponent<Text>(31);
                                field.AddAttribute(32, "Color", TextColor.Danger);
                                field.AddAttribute(33, "Padding", Padding.Is1.FromLeft);
                                field.AddAttribute(34, "ChildContent", (RenderFragment)(text => text.AddMarkupContent(35, "Chybné heslo...")));
                                field.CloseComponent();
                            }
                        }));
                        body.CloseComponent();
                        }
                        body.AddMarkupContent(36, "\r\n   ");

                        body.OpenComponent<Field>(37);
                        body.AddAttribute(38, "ChildContent", (RenderFragment)(field =>
                        {
                            field.OpenComponent<FieldLabel>(39);
                            field.AddAttribute(40, "ChildContent", (RenderFragment)(label => label.AddMarkupContent(41, "Nové heslo")));
                            field.CloseComponent();
                            field.AddMarkupContent(42, "\r\n    ");
                            field.OpenComponent<TextEdit>(43);
                            field.AddAttribute(44, "Role", TextRole.Password);
                            field.AddAttribute(45, "Placeholder", "Zadejte nové heslo...");
                            field.AddAttribute(46, "Text", newPassword);
                            field.AddAttribute(47, "TextChanged", EventCallback.Factory.Create<string>(this, value => newPassword = value));
                            field.AddAttribute(48, "TextExpression", (Expression<Func<string>>)(() => newPassword));
                            field.CloseComponent();
                        }));
                        body.CloseComponent();
                        body.AddMarkupContent(49, "\r\n   ");

                        body.OpenComponent<Field>(50);
                        body.AddAttribute(51, "ChildContent", (RenderFragment)(field =>
                        {
                            field.OpenComponent<FieldLabel>(52);
                            field.AddAttribute(53, "ChildContent", (RenderFragment)(label => label.AddMarkupContent(54, "Potvrzení hesla")));
                            field.CloseComponent();
                            field.AddMarkupContent(55, "\r\n    ");
                            field.OpenComponent<TextEdit>(56);
                            field.AddAttribute(57, "Role", TextRole.Password);
                            field.AddAttribute(58, "Placeholder", "Opakujte nové heslo...");
                            // Enter in the confirmation field submits just like the primary
                            // button. Login is async void, so it is started but not awaited.
                            field.AddAttribute(59, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, e =>
                            {
                                if (e.Key == "Enter")
                                {
                                    Login();
                                }
                            }));
                            field.AddAttribute(60, "Text", newPasswordCheck);
                            field.AddAttribute(61, "TextChanged", EventCallback.Factory.Create<string>(this, value => newPasswordCheck = value));
                            field.AddAttribute(62, "TextExpression", (Expression<Func<string>>)(() => newPasswordCheck));
                            field.CloseComponent();
                            if (lengthError)
                            {
                                field.OpenComponent<Text>(63);
                                field.AddAttribute(64, "Color", TextColor.Danger);
                                field.AddAttribute(65, "Padding", Padding.Is1.FromLeft);
                                // This text matches the length check in Login of at least four
                                // characters.
                                field.AddAttribute(66, "ChildContent", (RenderFragment)(text => text.AddMarkupContent(67, "Heslo musí mít alespoň 4 znaky.")));
                                field.CloseComponent();
                            }
                            if (checkError)
                            {
                                field.OpenComponent<Text>(68);
                                field.AddAttribute(69, "Color", TextColor.Danger);
                                field.AddAttribute(70, "Padding", Padding.Is1.FromLeft);
                                field.AddAttribute(71, "ChildContent", (RenderFragment)(text => text.AddMarkupContent(72, "Ověření hesla se neshoduje.")));
                                field.CloseComponent();
                            }
                            if (changeError)
                            {
                                field.OpenComponent<Text>(73);
                                field.AddAttribute(74, "Color", TextColor.Danger);
                                field.AddAttribute(75, "Padding", Padding.Is1.FromLeft);
                                field.AddAttribute(76, "ChildContent", (RenderFragment)(text => text.AddMarkupContent(77, "Změna hesla se nepodařila")));
                                field.CloseComponent();
                            }
                        }));
                        body.CloseComponent();
                    }));
                    content.CloseComponent();
                    content.AddMarkupContent(78, "\r\n  ");

                    content.OpenComponent<ModalFooter>(79);
                    content.AddAttribute(80, "ChildContent", (RenderFragment)(footer =>
                    {
                        footer.OpenComponent<Button>(81);
                        footer.AddAttribute(82, "Color", Color.Primary);
                        footer.AddAttribute(83, "Clicked", EventCallback.Factory.Create(this, Login));
                        footer.AddAttribute(84, "ChildContent", (RenderFragment)(text => text.AddMarkupContent(85, "Změnit heslo")));
                        footer.CloseComponent();
                        footer.AddMarkupContent(86, "\r\n   ");
                        footer.OpenComponent<Button>(87);
                        footer.AddAttribute(88, "Color", Color.Secondary);
                        footer.AddAttribute(89, "Clicked", EventCallback.Factory.Create(this, HideLogin));
                        footer.AddAttribute(90, "ChildContent", (RenderFragment)(text => text.AddContent(91, "Storno")));
                        footer.CloseComponent();
                    }));
                    content.CloseComponent();
                }));
                modal.CloseComponent();
            }));
            // Stores the Modal instance used by Show and HideLogin.
            builder.AddComponentReferenceCapture(92, value => modalChangePassword = (Modal)value);
            builder.CloseComponent();
        }

        /// <summary>
        /// Opens the dialog for the signed-in user's own change.
        /// </summary>
        public void Show()
        {
            Show(null);
        }

        /// <summary>
        /// An administrator sets the given user's password: no old password is asked, a reset token
        /// is generated and consumed at once.
        /// </summary>
        public void Show(IdentityUser user)
        {
            // Everything is reset on each open so nothing carries over from the previous use.
            // StateHasChanged runs before the modal opens, so the old-password field is shown or
            // hidden according to targetUser.
            targetUser = user;
            loginName = "";
            password = "";
            newPassword = "";
            newPasswordCheck = "";
            loginError = false;
            lengthError = false;
            checkError = false;
            changeError = false;
            StateHasChanged();
            modalChangePassword.Show();
        }

        private void HideLogin()
        {
            modalChangePassword.Hide();
        }              

        /// <summary>
        /// Checks run in order (old password, then length, then match) before Identity is called,
        /// and the first failure sets its flag. Clicked is given a void method, so the framework
        /// re-renders before the awaits finish.
        /// </summary>
        private async void Login()
        {
            // The user is the one given to Show, else looked up by the name of the current
            // authenticated principal, not from the cascaded User parameter.
            var user = targetUser != null ? await userManager.FindByIdAsync(targetUser.Id.ToString()) : await userManager.FindByNameAsync((await AuthStat).User.Identity.Name);
            // The old password is verified first (not for a given user). A wrong one sets
            // loginError, and the new password is not examined.
            if (targetUser != null || await signInManager.UserManager.CheckPasswordAsync(user, password))
            {
                loginError = false;

                // Length counts UTF-16 chars: "abcd" passes and "abc" sets lengthError. Identity's
                // configured password validators still apply afterwards, and a rejection there
                // shows as changeError.
                if (newPassword.Length >= 4)
                {
                    lengthError = false;
                    // An exact, case-sensitive comparison.
                    if (newPassword == newPasswordCheck)
                    {
                        checkError = false;

                        // For a self-change, ChangePasswordAsync verifies the old password again
                        // before setting the new one.
                        var result = targetUser != null ? await userManager.ResetPasswordAsync(user, await userManager.GeneratePasswordResetTokenAsync(user), newPassword) : await userManager.ChangePasswordAsync(user, password, newPassword);
                        if (result.Succeeded)
                        {
                            changeError = false;

                            modalChangePassword.Hide();

                            // The dialog closes only on success; every failure leaves it open with
                            // its message.
                            notificationState.AddNotification("Heslo změněno", NotificationStyle.Success, 2000);
                        }
                        else
                        {
                            // Covers any failed IdentityResult. The individual errors are not
                            // shown.
                            changeError = true;
                        }
                        
                    }
                    else
                    {
                        checkError = true;
                    }
                }
                else
                {
                    lengthError = true;
                }
            }
            else
            {
                loginError = true;       
            }
            // Needed because the updated flags only exist after the awaits, which finish after the
            // click-triggered render.
            StateHasChanged();
        }

        /// <summary>
        /// URL-encodes param with System.Web.HttpUtility; for example, a space becomes "+".
        /// </summary>
        private string encode(string param)
        {
            return System.Web.HttpUtility.UrlEncode(param);
        }
    }
}
