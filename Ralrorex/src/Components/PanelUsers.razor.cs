/*
 * Renders an admin page that lists the Admin, PowerUser, User and Kiosk accounts in a five-column
 * grid and lets an operator add, edit or delete them and reset passwords through four Blazorise
 * modals. BuildRenderTree builds the whole tree by hand and hands rows, modals, footers and form
 * fields to helpers that take a starting sequence number and use fixed offsets from it. One set of
 * private fields holds the form state for every dialog. A row icon sets selectedUser, a Show
 * method fills the fields, bindings write edits back, and the confirm handler calls UserManager,
 * saves the UserExtension, notifies and reloads through GetUsers.
 */
using Blazorise;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Identity;
using JBlazor;
using Microsoft.JSInterop;
using NLog;
using Ralrorex.Core;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq.Expressions;
using System.Threading.Tasks;
using IdentityUser = JBlazor.IdentityUser;

namespace Ralrorex.Components
{
    /// <summary>
    /// Draws its whole UI from the BuildRenderTree override below, with no markup file.
    /// </summary>
    public class PanelUsers : ComponentBase
    {
        [Inject]
        private IJSRuntime js { get; set; }
        /// <summary>
        /// Looks up the per-user settings object by user id and user name; a null result means the
        /// user has none yet.
        /// </summary>
        [Inject]
        private UserExtensionManager userExtensionManager { get; set; }
        [Inject]
        private NotificationState notificationState { get; set; }
        /// <summary>
        /// Supplies the Floorplans and ButtonPanels lists used for startup choices and persists
        /// UserExtension objects through SaveUserExtension.
        /// </summary>
        [Inject]
        private ControlPanel controlPanel { get; set; }
        [Inject]
        private UserManager<IdentityUser> userManager { get; set; }


        /// <summary>
        /// Each modal field is assigned by the component reference capture in BuildModal during
        /// rendering, so it is only usable from event handlers that run after the first render.
        /// </summary>
        private Modal modalResetPassword;
        private Modal modalAdd;
        private Modal modalEdit;
        private Modal modalDelete;
        /// <summary>
        /// Set by CreateUser when the password is too short; while true, BuildPasswordField shows a
        /// red hint under the password box. Only a later attempt with a long enough password clears
        /// it.
        /// </summary>
        private bool lengthError = false;

        /// <summary>
        /// Form state shared by the add, edit and reset dialogs: each Show method loads these
        /// before opening its modal, the input bindings overwrite them, and CreateUser or SaveUser
        /// reads them back.
        /// </summary>
        private int defaultTimeout = 0;
        private int screenTimeout = 0;
        private int screenImageTimeout = 0;
        private int columns = 0;
        private bool verticalCenter = false;
        private bool horizontalCenter = false;

        // Empty until GetUsers has loaded them, so a render before that shows no rows.
        private IList<IdentityUser> admins = new List<IdentityUser>();
        private IList<IdentityUser> powerusers = new List<IdentityUser>();
        private IList<IdentityUser> users = new List<IdentityUser>();
        private IList<IdentityUser> kiosks = new List<IdentityUser>();
        /// <summary>
        /// Set by the key, edit and trash icons of a grid row just before the matching dialog
        /// opens; every dialog handler acts on this user.
        /// </summary>
        private IdentityUser selectedUser;
        private string loginName = "";
        private string password = "";
        private string startupObj = "";
        private string startupPage = "";
        /// <summary>
        /// Role chosen in the role select; EditUserShow overwrites it with the role of the row that
        /// was clicked.
        /// </summary>
        private string role = "User";

        /// <summary>
        /// The empty div with flex-basis 100% forces a line break inside the flex container, so the
        /// label and the object select that follows start on a new row.
        /// </summary>
        private const string ObjectLabelMarkup = "<div style=\"flex-basis:100%;width:0;\"></div>\r\n     <label for=\"obj\" style=\"align-self: center; width: 120px; margin: 10px;\">Rozložení</label>\r\n     ";
        private const string LineBreakMarkup = "<div style=\"flex-basis:100%;width:0;\"></div>";

        Logger logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Loads the role lists before the first interactive render so the grid starts filled.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            await GetUsers();
        }

        /// <summary>
        /// Queries the four roles one after another and replaces each list. A user who holds
        /// several of these roles appears once per role in the grid. StateHasChanged is needed
        /// because the method is also awaited from event handlers whose own refresh may already
        /// have run.
        /// </summary>
        async Task GetUsers()
        {
            admins = await userManager.GetUsersInRoleAsync("Admin");
            powerusers = await userManager.GetUsersInRoleAsync("PowerUser");
            users = await userManager.GetUsersInRoleAsync("User");
            kiosks = await userManager.GetUsersInRoleAsync("Kiosk");
            StateHasChanged();
        }

