/*
 * Builds a centered login dialog with a user name field, a masked password field, an error line
 * and two buttons, and checks the typed credentials against ASP.NET Core Identity. A parent opens
 * the dialog through Show, which clears the fields and the error flag before showing the modal.
 * The Enter key in the password field and the primary button both run Login. Login looks up the
 * user and checks the password. On success it passes the name, password and client device id to
 * the JavaScript function postLogin; on failure it sets the error flag and re-renders. SignOut is
 * separate and does a full-page navigation to the logout address with the device id.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Identity;
using Microsoft.JSInterop;
using NLog;
using Ralrorex.Core;
using System.Security.Claims;
using Web = System.Web;

namespace Ralrorex.Components
{
    public class LoginModal : ComponentBase
    {
        /// <summary>
        /// Filled by the reference capture at the end of BuildRenderTree, so it stays null until
        /// the first render; Show and HideLogin both dereference it.
        /// </summary>
        protected Blazorise.Modal loginModal;

        /// <summary>
        /// Backing values for the two-way bound text fields; Show resets both to empty.
        /// </summary>
        private string loginName = "";
        private string password = "";
        /// <summary>
        /// When true, BuildRenderTree adds the red error text under the password field; set by
        /// Login and cleared by Show or a successful check.
        /// </summary>
        private bool loginError = false;

        private bool show = false;

        private Logger logger = LogManager.GetCurrentClassLogger();

        [Inject]
        private IJSRuntime jsRuntime { get; set; }

        [Inject]
        private GuiTextManager guiTextManager { get; set; }

        [Inject]
        private ControlPanel controlPanel { get; set; }

        [Inject]
        private NavigationManager navigationManager { get; set; }

        [Inject]
        private SignInManager<JBlazor.IdentityUser> signInManager { get; set; }

        [Inject]
        private UserManager<JBlazor.IdentityUser> userManager { get; set; }

        /// <summary>
        /// Supplied by an ancestor that cascades a value named "ClientDevice"; its DeviceId is used
        /// by both SignOut and Login, so both need this parameter to be set.
        /// </summary>
        [CascadingParameter(Name = "ClientDevice")]
        protected ClientDevice ClientDevice { get; set; }

        [Parameter]
        public System.Action<ClaimsPrincipal> LoginSucceeded { get; set; }

        /// <summary>
        /// Builds the modal markup by hand. Each sequence number marks a fixed source position that
        /// the renderer uses to diff one render against the next, so numbers must stay unique and
        /// in place when elements are added or moved.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder __builder)
        {
            __builder.OpenComponent<Blazorise.Modal>(0);
            __builder.AddAttribute(1, "ChildContent", (RenderFragment)((__builder2) =>
            {
                __builder2.OpenComponent<Blazorise.ModalBackdrop>(2);
                __builder2.CloseComponent();
                __builder2.AddMarkupContent(3, "\r\n ");
                __builder2.OpenComponent<Blazorise.ModalContent>(4);
                __builder2.AddAttribute(5, "IsCentered", true);
                __builder2.AddAttribute(6, "Class", "login");
                __builder2.AddAttribute(7, "ChildContent", (RenderFragment)((__builder3) =>
                {
                    __builder3.OpenComponent<Blazorise.ModalHeader>(8);
                    __builder3.AddAttribute(9, "ChildContent", (RenderFragment)((__builder4) =>
                    {
                        __builder4.OpenComponent<Blazorise.ModalTitle>(10);
                        __builder4.AddAttribute(11, "ChildContent", (RenderFragment)((__builder5) =>
                        {
                            __builder5.AddMarkupContent(12, "Přihlášení");
                        }
                        ));
                        __builder4.CloseComponent();
                        __builder4.AddMarkupContent(13, "\r\n   ");
                        __builder4.OpenComponent<Blazorise.CloseButton>(14);
                        // The header close button only hides the modal and leaves the typed values
                        // as they are; they are cleared the next time Show runs.
                        __builder4.AddAttribute(15, "Clicked", Microsoft.AspNetCore.Components.EventCallback.Factory.Create(this, HideLogin));
                        __builder4.CloseComponent();
                    }
                    ));
                    __builder3.CloseComponent();
                    __builder3.AddMarkupContent(16, "\r\n  ");
                    __builder3.OpenComponent<Blazorise.ModalBody>(17);
                    __builder3.AddAttribute(18, "ChildContent", (RenderFragment)((__builder4) =>
                    {
                        __builder4.OpenComponent<Blazorise.Field>(19);
                        __builder4.AddAttribute(20, "ChildContent", (RenderFragment)((__builder5) =>
                        {
                            __builder5.OpenComponent<Blazorise.FieldLabel>(21);
                            __builder5.AddAttribute(22, "ChildContent", (RenderFragment)((__builder6) =>
                            {
                                __builder6.AddMarkupContent(23, "Přihlašovací jméno");
                            }
                            ));
                            __builder5.CloseComponent();
                            __builder5.AddMarkupContent(24, "\r\n    ");
                            __builder5.OpenComponent<Blazorise.TextEdit>(25);
                            __builder5.AddAttribute(26, "Placeholder", "Zadejte přihlašovací jméno...");
                            // Text, TextChanged and TextExpression together form a two-way
                            // binding: each edit writes loginName, and the next render passes the
                            // new value back down.
                            __builder5.AddAttribute(27, "Text", (object)(loginName));
                            __builder5.AddAttribute(28, "TextChanged", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<System.String>(this, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => loginName = __value, loginName)));
                            __builder5.AddAttribute(29, "TextExpression", (System.Linq.Expressions.Expression<System.Func<System.String>>)(() => loginName));
                            __builder5.CloseComponent();
                        }
                        ));
                        __builder4.CloseComponent();
                        __builder4.AddMarkupContent(30, "\r\n   ");
                        __builder4.OpenComponent<Blazorise.Field>(31);
                        __builder4.AddAttribute(32, "ChildContent", (RenderFragment)((__builder5) =>
                        {
                            __builder5.OpenComponent<Blazorise.FieldLabel>(33);
                            __builder5.AddAttribute(34, "ChildContent", (RenderFragment)((__builder6) =>
                            {
                                __builder6.AddContent(35, "Heslo");
                            }
                            ));
                            __builder5.CloseComponent();
                            __builder5.AddMarkupContent(36, "\r\n    ");
                            __builder5.OpenComponent<Blazorise.TextEdit>(37);
                            // Password role makes the field mask its input; it binds to password
                            // the same way the name field binds to loginName.
                            __builder5.AddAttribute(38, "Role", Blazorise.TextRole.Password);
                            __builder5.AddAttribute(39, "Placeholder", "Zadejte heslo...");
                            // Pressing Enter in the password field runs the same Login as the
                            // primary button. Any other key does nothing here.
                            __builder5.AddAttribute(40, "onkeydown", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.KeyboardEventArgs>(this, (e) => { if (e.Key == "Enter") Login(); }));
                            __builder5.AddAttribute(41, "Text", (object)(password));
                            __builder5.AddAttribute(42, "TextChanged", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<System.String>(this, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => password = __value, password)));
                            __builder5.AddAttribute(43, "TextExpression", (System.Linq.Expressions.Expression<System.Func<System.String>>)(() => password));
                            __builder5.CloseComponent();

                            // Evaluated on every render, so the message appears or disappears as
                            // soon as loginError changes and the component re-renders.
                            if (loginError)
                            {
                                __builder5.OpenComponent<Blazorise.Text>(44);
                                __builder5.AddAttribute(45, "Color", Blazorise.TextColor.Danger);
                                __builder5.AddAttribute(46, "Padding", Blazorise.Padding.Is1.FromLeft);
                                __builder5.AddAttribute(47, "ChildContent", (RenderFragment)((__builder6) =>
                                {
                                    __builder6.AddMarkupContent(48, "Chybné přihlašovací jméno nebo heslo...");
                                }
                                ));
                                __builder5.CloseComponent();
                            }
                        }
                        ));
                        __builder4.CloseComponent();
                    }
                    ));
                    __builder3.CloseComponent();
                    __builder3.AddMarkupContent(49, "\r\n  ");
                    __builder3.OpenComponent<Blazorise.ModalFooter>(50);
                    __builder3.AddAttribute(51, "ChildContent", (RenderFragment)((__builder4) =>
                    {
                        __builder4.OpenComponent<Blazorise.Button>(52);
                        __builder4.AddAttribute(53, "Color", Blazorise.Color.Primary);
                        __builder4.AddAttribute(54, "Clicked", Microsoft.AspNetCore.Components.EventCallback.Factory.Create(this, Login));
                        __builder4.AddAttribute(55, "ChildContent", (RenderFragment)((__builder5) =>
                        {
                            __builder5.AddMarkupContent(56, "Přihlásit");
                        }
                        ));
                        __builder4.CloseComponent();
                        __builder4.AddMarkupContent(57, "\r\n   ");
                        __builder4.OpenComponent<Blazorise.Button>(58);
                        __builder4.AddAttribute(59, "Color", Blazorise.Color.Secondary);
                        // "Storno" runs the same HideLogin as the header close button.
                        __builder4.AddAttribute(60, "Clicked", Microsoft.AspNetCore.Components.EventCallback.Factory.Create(this, HideLogin));
                        __builder4.AddAttribute(61, "ChildContent", (RenderFragment)((__builder5) =>
                        {
                            __builder5.AddContent(62, "Storno");
                        }
                        ));
                        __builder4.CloseComponent();
                    }
                    ));
                    __builder3.CloseComponent();
                }
                ));
                __builder2.CloseComponent();
            }
            ));
            // Stores the rendered Blazorise.Modal instance so Show and HideLogin can call it
            // directly.
            __builder.AddComponentReferenceCapture(63, (__value) => { loginModal = (Blazorise.Modal)__value; }
            );
            __builder.CloseComponent();
        }

        /// <summary>
        /// Clears the previous attempt's name, password and error before showing the modal.
        /// StateHasChanged re-renders the bound fields with the empty values, because Show is
        /// called from outside any event handler of this component and no automatic re-render
        /// follows.
        /// </summary>
        public void Show()
        {
            loginName = "";
            password = "";
            loginError = false;

            loginModal.Show();
            StateHasChanged();
        }

        /// <summary>
        /// forceLoad makes the browser request the logout address from the server instead of
        /// routing on the client. UrlEncode escapes the device id so characters such as '&amp;' or
        /// '=' cannot break the query string.
        /// </summary>
        public void SignOut()
        {
            navigationManager.NavigateTo("/Logout?" +
                "paramDeviceId=" + Web.HttpUtility.UrlEncode(ClientDevice.DeviceId), forceLoad: true);
        }

        /// <summary>
        /// Only hides the modal; it does not reset loginName, password or loginError.
        /// </summary>
        private void HideLogin()
        {
            loginModal.Hide();
        }

        /// <summary>
        /// Because this method is async void, the event callback that calls it counts the handler
        /// as done at the first await. The automatic re-render therefore runs before the credential
        /// check has finished, which is why the failure branch calls StateHasChanged itself.
        /// </summary>
        private async void Login()
        {
            var user = await userManager.FindByNameAsync(loginName);
            // The && short-circuits, so CheckPasswordAsync runs only when a user with that name
            // exists. An unknown name and a wrong password both leave authCorrect false and lead
            // to the same error message.
            var authCorrect = user != null && await signInManager.UserManager.CheckPasswordAsync(user, password);

            if (authCorrect)
            {
                loginError = false;
                // Passes the checked name and password, together with the device id, to the page's
                // postLogin script. No re-render is requested here.
                await jsRuntime.InvokeVoidAsync("postLogin", loginName, password, ClientDevice.DeviceId);
            }
            else
            {
                loginError = true;
                logger.Trace("Username or password is incorrect.");
                // Needed so the error text shows up after the awaits finish; the re-render that
                // follows the event has already run with the old flag value.
                StateHasChanged();
            }
        }
    }
}
