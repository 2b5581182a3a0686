/*
 * Lists the identity users in a grid and lets an administrator create, re-role, configure, switch
 * screen savers for, change passwords of and delete them. GetUsers queries the user manager once
 * per role, merges the four results into allUsers and sorts them; GetRole later works out a row's
 * role from those same cached lists. The grid, the four NewModal dialogs, the password dialog and
 * the screen-saver manager are all built in BuildRenderTree, and each dialog's reference is
 * captured there, so the Show methods only work after the first render. Every dialog reads and
 * writes one shared set of form fields. Each Show method fills these fields before opening its
 * dialog, and the Create or Save method reads them back and then reloads the list.
 */
using JBlazor;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Identity;
using NLog;
using Ralrorex.Core;
using Ralrorex.GUI.Panels.Settings;
using Ralrorex.GUI.Shared;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using IdentityUser = JBlazor.IdentityUser;
using Action = System.Action;

namespace Ralrorex.GUI.Panels.Users
{
    /// <summary>
    /// Razor component written by hand against RenderTreeBuilder. It also subscribes to the panel's
    /// language change for as long as it lives.
    /// </summary>
    public class Users : ComponentBase, IDisposable
    {
        /// <summary>
        /// Users in the "Admin" role, as returned by the last GetUsers call. GetRole checks this
        /// list first.
        /// </summary>
        private IList<IdentityUser> admins;
        private IList<IdentityUser> powerusers;
        private IList<IdentityUser> users;
        private IList<IdentityUser> kiosks;
        /// <summary>
        /// Starts out empty so that the render before OnInitializedAsync finishes shows neither the
        /// header nor any rows.
        /// </summary>
        private List<IdentityUser> allUsers = new List<IdentityUser>();
        public Users() : base()
        {

        }

