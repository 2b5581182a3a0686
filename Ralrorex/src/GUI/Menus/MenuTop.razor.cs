/*
 * Renders the application's top bar through a hand-written RenderTreeBuilder: a logo that resets
 * the client device to defaults, a strip of selectors and action buttons that depends on the
 * route, and a login area with a drop-down for changing the password and signing out. The strip is
 * chosen from the current route of the cascaded ClientDevice. Most buttons only raise a Context
 * action on that device, and the work itself is left to whatever handles those actions. The
 * component re-renders on route, user-extension and language change events, so the ClientDevice
 * setter, OnInitialized and Dispose must keep those subscriptions paired. Button-panel edit mode
 * is tracked locally in buttonPanelEditButtons and kept in step with the start and stop actions it
 * raises.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Ralrorex.Core;
using Ralrorex.GUI.Panels.Buttons;
using Ralrorex.GUI.Panels.Floorplans;
using Ralrorex.GUI.Shared;
using System;
using System.Security.Claims;
using Action = System.Action;

namespace Ralrorex.GUI.Menus
{
    /// <summary>
    /// Implements IDisposable so that Blazor calls Dispose when the component is removed, which
    /// detaches every event handler added here.
    /// </summary>
    public class MenuTop : ComponentBase, IDisposable
    {
        /// <summary>
        /// Filled by the reference capture at the end of BuildRenderTree, so it is null until the
        /// first render has completed; the drop-down's change-password entry calls Show on it.
        /// </summary>
        private Ralrorex.Components.ChangePasswordModal changePassword;

        /// <summary>
        /// Supplied by the parent component; Login shows it for anonymous users and the drop-down
        /// calls its SignOut, so it must be set before either is clicked.
        /// </summary>
        [Parameter] public Login LoginModal { get; set; }
        /// <summary>
        /// Resolves display texts by numeric id; every call here passes
        /// controlPanel.Settings.Language, so all texts follow the current language setting.
        /// </summary>
        [Inject] private GuiTextManager guiTextManager { get; set; }
        [Inject] private ControlPanel controlPanel { get; set; }

        /// <summary>
        /// Cascaded from an ancestor. The setter moves the RouteChanged and UserExtensionChanged
        /// subscriptions from the old device to the new one, so a replaced device no longer
        /// triggers re-renders here; cascading the same instance again does nothing.
        /// </summary>
        [CascadingParameter(Name = "ClientDevice")]
        public ClientDevice ClientDevice
        {
            get
            {
                return clientDevice;
            }
            set
            {
                if (clientDevice != value)
                {
                    if (clientDevice != null)
                    {
                        clientDevice.Context.RouteChanged -= ClientDevice_RouteChanged;
                        clientDevice.UserExtensionChanged -= ClientDevice_UserExtensionChanged;
                    }
                    clientDevice = value;
                    if (clientDevice != null)
                    {
                        clientDevice.Context.RouteChanged += ClientDevice_RouteChanged;
                        clientDevice.UserExtensionChanged += ClientDevice_UserExtensionChanged;
                    }
                    // Requests a render so the route strip and the user name match the new device,
                    // including when it becomes null and the strip disappears.
                    StateHasChanged();
                }
            }
        }
        /// <summary>
        /// Cascaded principal, read only by Login to choose between showing the login modal and
        /// toggling the drop-down; null is handled like an anonymous user.
        /// </summary>
        [CascadingParameter(Name = "User")]
        public ClaimsPrincipal User { get; set; }

        private ClientDevice clientDevice;
        /// <summary>
        /// Toggled by Login for authenticated users; while true, the change-password and sign-out
        /// entries are rendered.
        /// </summary>
        private bool showDropDown;
        /// <summary>
        /// True while button panels are in edit mode as far as this menu knows; EditButtons flips
        /// it, ClientDevice_RouteChanged resets it, and its value decides which of the two edit
        /// buttons is drawn.
        /// </summary>
        private bool buttonPanelEditButtons;
        private bool floorplanEditLayout;

        /// <summary>
        /// Sequence numbers are fixed per source position rather than per output element so the
        /// diffing can match frames between renders. Each route branch uses its own range (8-31
        /// floorplans, 32-67 buttons, 68-78 groups, 79-89 gateways), and any new frame needs an
        /// unused constant number, not a computed one.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "top-menu");

            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "top-menu-left");

            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "logo");
            // Clicking the logo runs GoDefault, which resets the device from the settings.
            builder.AddAttribute(6, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GoDefault));
            builder.AddMarkupContent(7, "<div><img src=\"/data/ralrorex-logo-icon.png\">\r\n    <img class=\"_new-logo-text\" src=\"/data/ralrorex-logo-text.png\"></div>");
            builder.CloseElement();

            // Without a device no context strip is drawn at all, only the logo and the login area.
            if (clientDevice != null)
            {
                var route = clientDevice.Context.Route;
                // Both floorplan routes share one strip: a selector and, for the listed roles, add
                // and edit buttons.
                if (route == Context.Routes.FloorplansGroups || route == Context.Routes.FloorplansNodes)
                {
                    builder.OpenElement(8, "div");
                    builder.AddAttribute(9, "class", "top-menu-context");

                    builder.OpenComponent<AuthorizeView>(10);
                    builder.AddAttribute(11, "Authorized", (RenderFragment<AuthenticationState>)(state => inner =>
                    {
                        inner.OpenComponent<FloorplanSelect>(12);
                        inner.CloseComponent();
                    }));
                    // Anonymous users see the selector only when the settings allow guests;
                    // otherwise NotAuthorized renders nothing.
                    builder.AddAttribute(13, "NotAuthorized", (RenderFragment<AuthenticationState>)(state => inner =>
                    {
                        if (controlPanel.Settings.GuestAllowed)
                        {
                            inner.OpenComponent<FloorplanSelect>(14);
                            inner.CloseComponent();
                        }
                    }));
                    builder.CloseComponent();
                    builder.AddMarkupContent(15, "\r\n     ");

                    builder.OpenComponent<AuthorizeView>(16);
                    // AuthorizeView treats the comma-separated Roles as alternatives, so a user in
                    // any one of them sees the add and edit buttons.
                    builder.AddAttribute(17, "Roles", "SA,Admin,PowerUser");
                    builder.AddAttribute(18, "Authorized", (RenderFragment<AuthenticationState>)(state => inner =>
                    {
                        inner.OpenComponent<NewButton>(19);
                        inner.AddAttribute(20, "Type", NewButton.Style.Blue);
                        inner.AddAttribute(21, "RalrorexIcon", "t");
                        // The lambda reads clientDevice when clicked, not when rendered, so the
                        // action goes to whichever device is current at click time.
                        inner.AddAttribute(22, "OnClick", () => clientDevice.Context.RaiseAction(Context.Action.FloorplanAdd));
                        inner.AddAttribute(23, "ChildContent", (RenderFragment)(text => text.AddContent(24, guiTextManager.GetTextFirstUpper(229, controlPanel.Settings.Language))));
                        inner.CloseComponent();
                        inner.AddMarkupContent(25, "\r\n       ");

                        inner.OpenComponent<NewButton>(26);
                        inner.AddAttribute(27, "Type", NewButton.Style.Blue);
                        inner.AddAttribute(28, "RalrorexIcon", "j");
                        inner.AddAttribute(29, "OnClick", () => clientDevice.Context.RaiseAction(Context.Action.FloorplanEdit));
                        inner.AddAttribute(30, "ChildContent", (RenderFragment)(text => text.AddContent(31, guiTextManager.GetTextFirstUpper(230, controlPanel.Settings.Language))));
                        inner.CloseComponent();
                    }));
                    builder.CloseComponent();

                    builder.CloseElement();
                }
                else if (route == Context.Routes.Buttons)
                {
                    builder.OpenElement(32, "div");
                    builder.AddAttribute(33, "class", "top-menu-context");

                    builder.OpenComponent<AuthorizeView>(34);
                    builder.AddAttribute(35, "Authorized", (RenderFragment<AuthenticationState>)(state => inner =>
                    {
                        inner.OpenComponent<ButtonsSelect>(36);
                        inner.CloseComponent();
                    }));
                    builder.AddAttribute(37, "NotAuthorized", (RenderFragment<AuthenticationState>)(state => inner =>
                    {
                        if (controlPanel.Settings.GuestAllowed)
                        {
                            inner.OpenComponent<ButtonsSelect>(38);
                            inner.CloseComponent();
                        }
                    }));
                    builder.CloseComponent();
                    builder.AddMarkupContent(39, "     \r\n     ");

                    builder.OpenComponent<AuthorizeView>(40);
                    builder.AddAttribute(41, "Roles", "SA,Admin,PowerUser");
                    builder.AddAttribute(42, "Authorized", (RenderFragment<AuthenticationState>)(state => inner =>
                    {
                        inner.OpenComponent<NewButton>(43);
                        inner.AddAttribute(44, "Type", NewButton.Style.Blue);
                        inner.AddAttribute(45, "RalrorexIcon", "t");
                        inner.AddAttribute(46, "OnClick", () => clientDevice.Context.RaiseAction(Context.Action.ButtonsAddPanel));
                        inner.AddAttribute(47, "ChildContent", (RenderFragment)(text => text.AddContent(48, guiTextManager.GetTextFirstUpper(317, controlPanel.Settings.Language))));
                        inner.CloseComponent();
                        inner.AddMarkupContent(49, "\r\n       ");

                        inner.OpenComponent<NewButton>(50);
                        inner.AddAttribute(51, "Type", NewButton.Style.Blue);
                        inner.AddAttribute(52, "RalrorexIcon", "j");
                        inner.AddAttribute(53, "OnClick", () => clientDevice.Context.RaiseAction(Context.Action.ButtonsEditPanel));
                        inner.AddAttribute(54, "ChildContent", (RenderFragment)(text => text.AddContent(55, guiTextManager.GetTextFirstUpper(318, controlPanel.Settings.Language))));
                        inner.CloseComponent();

                        // Draws the button that leaves edit mode (red) while editing and the one
                        // that enters it (blue) otherwise; both call EditButtons, which flips the
                        // flag and re-renders to swap them.
                        if (buttonPanelEditButtons)
                        {
                            inner.OpenComponent<NewButton>(56);
                            inner.AddAttribute(57, "Type", NewButton.Style.Red);
                            inner.AddAttribute(58, "RalrorexIcon", "v");
                            inner.AddAttribute(59, "OnClick", EditButtons);
                            inner.AddAttribute(60, "ChildContent", (RenderFragment)(text => text.AddContent(61, guiTextManager.GetTextFirstUpper(208, controlPanel.Settings.Language))));
                            inner.CloseComponent();
                        }
                        else
                        {
                            inner.OpenComponent<NewButton>(62);
                            inner.AddAttribute(63, "Type", NewButton.Style.Blue);
                            inner.AddAttribute(64, "RalrorexIcon", "w");
                            inner.AddAttribute(65, "OnClick", EditButtons);
                            inner.AddAttribute(66, "ChildContent", (RenderFragment)(text => text.AddContent(67, guiTextManager.GetTextFirstUpper(209, controlPanel.Settings.Language))));
                            inner.CloseComponent();
                        }
                    }));
                    builder.CloseComponent();

                    builder.CloseElement();
                }
                else if (route == Context.Routes.Groups)
                {
                    builder.OpenElement(68, "div");
                    // The extra only-buttons class is used on the Groups and Gateways strips,
                    // which hold no selector and only an add button for the listed roles.
                    builder.AddAttribute(69, "class", "top-menu-context only-buttons");

                    builder.OpenComponent<AuthorizeView>(70);
                    builder.AddAttribute(71, "Roles", "SA,Admin,PowerUser");
                    builder.AddAttribute(72, "Authorized", (RenderFragment<AuthenticationState>)(state => inner =>
                    {
                        inner.OpenComponent<NewButton>(73);
                        inner.AddAttribute(74, "Type", NewButton.Style.Blue);
                        inner.AddAttribute(75, "RalrorexIcon", "t");
                        inner.AddAttribute(76, "OnClick", () => clientDevice.Context.RaiseAction(Context.Action.GroupAdd));
                        inner.AddAttribute(77, "ChildContent", (RenderFragment)(text => text.AddContent(78, guiTextManager.GetTextFirstUpper(30, controlPanel.Settings.Language))));
                        inner.CloseComponent();
                    }));
                    builder.CloseComponent();

                    builder.CloseElement();
                }
                else if (route == Context.Routes.Gateways)
                {
                    builder.OpenElement(79, "div");
                    builder.AddAttribute(80, "class", "top-menu-context only-buttons");

                    builder.OpenComponent<AuthorizeView>(81);
                    builder.AddAttribute(82, "Roles", "SA,Admin,PowerUser");
                    builder.AddAttribute(83, "Authorized", (RenderFragment<AuthenticationState>)(state => inner =>
                    {
                        inner.OpenComponent<NewButton>(84);
                        inner.AddAttribute(85, "Type", NewButton.Style.Blue);
                        inner.AddAttribute(86, "RalrorexIcon", "t");
                        inner.AddAttribute(87, "OnClick", () => clientDevice.Context.RaiseAction(Context.Action.GatewayAdd));
                        inner.AddAttribute(88, "ChildContent", (RenderFragment)(text => text.AddContent(89, guiTextManager.GetTextFirstUpper(130, controlPanel.Settings.Language))));
                        inner.CloseComponent();
                    }));
                    builder.CloseComponent();

                    builder.CloseElement();
                }
            }
            builder.CloseElement();
            builder.AddMarkupContent(90, "\r\n ");

            builder.OpenElement(91, "div");
            builder.AddAttribute(92, "class", "_new-login");
            // A click anywhere in the login area calls Login, which shows the modal or toggles the
            // drop-down.
            builder.AddAttribute(93, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Login));

            builder.OpenElement(94, "div");
            builder.OpenComponent<AuthorizeView>(95);
            builder.AddAttribute(96, "Authorized", (RenderFragment<AuthenticationState>)(state => inner =>
            {
                // Authenticated users see text 168 instead of a name when there is no device, no
                // user extension, or the extension's user name is exactly "Guest"; only otherwise
                // is clientDevice.UserName shown.
                if (clientDevice == null)
                {
                    inner.OpenElement(97, "div");
                    inner.AddContent(98, guiTextManager.GetTextFirstUpper(168, controlPanel.Settings.Language));
                    inner.CloseElement();
                }
                else if (clientDevice.UserExtension == null)
                {
                    inner.OpenElement(99, "div");
                    inner.AddContent(100, guiTextManager.GetTextFirstUpper(168, controlPanel.Settings.Language));
                    inner.CloseElement();
                }
                else if (clientDevice.UserExtension.UserName == "Guest")
                {
                    inner.OpenElement(101, "div");
                    inner.AddContent(102, guiTextManager.GetTextFirstUpper(168, controlPanel.Settings.Language));
                    inner.CloseElement();
                }
                else
                {
                    inner.OpenElement(103, "div");
                    inner.AddContent(104, clientDevice.UserName);
                    inner.CloseElement();
                }
            }));
            builder.AddAttribute(105, "NotAuthorized", (RenderFragment<AuthenticationState>)(state => inner =>
            {
                inner.OpenElement(106, "div");
                inner.AddContent(107, guiTextManager.GetTextFirstUpper(167, controlPanel.Settings.Language));
                inner.CloseElement();
            }));
            builder.CloseComponent();
            builder.AddMarkupContent(108, "\r\n   ");
            builder.AddMarkupContent(109, "<div class=\"ralrorex-icon\">i</div>");
            builder.CloseElement();

            // The drop-down entries exist only while showDropDown is true; changePassword is set
            // by then, because the drop-down can only be opened after a completed render.
            if (showDropDown)
            {
                builder.OpenElement(110, "div");
                builder.AddAttribute(111, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, new Action(() => changePassword.Show())));
                builder.AddContent(112, guiTextManager.GetTextFirstUpper(166, controlPanel.Settings.Language));
                builder.CloseElement();
                builder.AddMarkupContent(113, "\r\n   ");
                builder.OpenElement(114, "div");
                builder.AddAttribute(115, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, new Action(() => LoginModal.SignOut())));
                builder.AddContent(116, guiTextManager.GetTextFirstUpper(180, controlPanel.Settings.Language));
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.CloseElement();
            builder.AddMarkupContent(117, "\r\n\r\n");

            // The change-password modal is rendered on every pass, so the reference capture always
            // has an instance to assign.
            builder.OpenComponent<Ralrorex.Components.ChangePasswordModal>(118);
            builder.AddComponentReferenceCapture(119, value => changePassword = (Ralrorex.Components.ChangePasswordModal)value);
            builder.CloseComponent();
        }

        /// <summary>
        /// Subscribes to language changes so that every text fetched through guiTextManager is
        /// re-rendered in the new language; Dispose removes the handler.
        /// </summary>
        protected override void OnInitialized()
        {
            controlPanel.Settings.LanguageChanged += Settings_LanguageChanged;
        }

        /// <summary>
        /// A null User, or one that is not authenticated, gets the login modal; an authenticated
        /// user toggles the drop-down instead, so two clicks open it and then close it.
        /// </summary>
        private void Login()
        {
            if (User == null)
            {
                LoginModal.Show();
            }
            else
            {
                if (User.Identity.IsAuthenticated)
                {
                    showDropDown = !showDropDown;
                    StateHasChanged();
                }
                else
                    LoginModal.Show();
            }
        }

        /// <summary>
        /// Does nothing when no device is cascaded.
        /// </summary>
        private void GoDefault()
        {
            if (clientDevice != null)
                clientDevice.SetDefaults(controlPanel.Settings);
        }

        /// <summary>
        /// Flips edit mode and raises the matching action so the flag and the device stay in step:
        /// from false, one click sets true and raises ButtonsStartEdit, and the next sets false and
        /// raises ButtonsStopEdit. Without a device the flag is left unchanged.
        /// </summary>
        private void EditButtons()
        {
            if (clientDevice != null)
            {
                buttonPanelEditButtons = !buttonPanelEditButtons;
                if (buttonPanelEditButtons)
                {
                    clientDevice.Context.RaiseAction(Context.Action.ButtonsStartEdit);
                }
                else
                {
                    clientDevice.Context.RaiseAction(Context.Action.ButtonsStopEdit);
                }
                StateHasChanged();
            }
        }
        private void EditLayout()
        {
            if (clientDevice != null)
            {
                floorplanEditLayout = !floorplanEditLayout;
                if (floorplanEditLayout)
                {
                    clientDevice.Context.RaiseAction(Context.Action.FloorplanStartEdit);
                }
                else
                {
                    clientDevice.Context.RaiseAction(Context.Action.FloorplanStopEdit);
                }
                StateHasChanged();
            }
        }

        /// <summary>
        /// The event may be raised outside the renderer's synchronization context, so the render
        /// request is marshalled through InvokeAsync.
        /// </summary>
        private void Settings_LanguageChanged()
        {
            InvokeAsync(() => { StateHasChanged(); });
        }
        /// <summary>
        /// Any route change ends button edit mode by clearing the flag and raising ButtonsStopEdit,
        /// so the next EditButtons click starts editing rather than stopping an edit that is no
        /// longer shown.
        /// </summary>
        private void ClientDevice_RouteChanged()
        {
            if (buttonPanelEditButtons)
            {
                buttonPanelEditButtons = false;
                clientDevice.Context.RaiseAction(Context.Action.ButtonsStopEdit);
            }
            InvokeAsync(() => { StateHasChanged(); });
        }
        /// <summary>
        /// Re-renders so the login area shows the new user name or the fallback text.
        /// </summary>
        private void ClientDevice_UserExtensionChanged()
        {
            InvokeAsync(() => { StateHasChanged(); });
        }

        /// <summary>
        /// Removes every handler added in OnInitialized and the ClientDevice setter; otherwise the
        /// settings and the device would keep calling StateHasChanged on a disposed component.
        /// </summary>
        void IDisposable.Dispose()
        {
            controlPanel.Settings.LanguageChanged -= Settings_LanguageChanged;
            if (clientDevice != null)
            {
                clientDevice.Context.RouteChanged -= ClientDevice_RouteChanged;
                clientDevice.UserExtensionChanged -= ClientDevice_UserExtensionChanged;
            }
        }
    }
}