        /// <summary>
        /// Returns true only for a new user whose login name or password is still empty. For the
        /// edit dialog newUser is false, so the result is false and the save button stays enabled.
        /// </summary>
        private bool CannotSave(bool newUser)
        {
            return (loginName == "" && newUser) || (password == "" && newUser);
        }

        /// <summary>
        /// With no selected user nothing is deleted, but the grid is still reloaded and the dialog
        /// closed. The success notification is added once DeleteAsync returns.
        /// </summary>
        private async void DeleteUser()
        {
            if (selectedUser != null)
            {
                await userManager.DeleteAsync(selectedUser);
                notificationState.AddNotification("Uživatel '" + selectedUser.UserName + "' odstraněn", NotificationStyle.Success, 2000);

            }
            await GetUsers();
            modalDelete.Hide();
        }

        /// <summary>
        /// Resets the add dialog to defaults: empty name, password and startup view, role User, 5
        /// button columns, a default timeout of 40 and no centering.
        /// </summary>
        void AddUserShow()
        {
            startupObj = "";
            startupPage = "";
            loginName = "";
            password = "";
            role = "User";
            columns = 5;
            defaultTimeout = 40;
            horizontalCenter = false;
            verticalCenter = false;
            modalAdd.Show();
        }

        /// <summary>
        /// The role argument is the role of the grid row whose edit icon was clicked, not a fresh
        /// lookup. With no stored extension the fields fall back to the same defaults the add
        /// dialog uses. The login name is copied only for display, since the edit dialog disables
        /// that box.
        /// </summary>
        void EditUserShow(string role)
        {
            UserExtension userExtension = userExtensionManager.GetUserExtension(selectedUser.Id, selectedUser.UserName);
            if (userExtension != null)
            {
                startupObj = userExtension.StartupObj;
                startupPage = userExtension.StartupPage;
                defaultTimeout = userExtension.DefaultTimeout;
                screenTimeout = userExtension.ScreenTimeout;
                screenImageTimeout = userExtension.ScreenImageTimeout;
                columns = userExtension.PushButtonColumnsCount;
                horizontalCenter = userExtension.PushButtonHorizontalCenter;
                verticalCenter = userExtension.PushButtonVerticalCenter;
            }
            else
            {
                startupObj = "";
                startupPage = "";
                columns = 5;
                defaultTimeout = 40;
                horizontalCenter = false;
                verticalCenter = false;
            }
            this.role = role;
            loginName = selectedUser.UserName;
            modalEdit.Show();
        }
        /// <summary>
        /// Clears the password so the dialog never shows a previous entry; the confirm button stays
        /// disabled until at least 4 characters are typed.
        /// </summary>
        void ChangePasswordShow()
        {
            password = "";
            loginName = selectedUser.UserName;
            modalResetPassword.Show();
        }

        /// <summary>
        /// A reset token is generated and consumed at once, so the new password is set without the
        /// old one. Any rejection, including a password that fails Identity's validators, gives the
        /// error notification. The dialog closes in both cases.
        /// </summary>
        private async void ChangePassword()
        {
            var code = await userManager.GeneratePasswordResetTokenAsync(selectedUser);
            IdentityResult passwordChanged = await userManager.ResetPasswordAsync(selectedUser, code, password);
            if (passwordChanged.Succeeded)
            {
                notificationState.AddNotification("Heslo uživatele '" + selectedUser.UserName + "' změněno.", NotificationStyle.Success, 2000);
            }
            else
            {
                notificationState.AddNotification("Změna hesla uživatele '" + selectedUser.UserName + "' selhala.", NotificationStyle.Error, 2000);
            }
            modalResetPassword.Hide();
        }

        /// <summary>
        /// Copies the form into the existing extension, or builds a new one that also gets the role
        /// passed to its constructor.
        /// </summary>
        private async void SaveUser()
        {
            UserExtension userExtension = userExtensionManager.GetUserExtension(selectedUser.Id, selectedUser.UserName);
            if (userExtension != null)
            {
                userExtension.StartupObj = startupObj;
                userExtension.StartupPage = startupPage;
                userExtension.DefaultTimeout = defaultTimeout;
                userExtension.ScreenTimeout = screenTimeout;
                userExtension.ScreenImageTimeout = screenImageTimeout;
                userExtension.PushButtonColumnsCount = columns;
                userExtension.PushButtonHorizontalCenter = horizontalCenter;
                userExtension.PushButtonVerticalCenter = verticalCenter;
            }
            else
            {
                userExtension = new UserExtension(selectedUser.Id, selectedUser.UserName, role, startupPage, startupObj, defaultTimeout, screenTimeout, screenImageTimeout, false, "", "CZ", columns, verticalCenter, horizontalCenter);
            }

            // The role is changed only when the chosen role is not already among the user's roles.
            // In that case the user is removed from all current roles first and then added to the
            // chosen one, leaving exactly one. Example: roles {User}, chosen Admin gives {Admin}.
            // Roles {User, Admin}, chosen Admin, leaves both unchanged.
            try
            {
                IList<string> roles = await userManager.GetRolesAsync(selectedUser);
                if (!roles.Contains(role))
                {
                    await userManager.RemoveFromRolesAsync(selectedUser, roles);
                    await userManager.AddToRoleAsync(selectedUser, role);
                    userExtension.UserRole = role;
                }
            }
            catch (Exception ex)
            {
                logger.Error("PanelUsers.SaveUser(): " + ex.Message);
                notificationState.AddNotification("Uložení role uživatele '" + selectedUser.UserName + "' selhalo", NotificationStyle.Error, 2000);
            }

            // The grid reloads only after the modal hides, so the screensaver and startup columns
            // show the saved values.
            controlPanel.SaveUserExtension(userExtension);
            notificationState.AddNotification("Uživatel '" + selectedUser.UserName + "' uložen", NotificationStyle.Success, 2000);
            modalEdit.Hide();
            await GetUsers();
        }