        /// <summary>
        /// Builds the grid first and then every dialog as a sibling. The sequence numbers are
        /// constants tied to source position, which lets the Blazor diff match frames between
        /// renders, so they must not be computed or reordered.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // Looks each text id up in the panel's current language on every render, so a
            // re-render after a language change shows the new strings.
            string Text(int id) => guiTextManager.GetTextFirstUpper(id, controlPanel.Settings.Language);

            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "users");
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "users-grid");
            // The header is written only when there is at least one user. It has eight cells, the
            // same count as each row: four labels, three empty divs above the edit, extension and
            // delete buttons, and one label above the switch.
            if (allUsers.Count > 0)
            {
                builder.OpenElement(4, "div");
                builder.AddAttribute(5, "class", "label-cell");
                // Clicking this header sorts by user name (column 0). Clicking the same header
                // again reverses the direction; see Order.
                builder.AddAttribute(6, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Order(0)));
                builder.AddContent(7, Text(341));
                builder.CloseElement();
                builder.OpenElement(9, "div");
                builder.AddAttribute(10, "class", "label-cell");
                // Clicking this header sorts by the role string from GetRole (column 1), which is
                // also the default sort column.
                builder.AddAttribute(11, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Order(1)));
                builder.AddContent(12, Text(297));
                builder.CloseElement();
                builder.OpenElement(14, "div");
                builder.AddAttribute(15, "class", "label-cell");
                builder.AddContent(16, Text(271));
                builder.CloseElement();
                builder.OpenElement(18, "div");
                builder.AddAttribute(19, "class", "label-cell");
                builder.AddContent(20, Text(17));
                builder.CloseElement();
                builder.AddMarkupContent(21, "<div></div><div></div><div></div>");
                builder.OpenElement(22, "div");
                builder.AddAttribute(23, "class", "label-cell");
                builder.AddContent(24, Text(342));
                builder.CloseElement();
            }
            // Each user adds eight grid cells: name, role, startup description, four icon buttons
            // and the screen-saver switch. The CSS grid wraps them into rows.
            foreach (IdentityUser user in allUsers)
            {
                builder.OpenElement(25, "div");
                builder.AddAttribute(26, "class", "info-cell");
                builder.AddContent(27, user.UserName);
                builder.CloseElement();
                builder.OpenElement(29, "div");
                builder.AddAttribute(30, "class", "info-cell");
                builder.AddContent(31, GetRole(user));
                builder.CloseElement();
                builder.OpenElement(33, "div");
                builder.AddAttribute(34, "class", "info-cell");
                // Looks up the extension by both id and user name. A null result leaves the cell
                // as an empty string.
                builder.AddContent(35, GetStartupDescription(userExtensionManager.GetUserExtension(user.Id, user.UserName)));
                builder.CloseElement();
                builder.OpenElement(37, "div");
                builder.AddAttribute(38, "class", "button-cell");
                // The lambda captures this row's user, so each button acts on its own row and not
                // on selectedUser.
                builder.AddAttribute(39, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => modalChangePassword.Show(user)));
                builder.AddMarkupContent(40, "<div class=\"ralrorex-icon\">v</div>");
                builder.CloseElement();
                builder.OpenElement(42, "div");
                builder.AddAttribute(43, "class", "button-cell");
                builder.AddAttribute(44, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ShowEditUser(user)));
                builder.AddMarkupContent(45, "<div class=\"ralrorex-icon\" style=\"font-size: 3rem; margin-top: 0.3rem;\">j</div>");
                builder.CloseElement();
                builder.OpenElement(47, "div");
                builder.AddAttribute(48, "class", "button-cell");
                builder.AddAttribute(49, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ShowEditUserExtension(user)));
                builder.AddMarkupContent(50, "<div class=\"ralrorex-icon\" style=\"font-size: 3rem; margin-top: 0.3rem;\">h</div>");
                builder.CloseElement();
                builder.OpenElement(52, "div");
                builder.AddAttribute(53, "class", "button-cell");
                builder.AddAttribute(54, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ShowDeleteUser(user)));
                builder.AddMarkupContent(55, "<div class=\"ralrorex-icon\">x</div>");
                builder.CloseElement();
                builder.OpenElement(57, "div");
                builder.OpenComponent<NewSwitch>(58);
                // Shows the stored ScreenON flag, or false when the user has no extension.
                builder.AddAttribute(59, "Value", GetScreenSaverState(userExtensionManager.GetUserExtension(user.Id, user.UserName)));
                // Saves right away on toggle and fetches the extension again at that moment,
                // without using the edit dialog's form fields.
                builder.AddAttribute(60, "ValueChanged", new Action<bool>(value => SetScreenSaverState(userExtensionManager.GetUserExtension(user.Id, user.UserName), value)));
                builder.CloseComponent();
                builder.CloseElement();
            }
            builder.OpenElement(61, "div");
            builder.AddAttribute(62, "class", "add-button");
            builder.OpenComponent<NewButton>(63);
            // Opens the create dialog after ShowCreateUser has reset the shared form fields.
            builder.AddAttribute(64, "OnClick", new Action(ShowCreateUser));
            builder.AddAttribute(65, "ChildContent", (RenderFragment)(button => button.AddContent(66, Text(341))));
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            // The password dialog keeps its own state and is only handed the user in the row's
            // click handler.
            builder.OpenComponent<Ralrorex.Components.ChangePasswordModal>(68);
            // Reference captures run after rendering, so modalChangePassword is null until the
            // first render completes.
            builder.AddComponentReferenceCapture(69, value => modalChangePassword = (Ralrorex.Components.ChangePasswordModal)value);
            builder.CloseComponent();

            // add user
            builder.OpenComponent<NewModal>(71);
            builder.AddAttribute(72, "Size", NewModal.ModalSize.Small);
            builder.AddAttribute(73, "ChildContent", (RenderFragment)(modal =>
            {
                // Heading of the create dialog with a close cross. Closing only hides the dialog,
                // and the typed values stay in the shared fields until ShowCreateUser resets them.
                modal.OpenElement(74, "div");
                modal.AddAttribute(75, "class", "_new-modal-heading");
                modal.OpenElement(76, "div");
                modal.AddContent(77, Text(300));
                modal.CloseElement();
                modal.OpenElement(78, "div");
                modal.AddAttribute(79, "class", "storno");
                modal.AddAttribute(80, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => modalAddUser.Hide()));
                modal.AddMarkupContent(81, "×");
                modal.CloseElement();
                modal.CloseElement();
                modal.OpenElement(83, "div");
                modal.AddAttribute(84, "class", "_new-form-wrapper");
                modal.OpenElement(85, "div");
                modal.AddAttribute(86, "class", "_new-form-label");
                modal.AddContent(87, Text(168));
                modal.CloseElement();
                modal.OpenComponent<NewInputText>(89);
                modal.AddAttribute(90, "Value", userName);
                // Each keystroke or change stores the name and re-renders, so CanCreate is
                // evaluated again for the Create button.
                modal.AddAttribute(91, "OnChange", new Action<string>(value =>
                {
                    userName = value;
                    StateHasChanged();
                }));
                modal.CloseComponent();
                modal.OpenElement(93, "div");
                modal.AddAttribute(94, "class", "_new-form-label");
                modal.AddContent(95, Text(170));
                modal.CloseElement();
                modal.OpenComponent<NewInputText>(97);
                modal.AddAttribute(98, "IsPassword", true);
                modal.AddAttribute(99, "Value", userPassword);
                // The password stays only in this field until CreateUser passes it to the user
                // manager.
                modal.AddAttribute(100, "OnChange", new Action<string>(value =>
                {
                    userPassword = value;
                    StateHasChanged();
                }));
                modal.CloseComponent();
                modal.OpenElement(102, "div");
                modal.AddAttribute(103, "class", "_new-form-label");
                modal.AddContent(104, Text(297));
                modal.CloseElement();
                modal.OpenComponent<NewSelect<string>>(106);
                modal.AddAttribute(107, "Items", roles);
                modal.AddAttribute(108, "SelectedItem", userRole);
                modal.AddAttribute(109, "GetItemLabel", new Func<string, string>(item => item));
                // No re-render is needed here because CanCreate does not depend on the role.
                modal.AddAttribute(110, "SelectionChanged", new Action<string>(value => userRole = value));
                modal.CloseComponent();
                modal.CloseElement();
                modal.OpenElement(112, "div");
                modal.AddAttribute(113, "class", "_new-modal-buttons");
                modal.OpenComponent<NewButton>(114);
                // Create stays disabled until both name and password are longer than three
                // characters.
                modal.AddAttribute(115, "Disabled", !CanCreate());
                modal.AddAttribute(116, "Type", NewButton.Style.Blue);
                modal.AddAttribute(117, "OnClick", new Action(CreateUser));
                modal.AddAttribute(118, "ChildContent", (RenderFragment)(button => button.AddContent(119, Text(301))));
                modal.CloseComponent();
                modal.OpenComponent<NewButton>(121);
                modal.AddAttribute(122, "Type", NewButton.Style.Gray);
                modal.AddAttribute(123, "OnClick", new Action(() => modalAddUser.Hide()));
                modal.AddAttribute(124, "ChildContent", (RenderFragment)(button => button.AddContent(125, Text(4))));
                modal.CloseComponent();
                modal.CloseElement();
            }));
            builder.AddComponentReferenceCapture(126, value => modalAddUser = (NewModal)value);
            builder.CloseComponent();

            // edit user
            builder.OpenComponent<NewModal>(128);
            builder.AddAttribute(129, "Size", NewModal.ModalSize.Small);
            builder.AddAttribute(130, "ChildContent", (RenderFragment)(modal =>
            {
                // The edit dialog changes only the role. The name input below is disabled and only
                // displays selectedUser's name.
                modal.OpenElement(131, "div");
                modal.AddAttribute(132, "class", "_new-modal-heading");
                modal.OpenElement(133, "div");
                modal.AddContent(134, Text(302));
                modal.CloseElement();
                modal.OpenElement(135, "div");
                modal.AddAttribute(136, "class", "storno");
                modal.AddAttribute(137, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => modalEditUser.Hide()));
                modal.AddMarkupContent(138, "×");
                modal.CloseElement();
                modal.CloseElement();
                modal.OpenElement(140, "div");
                modal.AddAttribute(141, "class", "_new-form-wrapper");
                modal.OpenElement(142, "div");
                modal.AddAttribute(143, "class", "_new-form-label");
                modal.AddContent(144, Text(168));
                modal.CloseElement();
                modal.OpenComponent<NewInputText>(146);
                modal.AddAttribute(147, "Disabled", true);
                modal.AddAttribute(148, "Value", userName);
                modal.AddAttribute(149, "OnChange", new Action<string>(value =>
                {
                    userName = value;
                    StateHasChanged();
                }));
                modal.CloseComponent();
                modal.OpenElement(151, "div");
                modal.AddAttribute(152, "class", "_new-form-label");
                modal.AddContent(153, Text(297));
                modal.CloseElement();
                modal.OpenComponent<NewSelect<string>>(155);
                modal.AddAttribute(156, "Items", roles);
                modal.AddAttribute(157, "SelectedItem", userRole);
                modal.AddAttribute(158, "GetItemLabel", new Func<string, string>(item => item));
                // Re-renders so that NeedSaveUser runs again and Save becomes enabled only when
                // the chosen role differs from the current one.
                modal.AddAttribute(159, "SelectionChanged", new Action<string>(value =>
                {
                    userRole = value;
                    StateHasChanged();
                }));
                modal.CloseComponent();
                modal.CloseElement();
                modal.OpenElement(161, "div");
                modal.AddAttribute(162, "class", "_new-modal-buttons");
                modal.OpenComponent<NewButton>(163);
                // Disabled while no user is selected or while the role still matches what GetRole
                // reports.
                modal.AddAttribute(164, "Disabled", !NeedSaveUser());
                modal.AddAttribute(165, "Type", NewButton.Style.Blue);
                modal.AddAttribute(166, "OnClick", new Action(SaveUser));
                modal.AddAttribute(167, "ChildContent", (RenderFragment)(button => button.AddContent(168, Text(303))));
                modal.CloseComponent();
                modal.OpenComponent<NewButton>(170);
                modal.AddAttribute(171, "Type", NewButton.Style.Gray);
                modal.AddAttribute(172, "OnClick", new Action(() => modalEditUser.Hide()));
                modal.AddAttribute(173, "ChildContent", (RenderFragment)(button => button.AddContent(174, Text(4))));
                modal.CloseComponent();
                modal.CloseElement();
            }));
            builder.AddComponentReferenceCapture(175, value => modalEditUser = (NewModal)value);
            builder.CloseComponent();

            // edit user extension
            builder.OpenComponent<NewModal>(177);
            builder.AddAttribute(178, "Size", NewModal.ModalSize.Medium);
            builder.AddAttribute(179, "ChildContent", (RenderFragment)(modal =>
            {
                modal.OpenElement(180, "div");
                modal.AddAttribute(181, "class", "_new-modal-heading");
                modal.OpenElement(182, "div");
                // The heading puts the selected user's name in bold next to the title text.
                modal.AddContent(183, Text(302));
                modal.AddContent(184, " ");
                modal.OpenElement(185, "b");
                modal.AddContent(186, userName);
                modal.CloseElement();
                modal.CloseElement();
                modal.OpenElement(187, "div");
                modal.AddAttribute(188, "class", "storno");
                modal.AddAttribute(189, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => modalEditUserExtension.Hide()));
                modal.AddMarkupContent(190, "×");
                modal.CloseElement();
                modal.CloseElement();

                modal.OpenElement(192, "div");
                modal.AddAttribute(193, "class", "_new-form-wrapper");
                modal.OpenElement(194, "div");
                modal.AddAttribute(195, "class", "_new-form-label-group");
                modal.AddContent(196, Text(271));
                modal.CloseElement();
                modal.CloseElement();

                modal.OpenElement(198, "div");
                modal.AddAttribute(199, "class", "_new-form-wrapper-col3 last-min");
                modal.OpenElement(200, "div");
                modal.AddAttribute(201, "class", "_new-form-label");
                modal.AddContent(202, Text(273));
                modal.CloseElement();
                // The object column label changes with the page type. Any page string that
                // contains "Floorplan" gets one label, and every other page, including the empty
                // one, gets the other.
                if (userStartupPage.Contains("Floorplan"))
                {
                    modal.OpenElement(203, "div");
                    modal.AddAttribute(204, "class", "_new-form-label");
                    modal.AddContent(205, Text(190));
                    modal.CloseElement();
                }
                else
                {
                    modal.OpenElement(206, "div");
                    modal.AddAttribute(207, "class", "_new-form-label");
                    modal.AddContent(208, Text(336));
                    modal.CloseElement();
                }
                modal.AddMarkupContent(209, "<div class=\"_new-form-label\">Timeout</div>");
                modal.OpenElement(210, "div");
                modal.AddAttribute(211, "class", "_new-form-select");
                modal.OpenComponent<NewSelect<string>>(212);
                modal.AddAttribute(213, "SelectedItem", userStartupPage);
                modal.AddAttribute(214, "Items", pages);
                modal.AddAttribute(215, "GetItemLabel", new Func<string, string>(GetPageText));
                // A new page type means a different set of objects, so the object list is rebuilt
                // from the matching collection before re-rendering.
                modal.AddAttribute(216, "SelectionChanged", new Action<string>(value =>
                {
                    userStartupPage = value;
                    objects = LoadObjects();
                    StateHasChanged();
                }));
                modal.CloseComponent();
                modal.CloseElement();
                modal.OpenElement(218, "div");
                modal.AddAttribute(219, "class", "_new-form-select");
                modal.OpenComponent<NewSelect<string>>(220);
                modal.AddAttribute(221, "SelectedItem", userStartupObj);
                // Ids of floorplans or button panels as strings, with "" first, and GetObjName
                // turns each one into its display name.
                modal.AddAttribute(222, "Items", objects);
                modal.AddAttribute(223, "GetItemLabel", new Func<string, string>(GetObjName));
                modal.AddAttribute(224, "SelectionChanged", new Action<string>(value =>
                {
                    userStartupObj = value;
                    StateHasChanged();
                }));
                modal.CloseComponent();
                modal.CloseElement();
                modal.OpenElement(226, "div");
                modal.AddAttribute(227, "class", "_new-form-numeric");
                modal.OpenComponent<NewInputNumber>(228);
                // The default timeout cannot go below 1, while the two screen-saver timeouts below
                // accept 0.
                modal.AddAttribute(229, "Min", 1);
                modal.AddAttribute(230, "Max", int.MaxValue);
                modal.AddAttribute(231, "Value", userDefaultTimeout);
                modal.AddAttribute(232, "ValueChanged", EventCallback.Factory.Create<int>(this, (int value) =>
                {
                    userDefaultTimeout = value;
                    StateHasChanged();
                }));
                modal.CloseComponent();
                modal.CloseElement();
                modal.CloseElement();

                // screen saver
                modal.OpenElement(234, "div");
                modal.AddAttribute(235, "class", "_new-form-wrapper");
                modal.AddMarkupContent(236, "<div class=\"_new-form-label-group\"><hr></div>");
                modal.OpenElement(237, "div");
                modal.AddAttribute(238, "class", "_new-form-label-group");
                modal.AddContent(239, Text(342));
                modal.CloseElement();
                modal.CloseElement();

                modal.OpenElement(241, "div");
                modal.AddAttribute(242, "class", "_new-form-wrapper-col3");
                modal.OpenElement(243, "div");
                modal.AddAttribute(244, "class", "_new-form-label");
                modal.AddContent(245, Text(343));
                modal.CloseElement();
                modal.OpenElement(247, "div");
                modal.AddAttribute(248, "class", "_new-form-label");
                modal.AddContent(249, Text(344));
                modal.CloseElement();
                modal.OpenElement(251, "div");
                modal.AddAttribute(252, "class", "_new-form-label");
                modal.AddContent(253, Text(338));
                modal.CloseElement();
                modal.OpenElement(255, "div");
                modal.AddAttribute(256, "class", "_new-form-numeric");
                modal.OpenComponent<NewInputNumber>(257);
                modal.AddAttribute(258, "Min", 0);
                modal.AddAttribute(259, "Max", int.MaxValue);
                modal.AddAttribute(260, "Value", userScreenTimout);
                modal.AddAttribute(261, "ValueChanged", EventCallback.Factory.Create<int>(this, (int value) =>
                {
                    userScreenTimout = value;
                    StateHasChanged();
                }));
                modal.CloseComponent();
                modal.CloseElement();
                modal.OpenElement(263, "div");
                modal.AddAttribute(264, "class", "_new-form-numeric");
                modal.OpenComponent<NewInputNumber>(265);
                modal.AddAttribute(266, "Min", 0);
                modal.AddAttribute(267, "Max", int.MaxValue);
                modal.AddAttribute(268, "Value", userScreenImageTimeout);
                modal.AddAttribute(269, "ValueChanged", EventCallback.Factory.Create<int>(this, (int value) =>
                {
                    userScreenImageTimeout = value;
                    StateHasChanged();
                }));
                modal.CloseComponent();
                modal.CloseElement();
                modal.OpenElement(271, "div");
                modal.AddAttribute(272, "class", "_new-form-text");
                modal.OpenComponent<NewButton>(273);
                modal.AddAttribute(274, "Type", NewButton.Style.Blue);
                // Opens the screen-saver file picker for the selected user. Its result comes back
                // through ScreenSaverManager_OnFinish.
                modal.AddAttribute(275, "OnClick", new Action(ShowScreenSaverManager));
                modal.AddAttribute(276, "ChildContent", (RenderFragment)(button => button.AddContent(277, Text(345))));
                modal.CloseComponent();
                modal.CloseElement();
                modal.CloseElement();

                // push buttons
                modal.OpenElement(279, "div");
                modal.AddAttribute(280, "class", "_new-form-wrapper");
                modal.AddMarkupContent(281, "<div class=\"_new-form-label-group\"><hr></div>");
                modal.OpenElement(282, "div");
                modal.AddAttribute(283, "class", "_new-form-label-group");
                modal.AddContent(284, Text(176));
                modal.CloseElement();
                modal.CloseElement();

                modal.OpenElement(286, "div");
                modal.AddAttribute(287, "class", "_new-form-wrapper-col3");
                modal.OpenElement(288, "div");
                modal.AddAttribute(289, "class", "_new-form-label");
                modal.AddContent(290, Text(212));
                modal.CloseElement();
                modal.OpenElement(292, "div");
                modal.AddAttribute(293, "class", "_new-form-label");
                modal.AddContent(294, Text(346));
                modal.CloseElement();
                modal.OpenElement(296, "div");
                modal.AddAttribute(297, "class", "_new-form-label");
                modal.AddContent(298, Text(347));
                modal.CloseElement();
                modal.OpenElement(300, "div");
                modal.AddAttribute(301, "class", "_new-form-numeric");
                // The column count is at least 1.
                modal.OpenComponent<NewInputNumber>(302);
                modal.AddAttribute(303, "Min", 1);
                modal.AddAttribute(304, "Max", int.MaxValue);
                modal.AddAttribute(305, "Value", userPushButtonColumnsCount);
                modal.AddAttribute(306, "ValueChanged", EventCallback.Factory.Create<int>(this, (int value) =>
                {
                    userPushButtonColumnsCount = value;
                    StateHasChanged();
                }));
                modal.CloseComponent();
                modal.CloseElement();
                modal.OpenElement(308, "div");
                modal.AddAttribute(309, "class", "_new-form-text center-content");
                modal.OpenComponent<NewSwitch>(310);
                modal.AddAttribute(311, "Value", userPushButtonHorizontalCenter);
                // The two centering switches only change the form fields. They are stored when the
                // extension is saved.
                modal.AddAttribute(312, "ValueChanged", new Action<bool>(value =>
                {
                    userPushButtonHorizontalCenter = value;
                    StateHasChanged();
                }));
                modal.CloseComponent();
                modal.CloseElement();
                modal.OpenElement(314, "div");
                modal.AddAttribute(315, "class", "_new-form-text center-content");
                modal.OpenComponent<NewSwitch>(316);
                modal.AddAttribute(317, "Value", userPushButtonVerticalCenter);
                modal.AddAttribute(318, "ValueChanged", new Action<bool>(value =>
                {
                    userPushButtonVerticalCenter = value;
                    StateHasChanged();
                }));
                modal.CloseComponent();
                modal.CloseElement();
                modal.CloseElement();

                modal.OpenElement(320, "div");
                modal.AddAttribute(321, "class", "_new-modal-buttons");
                modal.OpenComponent<NewButton>(322);
                // Save is enabled only when at least one form field differs from the stored
                // extension; see NeedSaveUserExtension.
                modal.AddAttribute(323, "Disabled", !NeedSaveUserExtension());
                modal.AddAttribute(324, "Type", NewButton.Style.Blue);
                modal.AddAttribute(325, "OnClick", new Action(SaveUserExtension));
                modal.AddAttribute(326, "ChildContent", (RenderFragment)(button => button.AddContent(327, Text(303))));
                modal.CloseComponent();
                modal.OpenComponent<NewButton>(329);
                modal.AddAttribute(330, "Type", NewButton.Style.Gray);
                modal.AddAttribute(331, "OnClick", new Action(() => modalEditUserExtension.Hide()));
                modal.AddAttribute(332, "ChildContent", (RenderFragment)(button => button.AddContent(333, Text(4))));
                modal.CloseComponent();
                modal.CloseElement();
            }));
            builder.AddComponentReferenceCapture(334, value => modalEditUserExtension = (NewModal)value);
            builder.CloseComponent();

            // delete user
            builder.OpenComponent<NewModal>(336);
            builder.AddAttribute(337, "Size", NewModal.ModalSize.Small);
            builder.AddAttribute(338, "ChildContent", (RenderFragment)(modal =>
            {
                modal.OpenElement(339, "div");
                modal.AddAttribute(340, "class", "_new-modal-heading");
                modal.OpenElement(341, "div");
                modal.AddContent(342, Text(298));
                modal.CloseElement();
                modal.OpenElement(343, "div");
                modal.AddAttribute(344, "class", "storno");
                modal.AddAttribute(345, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => modalDeleteUser.Hide()));
                modal.AddMarkupContent(346, "×");
                modal.CloseElement();
                modal.CloseElement();
                modal.OpenElement(348, "div");
                modal.AddAttribute(349, "class", "_new-form-wrapper");
                modal.OpenElement(350, "div");
                modal.AddAttribute(351, "class", "text");
                // The text is followed by the selected user's name in bold, which ShowDeleteUser
                // sets beforehand.
                modal.AddContent(352, Text(299));
                modal.AddContent(353, " ");
                modal.OpenElement(354, "b");
                modal.AddContent(355, userName);
                modal.CloseElement();
                modal.CloseElement();
                modal.CloseElement();
                modal.OpenElement(357, "div");
                modal.AddAttribute(358, "class", "_new-modal-buttons");
                modal.OpenComponent<NewButton>(359);
                modal.AddAttribute(360, "Type", NewButton.Style.Red);
                // Deletion runs only after this confirmation. The row's delete icon only opens
                // this dialog.
                modal.AddAttribute(361, "OnClick", new Action(DeleteUser));
                modal.AddAttribute(362, "ChildContent", (RenderFragment)(button => button.AddContent(363, Text(29))));
                modal.CloseComponent();
                modal.OpenComponent<NewButton>(365);
                modal.AddAttribute(366, "Type", NewButton.Style.Gray);
                modal.AddAttribute(367, "OnClick", new Action(() => modalDeleteUser.Hide()));
                modal.AddAttribute(368, "ChildContent", (RenderFragment)(button => button.AddContent(369, Text(4))));
                modal.CloseComponent();
                modal.CloseElement();
            }));
            builder.AddComponentReferenceCapture(370, value => modalDeleteUser = (NewModal)value);
            builder.CloseComponent();

            builder.OpenComponent<SettingScreenSaverManager>(372);
            // The manager reports the chosen files through this callback instead of through a
            // bound parameter.
            builder.AddAttribute(373, "OnFinish", new Action<string>(ScreenSaverManager_OnFinish));
            builder.AddComponentReferenceCapture(374, value => modalScreeSaverManager = (SettingScreenSaverManager)value);
            builder.CloseComponent();
        }

        /// <summary>
        /// The subscription is removed in Dispose, so the settings object does not keep calling
        /// back into a disposed component.
        /// </summary>
        protected override void OnInitialized()
        {
            controlPanel.Settings.LanguageChanged += Settings_LanguageChanged;
        }

        /// <summary>
        /// Blazor renders once while this await is pending, which is why allUsers starts out empty.
        /// </summary>
        protected async override Task OnInitializedAsync()
        {
            await GetUsers();
        }

        /// <summary>
        /// Runs one role query per role, in the fixed order Admin, PowerUser, User, Kiosk, and
        /// rebuilds allUsers from scratch. A user who holds two of these roles would be added once
        /// from each list.
        /// </summary>
        private async Task GetUsers()
        {
            admins = await userManager.GetUsersInRoleAsync("Admin");
            powerusers = await userManager.GetUsersInRoleAsync("PowerUser");
            users = await userManager.GetUsersInRoleAsync("User");
            kiosks = await userManager.GetUsersInRoleAsync("Kiosk");
            allUsers = new List<IdentityUser>();
            allUsers.AddRange(admins);
            allUsers.AddRange(powerusers);
            allUsers.AddRange(users);
            allUsers.AddRange(kiosks);
            // Sorts with the current orderColumn and desc, so a reload after create, edit or
            // delete keeps the order the user chose.
            allUsers.Sort((u1, u2) => UsersComparer(u1, u2, orderColumn, desc));
            StateHasChanged();
        }

        /// <summary>
        /// Compares by user name when column is 0 and by GetRole text for any other value. Swapping
        /// the arguments gives descending order; for example, "anna" sorts before "bob" ascending
        /// and after it when desc is true.
        /// </summary>
        private int UsersComparer(IdentityUser user1, IdentityUser user2, int column, bool desc)
        {
            if (column == 0)
            {
                if (desc)
                    return user2.UserName.CompareTo(user1.UserName);
                return user1.UserName.CompareTo(user2.UserName);
            }
            else
            {
                if (desc)
                    return GetRole(user2).CompareTo(GetRole(user1));
                return GetRole(user1).CompareTo(GetRole(user2));
            }
        }

        /// <summary>
        /// Starts at 1, so the first load is sorted by role text ascending.
        /// </summary>
        private int orderColumn = 1;
        private bool desc;

        /// <summary>
        /// Clicking the current column flips the direction, and clicking another column selects it
        /// ascending. For example, from the start state (1, false) a click on column 1 gives (1,
        /// true), and a later click on column 0 gives (0, false).
        /// </summary>
        private void Order(int column)
        {
            if (column == orderColumn)
                desc = !desc;
            else
            {
                orderColumn = column;
                desc = false;
            }
            allUsers.Sort((u1, u2) => UsersComparer(u1, u2, orderColumn, desc));
            StateHasChanged();
        }

        /// <summary>
        /// Checks the cached role lists in a fixed order, so the first list that contains the user
        /// decides. "ERROR" is returned when none does.
        /// </summary>
        private string GetRole(IdentityUser user)
        {
            if (admins.Contains(user))
                return "Admin";
            if (powerusers.Contains(user))
                return "PowerUser";
            if (users.Contains(user))
                return "User";
            if (kiosks.Contains(user))
                return "Kiosk";
            return "ERROR";
        }

        /// <summary>
        /// Builds the text for the row's startup column from the extension's page and object.
        /// </summary>
        private string GetStartupDescription(UserExtension userExtension)
        {
            if (userExtension != null)
            {
                int objId = -1;
                // When parsing fails, TryParse sets objId to 0, so the lookups below then search
                // for id 0.
                int.TryParse(userExtension.StartupObj, out objId);

                // For example, page "Buttons" with StartupObj "7" gives the page text, " => " and
                // the name of button panel 7. If no panel with that id exists, only the page text
                // is returned. Any page not listed here gives "".
                switch (userExtension.StartupPage)
                {
                    case ("Floorplans-Groups"):
                        Floorplan f = controlPanel.Floorplans.Find(f => f.Id == objId);
                        if (f != null)
                            return guiTextManager.GetTextFirstUpper(174, controlPanel.Settings.Language) + " => " + f.Name;
                        return guiTextManager.GetTextFirstUpper(174, controlPanel.Settings.Language);
                    case ("Floorplans-Nodes"):
                        f = controlPanel.Floorplans.Find(f => f.Id == objId);
                        if (f != null)
                            return guiTextManager.GetTextFirstUpper(175, controlPanel.Settings.Language) + " => " + f.Name;
                        return guiTextManager.GetTextFirstUpper(175, controlPanel.Settings.Language);
                    case ("Buttons"):
                        PushButtonPanel b = controlPanel.ButtonPanels.Find(b => b.Id == objId);
                        if (b != null)
                            return guiTextManager.GetTextFirstUpper(336, controlPanel.Settings.Language) + " => " + b.Name;
                        return guiTextManager.GetTextFirstUpper(336, controlPanel.Settings.Language);
                    default:
                        return "";
                }
            }
            return "";
        }

        /// <summary>
        /// Used for the row switch. A user without an extension shows as off.
        /// </summary>
        private bool GetScreenSaverState(UserExtension userExtension)
        {
            if (userExtension != null)
                return userExtension.ScreenON;
            return false;
        }

        /// <summary>
        /// Saves the flag through the control panel at once. The re-render still happens when the
        /// extension is missing, which sets the switch back to the stored value.
        /// </summary>
        private void SetScreenSaverState(UserExtension userExtension, bool value)
        {
            if (userExtension != null)
            {
                userExtension.ScreenON = value;
                controlPanel.SaveUserExtension(userExtension);
            }
            StateHasChanged();
        }

        /// <summary>
        /// References to the dialogs rendered in BuildRenderTree. They are null until the first
        /// render has captured them.
        /// </summary>
        private Ralrorex.Components.ChangePasswordModal modalChangePassword;
        private NewModal modalAddUser;
        private NewModal modalEditUser;
        private NewModal modalEditUserExtension;
        private NewModal modalDeleteUser;
        [Inject]
        private NotificationState notificationState { get; set; }
        [Inject]
        private GuiTextManager guiTextManager { get; set; }
        [Inject]
        private ControlPanel controlPanel { get; set; }
        [Inject]
        private UserExtensionManager userExtensionManager { get; set; }
        [Inject]
        private UserManager<IdentityUser> userManager { get; set; }
        /// <summary>
        /// NLog logger for this class. The create and save error paths write here.
        /// </summary>
        private Logger logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// The user picked by the last edit, extension or delete action. The Save, Delete and
        /// screen-saver actions work on this user, not on a row.
        /// </summary>
        private IdentityUser selectedUser;
        /// <summary>
        /// Role names offered in the create and edit selects. They match the names GetUsers queries
        /// and GetRole returns.
        /// </summary>
        private List<string> roles = new List<string> { "Admin", "PowerUser", "User", "Kiosk" };
        /// <summary>
        /// Startup pages in the extension dialog. The "" entry means no startup page, and
        /// GetPageText shows its fallback text for it.
        /// </summary>
        private List<string> pages = new List<string> { "", "Floorplans-Groups", "Floorplans-Nodes", "Buttons" };
        private List<string> objects = new List<string>();
        /// <summary>
        /// Form fields shared by every dialog. Each Show method fills them before opening its
        /// dialog, so values from one dialog remain until another overwrites them.
        /// </summary>
        private string userLanguage, userName, userPassword, userRole, userStartupPage, userStartupObj;
        private int userPushButtonColumnsCount, userDefaultTimeout;
        private bool userPushButtonHorizontalCenter, userPushButtonVerticalCenter;
        private string userScreenFiles;
        private int userScreenImageTimeout;
        private bool userScreenON;
        private int userScreenTimout;

        /// <summary>
        /// Gives a result only after ShowCreateUser has set userName and userPassword to strings.
        /// </summary>
        private bool CanCreate()
        {
            return userName.Length > 3 && userPassword.Length > 3;
        }

        /// <summary>
        /// Compares the selected role with the role derived from the cached lists, so an unchanged
        /// selection keeps Save disabled.
        /// </summary>
        private bool NeedSaveUser()
        {
            return (selectedUser != null) && (userRole != GetRole(selectedUser));
        }

        /// <summary>
        /// Returns true as soon as any tracked form field differs from the stored extension. It
        /// returns false when no user is selected or the user has no extension.
        /// </summary>
        private bool NeedSaveUserExtension()
        {
            if (selectedUser != null)
            {
                UserExtension ux = userExtensionManager.GetUserExtension(selectedUser.UserName);
                if (ux != null)
                    return
                        userLanguage != ux.Language ||
                        userStartupObj != ux.StartupObj ||
                        userStartupPage != ux.StartupPage ||
                        userPushButtonColumnsCount != ux.PushButtonColumnsCount ||
                        userDefaultTimeout != ux.DefaultTimeout ||
                        userPushButtonHorizontalCenter != ux.PushButtonHorizontalCenter ||
                        userPushButtonVerticalCenter != ux.PushButtonVerticalCenter ||
                        userScreenFiles != ux.ScreenFiles ||
                        userScreenImageTimeout != ux.ScreenImageTimeout ||
                        userScreenTimout != ux.ScreenTimeout;
            }
            return false;
        }

        /// <summary>
        /// Reference to the screen-saver file picker, captured at render.
        /// </summary>
        private SettingScreenSaverManager modalScreeSaverManager;


        /// <summary>
        /// Does nothing until a user has been selected through one of the row actions.
        /// </summary>
        private void ShowScreenSaverManager()
        {
            if (selectedUser != null)
                modalScreeSaverManager.Show(1010, userScreenFiles);
        }

        /// <summary>
        /// The picker may call back outside this component's dispatcher, so the re-render goes
        /// through InvokeAsync. The files are stored only when the extension is saved.
        /// </summary>
        private void ScreenSaverManager_OnFinish(string files)
        {
            userScreenFiles = files;
            InvokeAsync(() => StateHasChanged());
        }

        /// <summary>
        /// Resets every shared form field to the defaults for a new user before opening the dialog:
        /// role "User", the panel's language, 5 button columns, default timeout 40, image timeout
        /// 20, screen timeout 30, and screen saver off.
        /// </summary>
        private void ShowCreateUser()
        {
            userName = "";
            userPassword = "";
            userRole = "User";
            userLanguage = controlPanel.Settings.Language;
            userStartupObj = "";
            userStartupPage = "";
            userPushButtonColumnsCount = 5;
            userDefaultTimeout = 40;
            userPushButtonHorizontalCenter = false;
            userPushButtonVerticalCenter = false;
            userScreenFiles = "";
            userScreenImageTimeout = 20;
            userScreenON = false;
            userScreenTimout = 30;
            modalAddUser.Show();
        }

        /// <summary>
        /// Creates the identity user, gives it its role and stores a matching extension built from
        /// the form fields. Any problem is reported through a notification.
        /// </summary>
        private async void CreateUser()
        {
            try
            {
                // The password length is checked again here even though CanCreate already disables
                // the button.
                if (userPassword.Length > 3)
                {
                    // The email is built from the user name plus a fixed suffix, so the duplicate
                    // check by email below also works as a duplicate check by user name.
                    IdentityUser user = new IdentityUser() { UserName = userName, Email = userName + ".ralrorex@company.example" };
                    string heslo = userPassword;
                    IdentityUser DuplicitniUser = await userManager.FindByEmailAsync(user.Email);
                    // An existing account with that email skips creation and shows a warning
                    // naming the user.
                    if (DuplicitniUser == null)
                    {
                        // vytvorim uzivatele i s heslem zahashovanym...
                        var vysledek = await userManager.CreateAsync(user, heslo);
                        // On failure the localized text has its "|0|" placeholder replaced by the
                        // quoted user name.
                        if (vysledek.Succeeded)
                        {
                            // The role is added only after creation has succeeded, and the
                            // extension gets the new user's Id so it can be looked up by id later.
                            await userManager.AddToRoleAsync(user, userRole);
                            // extension
                            UserExtension ux = new UserExtension()
                            {
                                Id = user.Id,
                                StartupObj = userStartupObj,
                                StartupPage = userStartupPage,
                                PushButtonColumnsCount = userPushButtonColumnsCount,
                                Language = userLanguage,
                                UserName = userName,
                                DefaultTimeout = userDefaultTimeout,
                                PushButtonHorizontalCenter = userPushButtonHorizontalCenter,
                                PushButtonVerticalCenter = userPushButtonVerticalCenter,
                                ScreenFiles = userScreenFiles,
                                ScreenImageTimeout = userScreenImageTimeout,
                                ScreenON = userScreenON,
                                ScreenTimeout = userScreenTimout,
                                UserRole = userRole
                            };
                            controlPanel.SaveUserExtension(ux);
                            // The dialog closes only on success, so after an error the user can
                            // correct the input and try again.
                            modalAddUser.Hide();
                        }
                        else
                            notificationState.AddNotification(guiTextManager.GetTextFirstUpper(310, controlPanel.Settings.Language).Replace("|0|", "'" + userName + "'"), NotificationStyle.Error, 2000);
                    }
                    else
                        notificationState.AddNotification(guiTextManager.GetTextFirstUpper(311, controlPanel.Settings.Language).Replace("|0|", "'" + userName + "'"), NotificationStyle.Warning, 2000);
                }
                else
                    notificationState.AddNotification(guiTextManager.GetTextFirstUpper(163, controlPanel.Settings.Language), NotificationStyle.Error, 2000);
            }
            catch (Exception ex)
            {
                // Exceptions are logged and shown as a notification instead of being passed on.
                logger.Error("PanelUsers.CreateUser(): " + ex.Message);
                notificationState.AddNotification(guiTextManager.GetTextFirstUpper(312, controlPanel.Settings.Language), NotificationStyle.Error, 2000);
            }
            // Reloads and re-sorts the list after every attempt, whether it succeeded, was
            // rejected or threw.
            await GetUsers();
        }

        /// <summary>
        /// Loads the row user's name and current role into the shared fields, so Save starts out
        /// disabled.
        /// </summary>
        private void ShowEditUser(IdentityUser user)
        {
            selectedUser = user;
            userName = selectedUser.UserName;
            userRole = GetRole(user);
            modalEditUser.Show();
        }

        /// <summary>
        /// Replaces the user's roles with the selected role and copies that role into the user's
        /// extension.
        /// </summary>
        private async void SaveUser()
        {
            if (selectedUser != null)
            {
                try
                {
                    IList<string> userRoles = await userManager.GetRolesAsync(selectedUser);
                    // When the user already holds the chosen role, nothing is written.
                    if (!userRoles.Contains(userRole))
                    {
                        // userRoles was read before this call, so removing userRoles afterwards
                        // takes away only the previous roles and keeps the one just added.
                        await userManager.AddToRoleAsync(selectedUser, userRole);
                        await userManager.RemoveFromRolesAsync(selectedUser, userRoles);
                        // extension
                        UserExtension userExtension = userExtensionManager.GetUserExtension(selectedUser.UserName);
                        userExtension.UserRole = userRole;
                        controlPanel.SaveUserExtension(userExtension);
                    }
                }
                catch (Exception e)
                {
                    logger.Error("PanelUsers.SaveUser(): " + e.Message);
                    // The error notification names the selected user through the "|0|"
                    // placeholder.
                    notificationState.AddNotification(guiTextManager.GetTextFirstUpper(312, controlPanel.Settings.Language).Replace("|0|", "'" + selectedUser.UserName + "'"), NotificationStyle.Error, 2000);
                }
                await GetUsers();
            }
            // The dialog closes even when the save failed, after the error notification has been
            // shown.
            modalEditUser.Hide();
        }

        /// <summary>
        /// Copies the extension dialog's fields onto the stored extension and saves it through the
        /// control panel. When no extension is found, the list is still reloaded and the dialog
        /// closed.
        /// </summary>
        private async void SaveUserExtension()
        {
            if (selectedUser != null)
            {
                UserExtension ux = userExtensionManager.GetUserExtension(selectedUser.UserName);
                if (ux != null)
                {
                    ux.Language = userLanguage;
                    ux.StartupObj = userStartupObj;
                    ux.StartupPage = userStartupPage;
                    ux.PushButtonColumnsCount = userPushButtonColumnsCount;
                    ux.DefaultTimeout = userDefaultTimeout;
                    ux.PushButtonHorizontalCenter = userPushButtonHorizontalCenter;
                    ux.PushButtonVerticalCenter = userPushButtonVerticalCenter;
                    ux.ScreenFiles = userScreenFiles;
                    ux.ScreenImageTimeout = userScreenImageTimeout;
                    ux.ScreenTimeout = userScreenTimout;
                    controlPanel.SaveUserExtension(ux);
                }
            }
            await GetUsers();
            modalEditUserExtension.Hide();
        }

        /// <summary>
        /// Fills the shared fields from the user's extension and opens the dialog only when an
        /// extension exists. selectedUser is set in either case.
        /// </summary>
        private void ShowEditUserExtension(IdentityUser user)
        {
            selectedUser = user;
            UserExtension ux = userExtensionManager.GetUserExtension(user.UserName);
            if (ux != null)
            {
                userName = selectedUser.UserName;
                // An empty or null stored language falls back to the panel's current language.
                userLanguage = string.IsNullOrEmpty(ux.Language) ? controlPanel.Settings.Language : ux.Language;
                userStartupObj = ux.StartupObj;
                userStartupPage = ux.StartupPage;
                userPushButtonColumnsCount = ux.PushButtonColumnsCount;
                userDefaultTimeout = ux.DefaultTimeout;
                userPushButtonHorizontalCenter = ux.PushButtonHorizontalCenter;
                userPushButtonVerticalCenter = ux.PushButtonVerticalCenter;
                userScreenFiles = ux.ScreenFiles;
                userScreenImageTimeout = ux.ScreenImageTimeout;
                userScreenTimout = ux.ScreenTimeout;
                // The object list must match the loaded startup page before the dialog renders its
                // object select.
                objects = LoadObjects();
                modalEditUserExtension.Show();
            }
        }

        /// <summary>
        /// Sets the user name shown in bold in the confirmation dialog.
        /// </summary>
        private void ShowDeleteUser(IdentityUser user)
        {
            selectedUser = user;
            userName = selectedUser.UserName;
            modalDeleteUser.Show();
        }

        /// <summary>
        /// Deletes the selected user through the user manager, shows an info notification with the
        /// name, and then reloads the list and closes the dialog.
        /// </summary>
        private async void DeleteUser()
        {
            if (selectedUser != null)
            {
                // Keeps the name before deletion so the notification can still show it.
                userName = selectedUser.UserName;
                // delete user from database
                await userManager.DeleteAsync(selectedUser);
                notificationState.AddNotification(guiTextManager.GetTextFirstUpper(305, controlPanel.Settings.Language).Replace("|0|", "'" + userName + "'"), NotificationStyle.Info, 2000);
            }
            await GetUsers();
            modalDeleteUser.Hide();
        }
        // pages
        private string GetPageText(string item)
        {
            // Maps a page string to its localized label. Any other value, including "", gets the
            // fallback text.
            if (item == "Floorplans-Groups")
                return guiTextManager.GetTextFirstUpper(174, controlPanel.Settings.Language);
            if (item == "Floorplans-Nodes")
                return guiTextManager.GetTextFirstUpper(175, controlPanel.Settings.Language);
            if (item == "Buttons")
                return guiTextManager.GetTextFirstUpper(336, controlPanel.Settings.Language);
            return guiTextManager.GetTextFirstUpper(274, controlPanel.Settings.Language);
        }
        // Objects
        private string GetObjName(string id)
        {
            // Finds the floorplan or button panel whose id, as text, equals the item. For example,
            // "12" on a floorplan page returns the name of floorplan 12. "" or an unknown id
            // returns the fallback text.
            if (userStartupPage.Contains("Floorplans"))
            {
                Floorplan f = controlPanel.Floorplans.Find(f => f.Id.ToString() == id);
                if (f != null)
                    return f.Name;
            }
            else if (userStartupPage.Contains("Buttons"))
            {
                var b = controlPanel.ButtonPanels.Find(b => b.Id.ToString() == id);
                if (b != null)
                    return b.Name;
            }
            return guiTextManager.GetTextFirstUpper(274, controlPanel.Settings.Language);
        }

        /// <summary>
        /// Collects the ids of the collection that matches the current page, as strings, and puts
        /// "" first. For example, floorplans 3 and 5 give ["", "3", "5"], and a page without
        /// objects gives [""].
        /// </summary>
        private List<string> LoadObjects()
        {
            List<string> list = new List<string>();
            if (userStartupPage.Contains("Floorplan"))
            {
                foreach (var f in controlPanel.Floorplans)
                    list.Add(f.Id.ToString());
            }
            else if (userStartupPage.Contains("Buttons"))
            {
                foreach (var f in controlPanel.ButtonPanels)
                    list.Add(f.Id.ToString());
            }
            list.Insert(0, "");
            return list;
        }
        /// <summary>
        /// The language event can be raised outside this component's dispatcher, so the re-render
        /// is sent through InvokeAsync. Each Text call then resolves in the new language.
        /// </summary>
        private void Settings_LanguageChanged()
        {
            InvokeAsync(() => StateHasChanged());
        }

        /// <summary>
        /// Removes the handler that was added in OnInitialized, so the settings object no longer
        /// refers to this component.
        /// </summary>
        void IDisposable.Dispose()
        {
            controlPanel.Settings.LanguageChanged -= Settings_LanguageChanged;
        }
    }
}
