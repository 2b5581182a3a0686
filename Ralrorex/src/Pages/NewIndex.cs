/*
 * Serves as the root page at "/", building the application shell by hand in a render tree and
 * choosing its content by the user's role. After the first render it identifies the browser as a
 * ClientDevice: it reads or creates a device id through JavaScript, loads the device record, fills
 * in its screen data, saves it, and cascades it with the user to child components. Pointer and
 * keyboard activity on the outer div stamps the device as active without re-rendering.
 * Language-change and resize events from injected services are subscribed on init and unsubscribed
 * on dispose.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Identity;
using Microsoft.JSInterop;
using System;
using System.Security.Claims;
using System.Threading.Tasks;
using System.Web;
using Microsoft.EntityFrameworkCore;
using JBlazor;
using Ralrorex.Components;
using System.IO;
using System.Data.SqlTypes;
using Ralrorex.Core;
using Action = System.Action;

namespace Ralrorex.Pages
{
    [Route("/")]
    public class NewIndex : ComponentBase ,IDisposable
    {
        /// <summary>
        /// Set from the cascaded authentication state in OnInitializedAsync and cascaded to
        /// children under the name "User".
        /// </summary>
        ClaimsPrincipal user;

        [Inject]
        GuiTextManager guiTextManager { get; set; }


        [Inject]
        AutoLoginTokenManager autoLoginTokenManager { get; set; }


        [Inject]
        BrowserResizeService browserResizeService { get; set; }


        [Inject]
        UserManager<JBlazor.IdentityUser> userManager { get; set; }

        [Inject]
        IJSRuntime js { get; set; }
        [Inject]
        ControlPanel controlPanel { get; set; }
        [Inject]
        ClientDeviceManager clientDeviceManager { get; set; }

        [Inject]
        NotificationState notificationState { get; set; }

        [Inject]
        NavigationManager navigation { get; set; }

        /// <summary>
        /// Component references filled by the render tree's reference captures, so they are only
        /// populated after a render has completed.
        /// </summary>
        GUI.Shared.BodyContent bodyContent;
        GUI.Shared.Login loginModal;
        ChangePasswordModal changePasswordModal;
        ServiceModeCover serviceModeCover;
        /// <summary>
        /// Stays null until OnAfterRenderAsync resolves the device, and while it is null every
        /// after-render pass retries the device lookup.
        /// </summary>
        ClientDevice clientDevice;
       

        protected override void BuildRenderTree(RenderTreeBuilder __builder)
        {
            // Sequence numbers here are fixed literals that the renderer uses to diff frames, so
            // each must stay unique and unchanged across renders.
            __builder.OpenElement(0, "div");
            __builder.AddAttribute(1, "class", "global");
            // The four handlers below all call Activity, which also suppresses the re-render the
            // event callback would otherwise trigger.
            __builder.AddAttribute(2, "onmousemove", EventCallback.Factory.Create<MouseEventArgs>(this, new Action(Activity)));
            __builder.AddAttribute(3,"ontouchstart", EventCallback.Factory.Create<TouchEventArgs>(this, new Action(Activity)));
            __builder.AddAttribute(4, "onkeyup", EventCallback.Factory.Create<KeyboardEventArgs>(this, new Action(Activity)));
            __builder.AddAttribute(5, "onmousedown", EventCallback.Factory.Create<MouseEventArgs>(this, new Action(Activity)));
            __builder.OpenComponent<CascadingValue<ClientDevice>>(6);
            __builder.AddAttribute(7, "Value", clientDevice);
            __builder.AddAttribute(8, "Name", "ClientDevice");
            __builder.AddAttribute(9, "ChildContent", (RenderFragment)(__builder2 =>
            {
                __builder2.OpenComponent<CascadingValue<ClaimsPrincipal>>(10);
                __builder2.AddAttribute(11, "Value", this.user);
                __builder2.AddAttribute(12, "Name", "User");
                __builder2.AddAttribute(13, "ChildContent", (RenderFragment)(__builder3 => {
                    __builder3.OpenComponent<AuthorizeView>(14);
                    // Kiosk users get the logout control and a BodyContent flagged as kiosk, with
                    // no menus.
                    __builder3.AddAttribute(15, "Roles", "Kiosk");
                    __builder3.AddAttribute(16, "Authorized", (RenderFragment<AuthenticationState>)(context =>
                    {
                        return __builder4 =>
                        {
                            __builder4.OpenComponent<GUI.Shared.LogoutKiosk>(17);
                            __builder4.CloseComponent();
                            __builder4.AddMarkupContent(18, "\r\n      ");
                            __builder4.OpenComponent<GUI.Shared.BodyContent>(19);
                            // TypeCheck only enforces that the value is a bool at compile time and
                            // passes true through unchanged.
                            __builder4.AddAttribute(20, nameof(GUI.Shared.BodyContent.Kiosk), Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(true));
                            __builder4.AddComponentReferenceCapture(21, __value => { bodyContent = (GUI.Shared.BodyContent)__value; });
                            __builder4.CloseComponent();
                        };
                    }));
                    __builder3.CloseComponent();
                    __builder3.AddMarkupContent(22, "\r\n    ");

                    // *******Authorized User 

                    __builder3.OpenComponent<AuthorizeView>(23);
                    // This view matches only the listed roles, so a Kiosk account does not also
                    // receive the full menus.
                    __builder3.AddAttribute(24, "Roles", "SA,Admin,PowerUser,User");
                    __builder3.AddAttribute(25, "Authorized", (RenderFragment<AuthenticationState>)(context =>
                    {
                        return __builder4 =>
                        {
                            __builder4.OpenComponent<GUI.Menus.MenuTop>(26);
                            // On the first render loginModal has not been captured yet and is
                            // passed as null, and the StateHasChanged in OnAfterRenderAsync
                            // re-renders so MenuTop receives the instance.
                            __builder4.AddAttribute(27, "LoginModal", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(loginModal));
                            __builder4.CloseComponent();
                            __builder4.AddMarkupContent(28, "\r\n      ");
                            __builder4.OpenComponent<GUI.Menus.MenuLeft>(29);
                            __builder4.CloseComponent();
                            __builder4.AddMarkupContent(30, "\r\n      ");
                            __builder4.OpenComponent<GUI.Shared.BodyContent>(31);
                            __builder4.AddComponentReferenceCapture(32, __value => { bodyContent = (GUI.Shared.BodyContent)__value; });
                            __builder4.CloseComponent();
                        };
                    }));
                    __builder3.CloseComponent();
                    __builder3.AddMarkupContent(33, "\r\n    ");
                    __builder3.OpenComponent<AuthorizeView>(34);
                    // Without a Roles filter this view shows its NotAuthorized content only to
                    // users who are not authenticated at all.
                    __builder3.AddAttribute(35, "NotAuthorized", (RenderFragment<AuthenticationState>)(context =>
                    {
                        return __builder4 =>
                        {
                            __builder4.OpenComponent<GUI.Menus.MenuTop>(36);
                            __builder4.AddAttribute(37, "LoginModal", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(loginModal));
                            __builder4.CloseComponent();

                            // Guests see the left menu and body only when the settings allow
                            // guests, and otherwise just the top menu with its login entry.
                            if (controlPanel.Settings.GuestAllowed)
                            {
                                __builder4.OpenComponent<GUI.Menus.MenuLeft>(38);
                                __builder4.CloseComponent();
                                __builder4.AddMarkupContent(39, "     \r\n      ");
                                __builder4.OpenComponent<GUI.Shared.BodyContent>(40);
                                __builder4.CloseComponent();
                            }


                        };
                    }));
                    __builder3.CloseComponent();

                    __builder3.AddMarkupContent(41, "\r\n   ");

                    // The login and password modals, screen saver and service-mode cover render
                    // for every role, because they sit outside all three AuthorizeView blocks.
                    __builder3.OpenComponent<Ralrorex.GUI.Shared.Login>(42);
                    __builder3.AddComponentReferenceCapture(43, __value => { loginModal = (GUI.Shared.Login)__value; });
                    __builder3.CloseComponent();
                    __builder3.AddMarkupContent(44, "\r\n   ");
                    __builder3.OpenComponent<Ralrorex.Components.ChangePasswordModal>(45);
                    __builder3.AddComponentReferenceCapture(46, __value => { changePasswordModal = (ChangePasswordModal)__value; });
                    __builder3.CloseComponent();
                    __builder3.AddMarkupContent(47, "\r\n   ");
                    __builder3.OpenComponent<Ralrorex.Components.ScreenSaver>(48);
                    __builder3.CloseComponent();
                    __builder3.AddMarkupContent(49, "\r\n   ");
                    __builder3.OpenComponent<Ralrorex.Components.ServiceModeCover>(50);
                    __builder3.AddComponentReferenceCapture(51, __value => { serviceModeCover = (ServiceModeCover)__value; });
                    __builder3.CloseComponent();
                }));
                __builder2.CloseComponent();
            }));
            __builder.CloseComponent();
            __builder.AddMarkupContent(52, "\r\n  ");
            __builder.OpenComponent<GUI.Shared.Notifications>(53);
            __builder.CloseComponent();
            __builder.AddMarkupContent(54, "\r\n  ");
            __builder.OpenComponent<GUI.Shared.Loader>(55);
            __builder.CloseComponent();
            __builder.CloseElement();
        }

        [CascadingParameter]
        protected Task<AuthenticationState> AuthStat { get; set; }

        bool shouldRender = true;
        /// <summary>
        /// A one-shot suppression: after Activity clears the flag, the next render request returns
        /// false and re-arms the flag, so only that single render is skipped.
        /// </summary>
        protected override bool ShouldRender()
        {
            if (shouldRender)
            {
                return shouldRender;
            }
            else
            {
                shouldRender = true;
                return false;
            }
        }
      

        protected override void OnInitialized()
        {
            controlPanel.Settings.LanguageChanged += Settings_LanguageChanged;
            browserResizeService.OnResize += Browser_OnResize;
        }

        protected override async Task OnInitializedAsync()
        {
            // AuthStat is the cascaded Task, and awaiting it yields the principal that the render
            // tree and device lookup rely on.
            user = (await AuthStat).User;
        }

        protected override async Task OnAfterRenderAsync(bool firstRender)
        {

            // The device setup runs on the first render and again on any later render while
            // clientDevice is still null.
            if (firstRender || clientDevice == null)
            {

                // Hands the resize service to the browser script as a .NET object reference, so
                // JavaScript can call back into it.
                await js.InvokeVoidAsync("RegisterHelper", DotNetObjectReference.Create(browserResizeService));
                
                var deviceId = await js.InvokeAsync<String>("getDeviceId");

                
                // An empty id means this browser has no stored device, so a new GUID is generated
                // and written back through setDeviceId.
                if (string.IsNullOrEmpty(deviceId))
                {
                    deviceId = Guid.NewGuid().ToString();
                    await js.InvokeVoidAsync("setDeviceId", deviceId);

                    // The new device is looked up under the signed-in name, or under "Guest" when
                    // no one is signed in.
                    if (this.user.Identity.IsAuthenticated)
                        clientDevice = clientDeviceManager.GetClientDevice(deviceId, this.user.Identity.Name);
                    else
                        clientDevice = clientDeviceManager.GetClientDevice(deviceId, "Guest");
                    // Before saving, the device is given the JS runtime, a media state from the
                    // current width and the pixels-per-rem value.
                    clientDevice.JS = js;
                    clientDevice.MediaState = await SetClientDeviceMediaState();
                    clientDevice.PxInRem = await js.InvokeAsync<int>("getPixelsInRem");
                    controlPanel.SaveClientDevice(clientDevice);
                }
                else 
                {

                    // A known device is first loaded by id alone, so its stored UserName is
                    // available for the kiosk check below.
                    clientDevice = clientDeviceManager.GetClientDevice(deviceId);
                    clientDevice.JS = js;
                    Console.WriteLine(clientDevice.ToString());
                    clientDevice.MediaState = await SetClientDeviceMediaState();
                    clientDevice.PxInRem = await js.InvokeAsync<int>("getPixelsInRem");
                    controlPanel.SaveClientDevice(clientDevice);
                    // When a user is signed in, the record is fetched again under that user's name
                    // and replaces the instance loaded above.
                    if (this.user.Identity.IsAuthenticated)
                        clientDevice = clientDeviceManager.GetClientDevice(deviceId,this.user.Identity.Name);
                    else
                    {
                        
                        // Anonymous visits from a device whose stored user has the Kiosk role are
                        // sent to the Login page with a token from the auto-login manager, and the
                        // true argument forces a full page load.
                        var user = await userManager.FindByNameAsync(clientDevice.UserName);
                        if (user != null && await userManager.IsInRoleAsync(user, "Kiosk"))
                            navigation.NavigateTo("/Login?paramUsername=" + HttpUtility.UrlEncode(autoLoginTokenManager.InsertUserName(clientDevice.UserName).ToString()) +
                            "&paramPassword=" + HttpUtility.UrlEncode("") + "&paramDeviceId=" + HttpUtility.UrlEncode(deviceId), true);
                    }
                }
                // Defaults from the settings are applied only when someone may see content, and
                // otherwise the captured login modal is shown, which works here because the
                // reference exists after rendering.
                if (this.user.Identity.IsAuthenticated || controlPanel.Settings.GuestAllowed)
                    clientDevice.SetDefaults(controlPanel.Settings);
                else
                    loginModal.Show();
                // Re-renders so the cascaded ClientDevice and the captured loginModal reach the
                // children.
                StateHasChanged();
            }
        }

        /// <summary>
        /// Runs on every mouse move, touch, key-up and mouse-down, so it only records the time and
        /// blocks the render those events would cause.
        /// </summary>
        void Activity()
        {
            shouldRender = false;
            if (clientDevice != null) 
                clientDevice.LastActive = DateTime.Now;
        }

        void Settings_LanguageChanged()
        {
            // The event can be raised outside the renderer's synchronization context, so the
            // re-render is marshalled through InvokeAsync.
            InvokeAsync(() => StateHasChanged());
        }

        async Task Browser_OnResize()
        {
            // Resize events that arrive before the device is resolved are ignored.
            if (clientDevice != null)
                clientDevice.MediaState = await SetClientDeviceMediaState();
            
        }
        /// <summary>
        /// Reads the viewport width through JavaScript and maps it to a layout mode: a width of
        /// 1180 gives Collapsed, and 1181 gives Normal.
        /// </summary>
        async Task<ClientDevice.Media> SetClientDeviceMediaState()
        {
            double width = await js.InvokeAsync<double>("getMediaWidth");
            if (width <= 1180)
                return ClientDevice.Media.Collapsed;
            else
                return ClientDevice.Media.Normal;
        }

        /// <summary>
        /// Detaches both handlers so the services stop calling into this component after it is
        /// removed.
        /// </summary>
        void IDisposable.Dispose()
        {
            controlPanel.Settings.LanguageChanged -= Settings_LanguageChanged;
            browserResizeService.OnResize -= Browser_OnResize;
        }
    }
}