        /// <summary>
        /// Order matters: check the length, check for an existing account, create it, assign the
        /// role, then store the extension. The modal closes only when creation succeeds; otherwise
        /// it stays open with the entered values.
        /// </summary>
        private async void CreateUser()
        {
            try
            {
                // More than 3 characters means at least 4, the same threshold as the hint text and
                // the reset dialog's disabled rule.
                if (password.Length > 3)
                {
                    lengthError = false;
                    // The email is derived from the login name with a fixed suffix, so the
                    // existence check below really checks for a duplicate login name. Two names
                    // give two different emails.
                    IdentityUser user = new IdentityUser { UserName = loginName, Email = loginName + ".ralrorex@mail.example" };
                    IdentityUser userExists = await userManager.FindByEmailAsync(user.Email);
                    if (userExists == null)
                    {
                        IdentityResult userCreated = await userManager.CreateAsync(user, password);
                        if (userCreated.Succeeded)
                        {
                            await userManager.AddToRoleAsync(user, role);
                            // Only the startup view and column count go into the new extension;
                            // the centering switches and timeouts are not passed here.
                            controlPanel.SaveUserExtension(new UserExtension(user.Id, loginName, role) { StartupObj = startupObj, StartupPage = startupPage, PushButtonColumnsCount = columns });
                            modalAdd.Hide();
                        }
                        else
                        {
                            notificationState.AddNotification("Uživatele '" + loginName + "' se nepodařilo vytvořit", NotificationStyle.Error, 2000);
                        }
                    }
                    else
                    {
                        notificationState.AddNotification("Uživatel '" + loginName + "' již existuje", NotificationStyle.Warning, 2000);
                    }
                }
                else
                {
                    lengthError = true;
                }
            }
            catch (Exception ex)
            {
                logger.Error("PanelUsers.CreateUser(): " + ex.Message);
                notificationState.AddNotification("Došlo k neočekávané chybě", NotificationStyle.Error, 2000);
            }
            // Runs on every path, including validation failure and exceptions, so the grid always
            // reflects the store after an attempt.
            await GetUsers();
        }

        /// <summary>
        /// Builds the text of the startup column: the page name, followed by " =&gt; " and the
        /// object name when the stored id matches a known floorplan or button panel.
        /// </summary>
        private string GetStartupDescription(UserExtension userExtension)
        {
            string description = "";
            if (userExtension != null)
            {
                int objId = -1;
                // TryParse writes 0 to objId on failure, so an empty or non-numeric StartupObj
                // still passes the check below and is looked up as id 0. The else branch is
                // reached only for a negative number.
                int.TryParse(userExtension.StartupObj, out objId);
                if (objId > -1)
                {
                    description = userExtension.StartupPage;
                    // Example: StartupPage "Buttons" and StartupObj "7" with panel 7 named Main
                    // gives "Buttons => Main". With no panel 7 it stays "Buttons". Any page name
                    // not listed here, including an empty one, gives an empty string.
                    switch (userExtension.StartupPage)
                    {
                        case "Floorplans-Groups":
                        case "Floorplans-Nodes":
                            var fp = controlPanel.Floorplans.Find(f => f.Id == objId);
                            if (fp != null)
                            {
                                description = userExtension.StartupPage + " => " + fp.Name;
                            }
                            break;
                        case "Buttons":
                            var pbp = controlPanel.ButtonPanels.Find(b => b.Id == objId);
                            if (pbp != null)
                            {
                                description = userExtension.StartupPage + " => " + pbp.Name;
                            }
                            break;
                        default:
                            description = "";
                            break;
                    }
                }
                else
                {
                    description = userExtension.StartupPage;
                }
            }
            return description;
        }

        /// <summary>
        /// A missing extension, or a screensaver timeout of 0 or less, gives the fixed off label.
        /// Otherwise both timeouts are shown in seconds, e.g. 60 and 5 give "60s / 5s".
        /// </summary>
        private string GetScreensaverDescription(UserExtension userExtension)
        {
            string description = "VYPNUTO";
            if (userExtension != null)
            {
                if (userExtension.ScreenTimeout > 0)
                {
                    description = string.Format("{0}s / {1}s", userExtension.ScreenTimeout, userExtension.ScreenImageTimeout);
                }
            }
            return description;
        }

        /// <summary>
        /// Sequence numbers are fixed per call site so Blazor can diff renders. The role blocks
        /// start 20 apart (10, 30, 50, 70) and each row uses offsets 0 to 17, and the modals start
        /// at 100, 110, 120 and 130.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.AddMarkupContent(0, "<h4 style=\"margin-left:20px;margin-top:20px;\">Správa uživatelů</h4>\r\n\r\n");
            builder.OpenElement(1, "div");
            builder.AddAttribute(2, "class", "users-grid-container");
            builder.AddMarkupContent(3, "<div class=\"users-grid-header\">Uživatelské jméno</div>\r\n <div class=\"users-grid-header\">Oprávnění</div>\r\n <div class=\"users-grid-header\">Spořič obrazovky</div>\r\n <div class=\"users-grid-header\">Výchozí zobrazení</div>\r\n <div class=\"users-grid-header\">Akce</div>");
            // The roles render in this fixed order, so the grid groups users by role rather than
            // sorting them by name.
            BuildUserRows(builder, 10, admins, "Admin");
            BuildUserRows(builder, 30, powerusers, "PowerUser");
            BuildUserRows(builder, 50, users, "User");
            BuildUserRows(builder, 70, kiosks, "Kiosk");
            // Last grid row: spans all five columns and opens the add dialog when clicked.
            builder.OpenElement(90, "div");
            builder.AddAttribute(91, "style", "grid-column:1 / span 5;cursor:pointer;text-align:center;");
            builder.AddAttribute(92, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddUserShow));
            builder.AddContent(93, "Přidat uživatele");
            builder.CloseElement();
            builder.CloseElement();

            // The four modals are always in the tree and only shown or hidden through their
            // captured references. The footer lambdas run on every render, so disabled states such
            // as the password-length check follow the current field values.
            BuildModal(builder, 100, null, "color:red;", "Odstranění uživatele", BuildDeleteBody,
                footer => BuildFooter(footer, "Odstranit", Color.Danger, false, DeleteUser, () => modalDelete.Hide()),
                modal => modalDelete = modal);
            BuildModal(builder, 110, "login", null, "Vytvoření uživatele", BuildAddBody,
                footer => BuildFooter(footer, "Vytvořit uživatele", Color.Primary, CannotSave(true), CreateUser, () => modalAdd.Hide()),
                modal => modalAdd = modal);
            BuildModal(builder, 120, "login", null, "Úprava uživatele", BuildEditBody,
                footer => BuildFooter(footer, "Uložit uživatele", Color.Primary, CannotSave(false), SaveUser, () => modalEdit.Hide()),
                modal => modalEdit = modal);
            BuildModal(builder, 130, "login", null, "Změna hesla uživatele", BuildResetPasswordBody,
                footer => BuildFooter(footer, "Změnit heslo", Color.Primary, password.Length < 4, ChangePassword, () => modalResetPassword.Hide()),
                modal => modalResetPassword = modal);
        }

        /// <summary>
        /// Emits exactly five cells per user to match the five header cells of the grid. The loop
        /// reuses the same sequence numbers for every user, as Blazor expects inside a loop.
        /// </summary>
        private void BuildUserRows(RenderTreeBuilder builder, int seq, IList<IdentityUser> roleUsers, string roleName)
        {
            foreach (IdentityUser user in roleUsers)
            {
                builder.OpenElement(seq, "div");
                builder.AddContent(seq + 1, user.UserName);
                builder.CloseElement();
                builder.OpenElement(seq + 2, "div");
                builder.AddContent(seq + 3, roleName);
                builder.CloseElement();
                builder.OpenElement(seq + 4, "div");
                // The extension is fetched separately for the screensaver and startup cells, and
                // either lookup may return null, which both description methods handle.
                builder.AddContent(seq + 5, GetScreensaverDescription(userExtensionManager.GetUserExtension(user.Id, user.UserName)));
                builder.CloseElement();
                builder.OpenElement(seq + 6, "div");
                builder.AddContent(seq + 7, GetStartupDescription(userExtensionManager.GetUserExtension(user.Id, user.UserName)));
                builder.CloseElement();
                builder.OpenElement(seq + 8, "div");
                builder.OpenElement(seq + 9, "i");
                builder.AddAttribute(seq + 10, "class", "fas fa-key");
                // Since C# 5 each foreach iteration has its own user variable, so each icon's
                // handler selects the user of its own row.
                builder.AddAttribute(seq + 11, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () =>
                {
                    selectedUser = user;
                    ChangePasswordShow();
                }));
                builder.CloseElement();
                builder.OpenElement(seq + 12, "i");
                builder.AddAttribute(seq + 13, "class", "fas fa-user-edit");
                // Passes the row's role name so the edit dialog opens with the role this row was
                // listed under.
                builder.AddAttribute(seq + 14, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () =>
                {
                    selectedUser = user;
                    EditUserShow(roleName);
                }));
                builder.CloseElement();
                builder.OpenElement(seq + 15, "i");
                builder.AddAttribute(seq + 16, "class", "fas fa-trash-alt");
                builder.AddAttribute(seq + 17, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () =>
                {
                    selectedUser = user;
                    modalDelete.Show();
                }));
                builder.CloseElement();
                builder.CloseElement();
            }
        }

        /// <summary>
        /// Nests Modal, backdrop and centered ModalContent with header, body and footer. Each
        /// nested RenderFragment has its own builder, so its sequence numbers restart at 0.
        /// contentClass and titleStyle are optional and are only added when not null.
        /// </summary>
        private void BuildModal(RenderTreeBuilder builder, int seq, string contentClass, string titleStyle, string titleText, RenderFragment body, RenderFragment footer, Action<Modal> capture)
        {
            builder.OpenComponent<Modal>(seq);
            builder.AddAttribute(seq + 1, "ChildContent", (RenderFragment)(modalBuilder =>
            {
                modalBuilder.OpenComponent<ModalBackdrop>(0);
                modalBuilder.CloseComponent();
                modalBuilder.OpenComponent<ModalContent>(1);
                modalBuilder.AddAttribute(2, "IsCentered", true);
                if (contentClass != null)
                {
                    modalBuilder.AddAttribute(3, "Class", contentClass);
                }
                modalBuilder.AddAttribute(4, "ChildContent", (RenderFragment)(contentBuilder =>
                {
                    contentBuilder.OpenComponent<ModalHeader>(0);
                    contentBuilder.AddAttribute(1, "ChildContent", (RenderFragment)(headerBuilder =>
                    {
                        headerBuilder.OpenComponent<ModalTitle>(0);
                        if (titleStyle != null)
                        {
                            headerBuilder.AddAttribute(1, "Style", titleStyle);
                        }
                        headerBuilder.AddAttribute(2, "ChildContent", (RenderFragment)(titleBuilder => titleBuilder.AddContent(0, titleText)));
                        headerBuilder.CloseComponent();
                    }));
                    contentBuilder.CloseComponent();
                    contentBuilder.OpenComponent<ModalBody>(2);
                    contentBuilder.AddAttribute(3, "ChildContent", body);
                    contentBuilder.CloseComponent();
                    contentBuilder.OpenComponent<ModalFooter>(4);
                    contentBuilder.AddAttribute(5, "ChildContent", footer);
                    contentBuilder.CloseComponent();
                }));
                modalBuilder.CloseComponent();
            }));
            // Reference capture hands the Modal instance to the caller's callback, which stores it
            // in the matching field used by the Show and Hide calls.
            builder.AddComponentReferenceCapture(seq + 2, value => capture((Modal)value));
            builder.CloseComponent();
        }

        /// <summary>
        /// Confirm button followed by a fixed cancel button. Only the confirm button takes the
        /// disabled flag, so cancel always works.
        /// </summary>
        private void BuildFooter(RenderTreeBuilder builder, string confirmText, Color confirmColor, bool disabled, System.Action confirm, System.Action cancel)
        {
            builder.OpenComponent<Button>(0);
            builder.AddAttribute(1, "Disabled", disabled);
            builder.AddAttribute(2, "Color", confirmColor);
            builder.AddAttribute(3, "Clicked", EventCallback.Factory.Create(this, confirm));
            builder.AddAttribute(4, "ChildContent", (RenderFragment)(buttonBuilder => buttonBuilder.AddContent(0, confirmText)));
            builder.CloseComponent();
            builder.OpenComponent<Button>(5);
            builder.AddAttribute(6, "Color", Color.Secondary);
            builder.AddAttribute(7, "Clicked", EventCallback.Factory.Create(this, cancel));
            builder.AddAttribute(8, "ChildContent", (RenderFragment)(buttonBuilder => buttonBuilder.AddContent(0, "Storno")));
            builder.CloseComponent();
        }

        /// <summary>
        /// Guards against a null selection because the delete modal is rendered even before any row
        /// has been clicked.
        /// </summary>
        private void BuildDeleteBody(RenderTreeBuilder builder)
        {
            builder.OpenComponent<Text>(0);
            builder.AddAttribute(1, "Color", TextColor.Danger);
            builder.AddAttribute(2, "ChildContent", (RenderFragment)(textBuilder =>
            {
                textBuilder.AddContent(0, "Opravdu chcete odstranit užvatele '");
                textBuilder.AddContent(1, selectedUser != null ? selectedUser.UserName : "");
                textBuilder.AddContent(2, "'?");
            }));
            builder.CloseComponent();
        }

        private void BuildAddBody(RenderTreeBuilder builder)
        {
            BuildLoginNameField(builder, 0, false);
            // Enter calls CreateUser directly, so it does not check the footer button's disabled
            // state; CreateUser applies its own password-length check.
            BuildPasswordField(builder, 10, e =>
            {
                if (e.Key == "Enter")
                {
                    CreateUser();
                }
            });
            BuildRoleSelect(builder, 20);
            BuildStartupSelect(builder, 60);
            // Sequence 120 leaves room after BuildStartupSelect, which started at 60 and uses
            // offsets up to 53 (60 to 113).
            BuildButtonLayoutFields(builder, 120);
        }

        private void BuildEditBody(RenderTreeBuilder builder)
        {
            BuildLoginNameField(builder, 0, true);
            BuildRoleSelect(builder, 20);
            BuildStartupSelect(builder, 60);

            // The screensaver inputs use 123 to 134 and 140 to 151, and the default-timeout block
            // below uses 160 to 180, all after the startup select's range and before the layout
            // fields at 190.
            builder.OpenElement(120, "div");
            builder.AddAttribute(121, "style", "display:flex; flex-wrap:wrap;");
            builder.AddMarkupContent(122, "<h5>Spořič obrazovky</h5>\r\n    " + LineBreakMarkup);
            // Minimum 0 lets the screensaver start timeout be 0, which GetScreensaverDescription
            // treats as off. The switch interval below has a minimum of 1.
            BuildNumberInput(builder, 123, "Spustit za", "0", screenTimeout, value => screenTimeout = value);
            BuildNumberInput(builder, 140, "Přepínat za", "1", screenImageTimeout, value => screenImageTimeout = value);
            builder.AddMarkupContent(157, LineBreakMarkup);
            builder.CloseElement();

            builder.OpenElement(160, "div");
            builder.AddAttribute(161, "style", "display:flex; flex-wrap:wrap;");
            builder.AddMarkupContent(162, "<h5>Timeout na výchozí zobrazení</h5>\r\n    " + LineBreakMarkup);
            BuildNumberInput(builder, 163, "Přepínat za", "1", defaultTimeout, value => defaultTimeout = value);
            builder.AddMarkupContent(180, LineBreakMarkup);
            builder.CloseElement();

            BuildButtonLayoutFields(builder, 190);
        }

        private void BuildResetPasswordBody(RenderTreeBuilder builder)
        {
            BuildLoginNameField(builder, 0, true);
            // The Enter shortcut uses the same 4-character threshold as the footer's disabled
            // rule, so both routes into ChangePassword behave the same.
            BuildPasswordField(builder, 10, e =>
            {
                if (e.Key == "Enter" && password.Length > 3)
                {
                    ChangePassword();
                }
            });
        }

        private static void BuildFieldLabel(RenderTreeBuilder builder, int seq, string text)
        {
            builder.OpenComponent<FieldLabel>(seq);
            builder.AddAttribute(seq + 1, "ChildContent", (RenderFragment)(labelBuilder => labelBuilder.AddContent(0, text)));
            builder.CloseComponent();
        }

        /// <summary>
        /// Disabled in the edit and reset dialogs, where the name identifies an existing user. The
        /// placeholder is added only when the box is editable. Text, TextChanged and TextExpression
        /// together give two-way binding to loginName.
        /// </summary>
        private void BuildLoginNameField(RenderTreeBuilder builder, int seq, bool disabled)
        {
            builder.OpenComponent<Field>(seq);
            builder.AddAttribute(seq + 1, "ChildContent", (RenderFragment)(fieldBuilder =>
            {
                BuildFieldLabel(fieldBuilder, 0, "Přihlašovací jméno");
                fieldBuilder.OpenComponent<TextEdit>(2);
                if (disabled)
                {
                    fieldBuilder.AddAttribute(3, "Disabled", true);
                }
                else
                {
                    fieldBuilder.AddAttribute(4, "Placeholder", "Zadejte přihlašovací jméno...");
                }
                fieldBuilder.AddAttribute(5, "Text", loginName);
                fieldBuilder.AddAttribute(6, "TextChanged", EventCallback.Factory.Create<string>(this, value => loginName = value));
                fieldBuilder.AddAttribute(7, "TextExpression", (Expression<Func<string>>)(() => loginName));
                fieldBuilder.CloseComponent();
            }));
            builder.CloseComponent();
        }

        /// <summary>
        /// The Password role masks the input. The caller supplies the key handler, so each dialog
        /// decides what Enter does.
        /// </summary>
        private void BuildPasswordField(RenderTreeBuilder builder, int seq, Action<KeyboardEventArgs> onKeyDown)
        {
            builder.OpenComponent<Field>(seq);
            builder.AddAttribute(seq + 1, "ChildContent", (RenderFragment)(fieldBuilder =>
            {
                BuildFieldLabel(fieldBuilder, 0, "Heslo");
                fieldBuilder.OpenComponent<TextEdit>(2);
                fieldBuilder.AddAttribute(3, "Role", TextRole.Password);
                fieldBuilder.AddAttribute(4, "Placeholder", "Zadejte heslo...");
                fieldBuilder.AddAttribute(5, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, onKeyDown));
                fieldBuilder.AddAttribute(6, "Text", password);
                fieldBuilder.AddAttribute(7, "TextChanged", EventCallback.Factory.Create<string>(this, value => password = value));
                fieldBuilder.AddAttribute(8, "TextExpression", (Expression<Func<string>>)(() => password));
                fieldBuilder.CloseComponent();
                // The hint appears only after a failed CreateUser attempt and stays until a later
                // attempt passes the length check.
                if (lengthError)
                {
                    fieldBuilder.OpenComponent<Text>(9);
                    fieldBuilder.AddAttribute(10, "Color", TextColor.Danger);
                    fieldBuilder.AddAttribute(11, "Padding", Padding.Is1.FromLeft);
                    fieldBuilder.AddAttribute(12, "ChildContent", (RenderFragment)(textBuilder => textBuilder.AddContent(0, "Heslo musí mít alespoň 4 znaky.")));
                    fieldBuilder.CloseComponent();
                }
            }));
            builder.CloseComponent();
        }

        /// <summary>
        /// Opens a select with manual two-way binding: the value attribute shows the field,
        /// onchange writes the chosen value through setter, and SetUpdatesAttributeName tells the
        /// renderer that the event updates value. The select is left open; the caller must add
        /// options and then close it. It starts with a disabled empty option for "nothing chosen"
        /// and uses offsets 0 to 10.
        /// </summary>
        private void OpenSelect(RenderTreeBuilder builder, int seq, string name, string value, Action<string> setter)
        {
            builder.OpenElement(seq, "select");
            builder.AddAttribute(seq + 1, "class", "form-control");
            builder.AddAttribute(seq + 2, "name", name);
            builder.AddAttribute(seq + 3, "style", "width:300px; margin:10px;");
            builder.AddAttribute(seq + 4, "onselectionchange", EventCallback.Factory.Create<EventArgs>(this, StateHasChanged));
            builder.AddAttribute(seq + 5, "value", BindConverter.FormatValue(value));
            builder.AddAttribute(seq + 6, "onchange", EventCallback.Factory.CreateBinder(this, setter, value));
            builder.SetUpdatesAttributeName("value");
            builder.OpenElement(seq + 7, "option");
            builder.AddAttribute(seq + 8, "value");
            builder.AddAttribute(seq + 9, "disabled");
            builder.AddContent(seq + 10, "nevybráno");
            builder.CloseElement();
        }

        /// <summary>
        /// Each option takes three sequence numbers. Integer ids become attribute text, which is
        /// why startupObj holds the id as a string that GetStartupDescription parses back.
        /// </summary>
        private static void BuildOption(RenderTreeBuilder builder, int seq, object value, string text)
        {
            builder.OpenElement(seq, "option");
            builder.AddAttribute(seq + 1, "value", value);
            builder.AddContent(seq + 2, text);
            builder.CloseElement();
        }

        private void BuildRoleSelect(RenderTreeBuilder builder, int seq)
        {
            builder.OpenElement(seq, "div");
            builder.AddAttribute(seq + 1, "style", "display:flex; flex-wrap:wrap;");
            builder.AddMarkupContent(seq + 2, "<label for=\"page\" style=\"align-self:center; width:120px; margin:10px;\">Oprávnění</label>\r\n    ");
            // Offsets 3 to 13 belong to OpenSelect, so the options start at offset 14 and step by
            // 3.
            OpenSelect(builder, seq + 3, "page", role, value => role = value);
            BuildOption(builder, seq + 14, "Admin", "Admin");
            BuildOption(builder, seq + 17, "PowerUser", "PowerUser");
            BuildOption(builder, seq + 20, "User", "User");
            BuildOption(builder, seq + 23, "Kiosk", "Kiosk");
            // The first close ends the select left open by OpenSelect, and the second ends the
            // wrapping div.
            builder.CloseElement();
            builder.CloseElement();
        }

        private void BuildStartupSelect(RenderTreeBuilder builder, int seq)
        {
            builder.OpenElement(seq, "div");
            builder.AddAttribute(seq + 1, "style", "display:flex; flex-wrap:wrap;");
            builder.AddMarkupContent(seq + 2, "<h5>Výchozí zobrazení</h5>\r\n    " + LineBreakMarkup + "\r\n    <label for=\"page\" style=\"align-self:center; width:120px; margin:10px;\">Obrazovka</label>\r\n    ");
            OpenSelect(builder, seq + 3, "page", startupPage, value => startupPage = value);
            BuildOption(builder, seq + 14, "Floorplans-Groups", "Rozložení skupin");
            BuildOption(builder, seq + 17, "Floorplans-Nodes", "Rozložení prvků");
            BuildOption(builder, seq + 20, "Buttons", "Tlačítka");
            builder.CloseElement();
            // The object select appears only for the recognized pages, and its options depend on
            // the page. The two branches use separate sequence ranges (23 to 37 and 38 to 52) so
            // Blazor treats them as different structures when the page changes.
            if (startupPage == "Floorplans-Groups" || startupPage == "Floorplans-Nodes")
            {
                builder.AddMarkupContent(seq + 23, ObjectLabelMarkup);
                OpenSelect(builder, seq + 24, "obj", startupObj, value => startupObj = value);
                // Every option in the loop shares sequence seq + 35, as Blazor allows inside a
                // loop.
                foreach (Floorplan floorplan in controlPanel.Floorplans)
                {
                    BuildOption(builder, seq + 35, floorplan.Id, floorplan.Name);
                }
                builder.CloseElement();
            }
            else if (startupPage == "Buttons")
            {
                builder.AddMarkupContent(seq + 38, ObjectLabelMarkup);
                OpenSelect(builder, seq + 39, "obj", startupObj, value => startupObj = value);
                foreach (PushButtonPanel panel in controlPanel.ButtonPanels)
                {
                    BuildOption(builder, seq + 50, panel.Id, panel.Name);
                }
                builder.CloseElement();
            }
            // Offset 53 is the last one this method uses, so callers must leave at least 54
            // numbers free from seq.
            builder.AddMarkupContent(seq + 53, LineBreakMarkup);
            builder.CloseElement();
        }

        /// <summary>
        /// Binds on oninput, so the field is updated on each keystroke using invariant culture,
        /// while onchange only triggers a re-render. The method uses offsets 0 to 11.
        /// </summary>
        private void BuildNumberInput(RenderTreeBuilder builder, int seq, string label, string min, int value, Action<int> setter)
        {
            builder.OpenElement(seq, "label");
            builder.AddAttribute(seq + 1, "style", "align-self:center; width:120px; margin:10px;");
            builder.AddContent(seq + 2, label);
            builder.CloseElement();
            builder.OpenElement(seq + 3, "input");
            builder.AddAttribute(seq + 4, "class", "form-control");
            builder.AddAttribute(seq + 5, "style", "width:300px; margin:10px;");
            builder.AddAttribute(seq + 6, "type", "number");
            builder.AddAttribute(seq + 7, "min", min);
            builder.AddAttribute(seq + 8, "max", int.MaxValue);
            builder.AddAttribute(seq + 9, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, StateHasChanged));
            builder.AddAttribute(seq + 10, "value", BindConverter.FormatValue(value, CultureInfo.InvariantCulture));
            builder.AddAttribute(seq + 11, "oninput", EventCallback.Factory.CreateBinder(this, setter, value, CultureInfo.InvariantCulture));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
        }

        /// <summary>
        /// The column count uses a numeric edit bound through Value, ValueChanged and
        /// ValueExpression. The two centering switches follow at seq + 2 and seq + 4, so the method
        /// uses offsets 0 to 5.
        /// </summary>
        private void BuildButtonLayoutFields(RenderTreeBuilder builder, int seq)
        {
            builder.OpenComponent<Field>(seq);
            builder.AddAttribute(seq + 1, "ChildContent", (RenderFragment)(fieldBuilder =>
            {
                BuildFieldLabel(fieldBuilder, 0, "Počet sloupců tlačítek");
                fieldBuilder.OpenComponent<NumericEdit<int>>(2);
                fieldBuilder.AddAttribute(3, "Value", columns);
                fieldBuilder.AddAttribute(4, "ValueChanged", EventCallback.Factory.Create<int>(this, value => columns = value));
                fieldBuilder.AddAttribute(5, "ValueExpression", (Expression<Func<int>>)(() => columns));
                fieldBuilder.CloseComponent();
            }));
            builder.CloseComponent();
            BuildSwitchField(builder, seq + 2, "Centrovat tlačítka vertikálně", verticalCenter, value => verticalCenter = value);
            BuildSwitchField(builder, seq + 4, "Centrovat tlačítka horizontálně", horizontalCenter, value => horizontalCenter = value);
        }

        /// <summary>
        /// Binds only through Checked and CheckedChanged; the setter writes the chosen state back
        /// to the field that BuildButtonLayoutFields passes in.
        /// </summary>
        private void BuildSwitchField(RenderTreeBuilder builder, int seq, string label, bool value, Action<bool> setter)
        {
            builder.OpenComponent<Field>(seq);
            builder.AddAttribute(seq + 1, "ChildContent", (RenderFragment)(fieldBuilder =>
            {
                BuildFieldLabel(fieldBuilder, 0, label);
                fieldBuilder.OpenComponent<Blazorise.Bootstrap.Switch<bool>>(2);
                fieldBuilder.AddAttribute(3, "Checked", value);
                fieldBuilder.AddAttribute(4, "CheckedChanged", EventCallback.Factory.Create<bool>(this, setter));
                fieldBuilder.CloseComponent();
            }));
            builder.CloseComponent();
        }
    }
}
