/*
 * Builds, in code, a floorplan page: a drop-down of the floorplans held by the injected
 * ControlPanel, a FloorplanComponent showing the selected one, and, for the SA, Admin and
 * PowerUser roles, a sliding tool panel with dialogs to add, edit, delete and rearrange
 * floorplans. The component keeps only the selected Id and the dialog state, while floorplan data
 * lives on ControlPanel, whose FloorplanAdded and FloorplanRemoved events trigger re-renders here.
 * Uploaded images are stored under GUID names in a data/files folder beside the application
 * directory, and are copied into the web root's data/plans folder when a plan is added or an edit
 * is saved. The add and edit dialogs render the same fields and share the same modalAdd* state. A
 * one-second timer sends idle accounts in the User role back to their configured startup
 * floorplan, or to the site root.
 */
using System;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Blazorise;
using JBlazor;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Server.Circuits;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;
using NLog;
using Ralrorex.Core;
using System.Security.Claims;
using Microsoft.AspNetCore.Identity;
using Action = System.Action;

namespace Ralrorex.Components
{
    /// <summary>
    /// Implements IDisposable so the ControlPanel handlers and the timer handler attached in
    /// OnInitialized are detached when the component goes away.
    /// </summary>
    public class PanelFloorplans : ComponentBase, IDisposable
    {
        [Inject]
        private IHostingEnvironment environment { get; set; }
        [Inject]
        private ControlPanel controlPanel { get; set; }
        [Inject]
        private UserManager<JBlazor.IdentityUser> userManager { get; set; }

        private Logger logger = LogManager.GetCurrentClassLogger();

        [Inject] private NavigationManager navigationManager { get; set; }

        [Parameter]
        public bool ShowGroups { get; set; }

        [CascadingParameter]
        protected Task<AuthenticationState> AuthStat { get; set; }
        [CascadingParameter(Name = "User")]
        protected ClaimsPrincipal User { get; set; }

        [CascadingParameter(Name = "ClientDevice")]
        public ClientDevice ClientDevice { get; set; }

        ElementReference menuFloorplan;

        /// <summary>
        /// Per-user settings record, fetched again in OnInitializedAsync and on each idle timer
        /// tick.
        /// </summary>
        UserExtension userExtension = null;

        /// <summary>
        /// Directory that holds the running executable; folderFiles is resolved from its parent.
        /// </summary>
        private string pathApp;
        /// <summary>
        /// Master image store: uploads are written here, and replaced or cancelled uploads are
        /// deleted from here.
        /// </summary>
        private string folderFiles;
        /// <summary>
        /// Web root copy of the images, filled by InitializeFile.
        /// </summary>
        private string folderWebPlans;

        /// <summary>
        /// Filled by AddComponentReferenceCapture during rendering, so these stay null until the
        /// editor panel has rendered, which happens only for the SA, Admin and PowerUser roles.
        /// </summary>
        private Modal modalAddFloorplan;
        private Modal modalEditFloorplan;
        private Modal modalDeleteFloorplan;

        /// <summary>
        /// Shared by both dialogs: the name text box, the file name shown in the picker and the
        /// status line.
        /// </summary>
        private string modalAddName;
        private string modalAddFileName;
        private string modalAddDesc;

        /// <summary>
        /// Stored GUID-based name that add or edit will assign to the plan; an empty string means
        /// the plan gets no image.
        /// </summary>
        private string fileName;

        /// <summary>
        /// Pixel offset of the tool panel from the right edge: -250 means hidden and 0 means open.
        /// </summary>
        private int right = -250;

        private bool showLabels = false;

        /// <summary>
        /// Passed to FloorplanComponent; switching it off saves the current plan.
        /// </summary>
        private bool editMode = false;

        /// <summary>
        /// Set on the first touchstart and never cleared, so from then on the mouse show and hide
        /// handlers do nothing.
        /// </summary>
        private bool touch;
        /// <summary>
        /// Id of the floorplan shown and selected; an Id that matches no plan, such as 0 with an
        /// empty list, makes GetFloorplan return null.
        /// </summary>
        private int selectedValue;

        /// <summary>
        /// Ticks every 1000 ms and drives the idle check in Timer_Elapsed.
        /// </summary>
        private System.Timers.Timer timer;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // Together with the AuthorizeView below, this shows the selector to users in any of
            // the four listed roles and to visitors who are not signed in. A signed-in user in
            // none of those roles matches neither fragment and gets no selector.
            builder.OpenComponent<AuthorizeView>(0);
            builder.AddAttribute(1, "Roles", "SA,Admin,PowerUser,User");
            builder.AddAttribute(2, "Authorized", (RenderFragment<AuthenticationState>)(context => RenderFloorplanSelect));
            builder.CloseComponent();

            builder.OpenComponent<AuthorizeView>(3);
            builder.AddAttribute(4, "NotAuthorized", (RenderFragment<AuthenticationState>)(context => RenderFloorplanSelect));
            builder.CloseComponent();

            // The floorplan view is rendered for everyone, whatever their role.
            builder.OpenComponent<FloorplanComponent>(5);
            // May pass null when selectedValue matches no plan.
            builder.AddAttribute(6, "FloorplanObject", GetFloorplan(selectedValue));
            builder.AddAttribute(7, "EditMode", editMode);
            builder.AddAttribute(8, "ShowGroups", ShowGroups);
            builder.AddAttribute(9, "ShowLabel", showLabels);
            builder.AddAttribute(10, "ItemAdded", new Action(Floorplan_ItemAdded));
            builder.AddComponentReferenceCapture(11, value => floorplanComponent = (FloorplanComponent)value);
            builder.CloseComponent();

            // Only these three roles get the editing tools; User and anonymous visitors only view.
            builder.OpenComponent<AuthorizeView>(12);
            builder.AddAttribute(13, "Roles", "SA,Admin,PowerUser");
            builder.AddAttribute(14, "Authorized", (RenderFragment<AuthenticationState>)(context => RenderEditorPanel));
            builder.CloseComponent();
        }

        /// <summary>
        /// Rebuilds the options from controlPanel.Floorplans on each render, with the Id as the
        /// value and the Name as the label. A pick goes through Floorplans_SelectedChanged.
        /// </summary>
        private void RenderFloorplanSelect(RenderTreeBuilder builder)
        {
            builder.OpenComponent<Select<int>>(0);
            builder.AddAttribute(1, "SelectedValue", selectedValue);
            builder.AddAttribute(2, "SelectedValueChanged", EventCallback.Factory.Create<int>(this, Floorplans_SelectedChanged));
            builder.AddAttribute(3, "Margin", Margin.Is3);
            builder.AddAttribute(4, "style", "width:15rem;");
            builder.AddAttribute(5, "ChildContent", (RenderFragment)(selectBuilder =>
            {
                foreach (Floorplan floorplan in controlPanel.Floorplans)
                {
                    selectBuilder.OpenComponent<SelectItem<int>>(6);
                    selectBuilder.AddAttribute(7, "Value", floorplan.Id);
                    selectBuilder.AddAttribute(8, "ChildContent", (RenderFragment)(itemBuilder => itemBuilder.AddContent(9, floorplan.Name)));
                    selectBuilder.CloseComponent();
                }
            }));
            builder.CloseComponent();
        }

        private void RenderEditorPanel(RenderTreeBuilder builder)
        {
            // The toggle tab sits at right + 250: 0px when the panel is hidden (-250) and 250px
            // when it is open (0), so it moves out with the panel.
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "floorplan-right-panel-toggle");
            builder.AddAttribute(2, "style", "right:" + (right + 250) + "px;z-index:1000;");
            // The mouse opens the panel on mousedown and closes it on mouseleave, while touch
            // toggles it. Browsers fire touchstart before the emulated mouse events, so
            // TogglePanel sets touch first and ShowPanel and HidePanel then ignore those emulated
            // events.
            builder.AddAttribute(3, "onmousedown", EventCallback.Factory.Create<MouseEventArgs>(this, ShowPanel));
            builder.AddAttribute(4, "ontouchstart", EventCallback.Factory.Create<TouchEventArgs>(this, TogglePanel));
            builder.AddMarkupContent(5, "<i class=\"fas fa-tools\"></i>");
            builder.CloseElement();

            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "class", "floorplan-right-panel");
            builder.AddAttribute(8, "style", "right: " + right + "px;z-index:1000;");
            builder.AddAttribute(9, "onmouseleave", EventCallback.Factory.Create<MouseEventArgs>(this, HidePanel));

            builder.OpenElement(10, "div");
            builder.AddAttribute(11, "class", "floorplan-right-panel-btn");
            builder.AddAttribute(12, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Modal_ShowAdd));
            builder.AddContent(13, "Přidat rozložení");
            builder.CloseElement();

            builder.OpenElement(14, "div");
            builder.AddAttribute(15, "class", "floorplan-right-panel-btn");
            builder.AddAttribute(16, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Modal_ShowEdit));
            builder.AddContent(17, "Upravit rozložení");
            builder.CloseElement();

            builder.OpenElement(18, "div");
            builder.AddAttribute(19, "class", "floorplan-right-panel-btn");
            // Only opens the confirmation dialog; the removal happens in DeleteFloorplan.
            builder.AddAttribute(20, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () =>
            {
                modalDeleteFloorplan.Show();
            }));
            builder.AddContent(21, "Smazat rozložení");
            builder.CloseElement();

            builder.OpenComponent<Divider>(22);
            builder.AddAttribute(23, "Margin", Margin.Is0);
            builder.CloseComponent();

            builder.OpenElement(24, "div");
            builder.AddAttribute(25, "class", "floorplan-right-panel-btn");
            builder.AddAttribute(26, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Editovat));
            // The label names the action a click will take: lock while editing, edit otherwise.
            builder.AddContent(27, editMode ? "Uzamknout rozmístění" : "Upravit rozmístění");
            builder.CloseElement();

            builder.OpenComponent<Divider>(28);
            builder.AddAttribute(29, "Margin", Margin.Is0);
            builder.CloseComponent();

            builder.OpenElement(30, "div");
            builder.AddAttribute(31, "class", "right-panel-check");
            builder.OpenComponent<Check<bool>>(32);
            builder.AddAttribute(33, "Margin", Margin.Is2);
            // Both onchange and CheckedChanged write showLabels, but only the onchange handler
            // requests a render.
            builder.AddAttribute(34, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, (ChangeEventArgs value) =>
            {
                showLabels = (bool)value.Value;
                StateHasChanged();
            }));
            builder.AddAttribute(35, "Checked", showLabels);
            builder.AddAttribute(36, "CheckedChanged", EventCallback.Factory.Create<bool>(this, (bool value) =>
            {
                showLabels = value;
            }));
            builder.AddAttribute(37, "CheckedExpression", (Expression<Func<bool>>)(() => showLabels));
            builder.AddAttribute(38, "ChildContent", (RenderFragment)(labelBuilder => labelBuilder.AddContent(39, "Zobrazit popisky")));
            builder.CloseComponent();
            builder.CloseElement();

            builder.CloseElement();

            // Each dialog gets its own region so the helper methods can number their frames from 0
            // without clashing with this panel's sequence numbers.
            builder.OpenRegion(40);
            RenderFloorplanModal(builder, "Přidání rozložení", "Vytvořit rozložení", AddFloorplan, CancelFloorplan,
                value => modalAddFloorplan = (Modal)value);
            builder.CloseRegion();

            builder.OpenRegion(41);
            // Cancelling an edit deletes any image uploaded in the dialog but leaves fileName set;
            // Modal_ShowEdit resets it the next time the dialog opens.
            RenderFloorplanModal(builder, "Úprava rozložení", "Upravit rozložení", EditFloorplan, () =>
            {
                DeleteUpload();
                modalEditFloorplan.Hide();
            }, value => modalEditFloorplan = (Modal)value);
            builder.CloseRegion();

            builder.OpenRegion(42);
            RenderDeleteModal(builder);
            builder.CloseRegion();
        }

        /// <summary>
        /// Builds an extra-large centred dialog. Its body is RenderFloorplanFields, the green
        /// button runs confirm and Storno runs cancel. capture stores the Modal instance in the
        /// caller's field so Show and Hide can be called on it later.
        /// </summary>
        private void RenderFloorplanModal(RenderTreeBuilder builder, string title, string confirmText, Action confirm, Action cancel, Action<object> capture)
        {
            builder.OpenComponent<Modal>(0);
            builder.AddAttribute(1, "Style", "color:black;");
            builder.AddAttribute(2, "ChildContent", (RenderFragment)(modalBuilder =>
            {
                modalBuilder.OpenComponent<ModalBackdrop>(3);
                modalBuilder.CloseComponent();
                modalBuilder.OpenComponent<ModalContent>(4);
                modalBuilder.AddAttribute(5, "IsCentered", true);
                modalBuilder.AddAttribute(6, "Size", ModalSize.ExtraLarge);
                modalBuilder.AddAttribute(7, "ChildContent", (RenderFragment)(contentBuilder =>
                {
                    contentBuilder.OpenComponent<ModalHeader>(8);
                    contentBuilder.AddAttribute(9, "ChildContent", (RenderFragment)(headerBuilder =>
                    {
                        headerBuilder.OpenComponent<ModalTitle>(10);
                        headerBuilder.AddAttribute(11, "Style", "color: black");
                        headerBuilder.AddAttribute(12, "ChildContent", (RenderFragment)(titleBuilder => titleBuilder.AddContent(13, title)));
                        headerBuilder.CloseComponent();
                    }));
                    contentBuilder.CloseComponent();

                    contentBuilder.OpenComponent<ModalBody>(14);
                    contentBuilder.AddAttribute(15, "ChildContent", (RenderFragment)RenderFloorplanFields);
                    contentBuilder.CloseComponent();

                    contentBuilder.OpenComponent<ModalFooter>(16);
                    contentBuilder.AddAttribute(17, "ChildContent", (RenderFragment)(footerBuilder =>
                    {
                        footerBuilder.OpenComponent<Button>(18);
                        footerBuilder.AddAttribute(19, "Color", Color.Success);
                        footerBuilder.AddAttribute(20, "Clicked", EventCallback.Factory.Create(this, confirm));
                        footerBuilder.AddAttribute(21, "ChildContent", (RenderFragment)(buttonBuilder => buttonBuilder.AddContent(22, confirmText)));
                        footerBuilder.CloseComponent();

                        footerBuilder.OpenComponent<Button>(23);
                        footerBuilder.AddAttribute(24, "Color", Color.Secondary);
                        footerBuilder.AddAttribute(25, "Clicked", EventCallback.Factory.Create(this, cancel));
                        footerBuilder.AddAttribute(26, "ChildContent", (RenderFragment)(buttonBuilder => buttonBuilder.AddContent(27, "Storno")));
                        footerBuilder.CloseComponent();
                    }));
                    contentBuilder.CloseComponent();
                }));
                modalBuilder.CloseComponent();
            }));
            builder.AddComponentReferenceCapture(28, capture);
            builder.CloseComponent();
        }

        /// <summary>
        /// Renders three fields: a name box two-way bound to modalAddName, a picker for .jpg and
        /// .png files whose Started and Changed events drive the upload, and the modalAddDesc
        /// status text.
        /// </summary>
        private void RenderFloorplanFields(RenderTreeBuilder builder)
        {
            builder.OpenComponent<Field>(0);
            builder.AddAttribute(1, "ChildContent", (RenderFragment)(fieldBuilder =>
            {
                fieldBuilder.OpenComponent<FieldLabel>(2);
                fieldBuilder.AddAttribute(3, "ChildContent", (RenderFragment)(labelBuilder => labelBuilder.AddContent(4, "Název rozložení")));
                fieldBuilder.CloseComponent();

                fieldBuilder.OpenComponent<TextEdit>(5);
                fieldBuilder.AddAttribute(6, "Text", modalAddName);
                fieldBuilder.AddAttribute(7, "TextChanged", EventCallback.Factory.Create<string>(this, (string value) =>
                {
                    modalAddName = value;
                }));
                fieldBuilder.AddAttribute(8, "TextExpression", (Expression<Func<string>>)(() => modalAddName));
                fieldBuilder.CloseComponent();
            }));
            builder.CloseComponent();

            builder.OpenComponent<Field>(9);
            builder.AddAttribute(10, "ChildContent", (RenderFragment)(fieldBuilder =>
            {
                fieldBuilder.OpenComponent<FieldLabel>(11);
                fieldBuilder.AddAttribute(12, "ChildContent", (RenderFragment)(labelBuilder => labelBuilder.AddContent(13, "Soubor")));
                fieldBuilder.CloseComponent();

                fieldBuilder.OpenComponent<FileEdit>(14);
                fieldBuilder.AddAttribute(15, "Filter", ".jpg, .png");
                fieldBuilder.AddAttribute(16, "Changed", EventCallback.Factory.Create<FileChangedEventArgs>(this, File_Changed));
                fieldBuilder.AddAttribute(17, "Started", EventCallback.Factory.Create<FileStartedEventArgs>(this, File_Started));
                fieldBuilder.AddAttribute(18, "Text", modalAddFileName);
                fieldBuilder.AddAttribute(19, "TextChanged", EventCallback.Factory.Create<string>(this, (string value) =>
                {
                    modalAddFileName = value;
                }));
                fieldBuilder.CloseComponent();
            }));
            builder.CloseComponent();

            builder.OpenComponent<Field>(20);
            builder.AddAttribute(21, "ChildContent", (RenderFragment)(fieldBuilder =>
            {
                fieldBuilder.OpenComponent<Text>(22);
                fieldBuilder.AddAttribute(23, "ChildContent", (RenderFragment)(textBuilder => textBuilder.AddContent(24, modalAddDesc)));
                fieldBuilder.CloseComponent();
            }));
            builder.CloseComponent();
        }

        /// <summary>
        /// Confirmation dialog for removing the selected plan: Odstranit runs DeleteFloorplan, and
        /// Storno only hides the dialog.
        /// </summary>
        private void RenderDeleteModal(RenderTreeBuilder builder)
        {
            builder.OpenComponent<Modal>(0);
            builder.AddAttribute(1, "ChildContent", (RenderFragment)(modalBuilder =>
            {
                modalBuilder.OpenComponent<ModalBackdrop>(2);
                modalBuilder.CloseComponent();
                modalBuilder.OpenComponent<ModalContent>(3);
                modalBuilder.AddAttribute(4, "IsCentered", true);
                modalBuilder.AddAttribute(5, "ChildContent", (RenderFragment)(contentBuilder =>
                {
                    contentBuilder.OpenComponent<ModalHeader>(6);
                    contentBuilder.AddAttribute(7, "ChildContent", (RenderFragment)(headerBuilder =>
                    {
                        headerBuilder.OpenComponent<ModalTitle>(8);
                        headerBuilder.AddAttribute(9, "Style", "color:red;");
                        headerBuilder.AddAttribute(10, "ChildContent", (RenderFragment)(titleBuilder => titleBuilder.AddContent(11, "Odstranění rozložení")));
                        headerBuilder.CloseComponent();
                    }));
                    contentBuilder.CloseComponent();

                    contentBuilder.OpenComponent<ModalBody>(12);
                    contentBuilder.AddAttribute(13, "ChildContent", (RenderFragment)(bodyBuilder =>
                    {
                        bodyBuilder.OpenComponent<Text>(14);
                        bodyBuilder.AddAttribute(15, "Color", TextColor.Danger);
                        bodyBuilder.AddAttribute(16, "ChildContent", (RenderFragment)(textBuilder => textBuilder.AddContent(17, "Opravdu chcete odstranit toto rozložení?")));
                        bodyBuilder.CloseComponent();
                    }));
                    contentBuilder.CloseComponent();

                    contentBuilder.OpenComponent<ModalFooter>(18);
                    contentBuilder.AddAttribute(19, "ChildContent", (RenderFragment)(footerBuilder =>
                    {
                        footerBuilder.OpenComponent<Button>(20);
                        footerBuilder.AddAttribute(21, "Color", Color.Danger);
                        footerBuilder.AddAttribute(22, "Clicked", EventCallback.Factory.Create(this, DeleteFloorplan));
                        footerBuilder.AddAttribute(23, "ChildContent", (RenderFragment)(buttonBuilder => buttonBuilder.AddContent(24, "Odstranit")));
                        footerBuilder.CloseComponent();

                        footerBuilder.OpenComponent<Button>(25);
                        footerBuilder.AddAttribute(26, "Color", Color.Secondary);
                        footerBuilder.AddAttribute(27, "Clicked", EventCallback.Factory.Create(this, () =>
                        {
                            modalDeleteFloorplan.Hide();
                        }));
                        footerBuilder.AddAttribute(28, "ChildContent", (RenderFragment)(buttonBuilder => buttonBuilder.AddContent(29, "Storno")));
                        footerBuilder.CloseComponent();
                    }));
                    contentBuilder.CloseComponent();
                }));
                modalBuilder.CloseComponent();
            }));
            builder.AddComponentReferenceCapture(30, value => modalDeleteFloorplan = (Modal)value);
            builder.CloseComponent();
        }

        /// <summary>
        /// Resolves the storage folders, picks the initial plan, subscribes to ControlPanel events
        /// and starts the idle timer. With no floorplans the selection is 0. Otherwise a non-empty
        /// global Settings.StartupObj is parsed as the Id and must be an integer string; when it is
        /// empty, the first plan's Id is used. OnInitializedAsync may then override this from the
        /// user's own settings.
        /// </summary>
        protected override void OnInitialized()
        {
            pathApp = Path.GetDirectoryName(System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName);
            // Goes one level above the executable's directory: with the executable in /app/bin,
            // folderFiles becomes /app/data/files.
            folderFiles = Path.Combine(Directory.GetParent(pathApp).FullName, "data/files");
            folderWebPlans = Path.Combine(environment.WebRootPath, "data/plans");
           
            // Only the web folder is created here; File.Create in File_Changed relies on
            // folderFiles already existing.
            if (!Directory.Exists(folderWebPlans))
            {
                Directory.CreateDirectory(folderWebPlans);
            }

            //load default floorplan
            selectedValue = controlPanel.Floorplans.Count > 0 ? controlPanel.Settings.StartupObj != "" ? int.Parse(controlPanel.Settings.StartupObj) : controlPanel.Floorplans.First().Id : 0;

            // Both handlers are removed again in Dispose.
            controlPanel.FloorplanAdded += ControlPanel_FloorplanAdded;
            controlPanel.FloorplanRemoved += ControlPanel_FloorplanRemoved;

            // Elapsed runs on a thread-pool thread rather than the renderer's, which is why
            // Timer_Elapsed requests renders through InvokeAsync.
            timer = new System.Timers.Timer(1000);
            timer.Elapsed += Timer_Elapsed;
            timer.Start();
        }

        /// <summary>
        /// Applies the signed-in user's startup choice after the default from OnInitialized, but
        /// only when their StartupPage is one of the two floorplan pages. int.TryParse writes 0
        /// when StartupObj is not numeric, so a value such as "" leaves no plan selected.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            //load default floorplan according to user settings
            var user = (await AuthStat).User;
            // Anonymous principals have no name and keep the default selection.
            if (!string.IsNullOrEmpty(user.Identity.Name))
            {
                if (await userManager.FindByNameAsync(user.Identity.Name) is { } identity)
                {
                    userExtension = controlPanel.GetUserExtension(identity.Id);
                    if (userExtension != null)
                    {
                        if (userExtension.StartupPage == "Floorplans-Groups" || userExtension.StartupPage == "Floorplans-Nodes")
                        {
                            int.TryParse(userExtension.StartupObj, out selectedValue);
                            StateHasChanged();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Requests a render after each parameter update, such as a new ShowGroups value.
        /// </summary>
        protected override void OnParametersSet()
        {
            StateHasChanged();
        }

        /// <summary>
        /// Mouse-only: does nothing once a touch has been seen.
        /// </summary>
        private void ShowPanel()
        {
            if (!touch)
            {
                right = 0;
                StateHasChanged();
            }
        }

        /// <summary>
        /// Mouse-only counterpart of ShowPanel, triggered when the pointer leaves the panel.
        /// </summary>
        private void HidePanel()
        {
            if (!touch)
            {
                right = -250;
                StateHasChanged();
            }
        }

        /// <summary>
        /// Flips the panel between -250 and 0, and marks the session as touch-driven for good.
        /// </summary>
        private void TogglePanel()
        {
            touch = true;
            if (right == -250)
            {
                right = 0;
            }
            else
            {
                right = -250;
            }

            StateHasChanged();
        }

        /// <summary>
        /// Leaving edit mode saves the current plan through SaveFloorplan, so changes made in
        /// FloorplanComponent are stored when the layout is locked. Entering edit mode saves
        /// nothing, and nothing is saved when the selected Id matches no plan.
        /// </summary>
        private void Editovat()
        {
            editMode = !editMode;
            if (!editMode)
            {
                Floorplan currentFloorplan = controlPanel.Floorplans.Find(f => f.Id == selectedValue);
                if (currentFloorplan != null)
                {
                    controlPanel.SaveFloorplan(currentFloorplan);
                }
            }

            StateHasChanged();
        }

        /// <summary>
        /// Clears the shared dialog state so values left over from an earlier add or edit do not
        /// appear, and so a new plan starts without an image.
        /// </summary>
        private void Modal_ShowAdd()
        {
            fileName = "";
            modalAddFileName = "";
            modalAddName = "";
            modalAddDesc = "";

            modalAddFloorplan.Show();
        }

        /// <summary>
        /// Does nothing when no plan is selected, so the edit dialog never opens without a plan to
        /// edit.
        /// </summary>
        private void Modal_ShowEdit()
        {
            Floorplan floorplan = GetFloorplan(selectedValue);
            if (floorplan == null)
            {
                return;
            }

            // Starts from the plan's current file, so saving without a new upload keeps the
            // existing image. An upload then replaces fileName; the plan's previous image is deleted
            // from folderFiles only when the edit is saved.
            fileName = floorplan.File;

            // Shows the stored name of the current image until an upload replaces it with the
            // uploaded file's own name.
            modalAddFileName = floorplan.File;
            modalAddName = floorplan.Name;
            // The status line tells whether the plan already has a background image.
            modalAddDesc = string.IsNullOrEmpty(floorplan.File) ? "Rozložení neobsahuje soubor podkladu." : "Rozložení obsahuje soubor " + floorplan.File;

            modalEditFloorplan.Show();
        }

        /// <summary>
        /// Creates the plan from the dialog name, an empty second argument and the uploaded
        /// fileName. Selecting it and copying its image are left to ControlPanel_FloorplanAdded
        /// when ControlPanel raises FloorplanAdded.
        /// </summary>
        private void AddFloorplan()
        {
            controlPanel.AddFloorplan(new Floorplan(modalAddName, "", fileName));
            modalAddFloorplan.Hide();
        }

        /// <summary>
        /// The old image is deleted from folderFiles only when the plan had one, it differs from
        /// fileName and it exists. The new name and file are then assigned and copied to the web
        /// folder before saving. Example: File "a.png" with fileName "b.png" removes a.png and
        /// publishes b.png. Without an upload, fileName equals File and nothing is deleted.
        /// </summary>
        private void EditFloorplan()
        {
            Floorplan floorplan = GetFloorplan(selectedValue);
            if (!string.IsNullOrEmpty(floorplan.File) && floorplan.File != fileName && File.Exists(Path.Combine(folderFiles, floorplan.File)))
            {
                File.Delete(Path.Combine(folderFiles, floorplan.File));
            }
            floorplan.Name = modalAddName;
            floorplan.File = fileName;

            InitializeFile(floorplan);

            // GetFloorplan returns the same object edited above, now carrying the new name and
            // file.
            controlPanel.SaveFloorplan(GetFloorplan(selectedValue));
            modalEditFloorplan.Hide();
        }

        /// <summary>
        /// Cancelling an add removes the uploaded image and clears fileName so it is not carried
        /// into a later dialog.
        /// </summary>
        private void CancelFloorplan()
        {
            DeleteUpload();
            fileName = "";

            modalAddFloorplan.Hide();
        }

        /// <summary>
        /// Deletes the image uploaded in the open dialog. The selected plan's own image stays until
        /// an edit is saved.
        /// </summary>
        private void DeleteUpload()
        {
            // Comparing with the selected plan's File keeps an image a plan already uses. For
            // example, in the edit dialog before any upload, fileName equals File and nothing is
            // deleted. The ?. covers the case where no plan is selected.
            if (!string.IsNullOrEmpty(fileName) && fileName != GetFloorplan(selectedValue)?.File && File.Exists(Path.Combine(folderFiles, fileName)))
            {
                File.Delete(Path.Combine(folderFiles, fileName));
            }
        }

        /// <summary>
        /// Callback from FloorplanComponent: adding an item switches on edit mode, so the next lock
        /// saves the plan. The render is queued through InvokeAsync.
        /// </summary>
        private void Floorplan_ItemAdded()
        {
            editMode = true;
            InvokeAsync(() =>
            {
                StateHasChanged();
            });
        }

        void File_Started(FileStartedEventArgs e)
        {
            // Shows an uploading status with the file's name before the data arrives.
            modalAddDesc = "Nahrávám soubor " + e.File.Name;

            InvokeAsync(() =>
            {
                StateHasChanged();
            });
        }

        /// <summary>
        /// An async void handler: errors inside the try become the status text, and the finally
        /// block always re-renders. Each file is buffered in memory, rewound and written under a
        /// new name. The dialog's previous upload is deleted first, so with several files only the
        /// last one remains and fileName names it.
        /// </summary>
        async void File_Changed(FileChangedEventArgs e)
        {
            try
            {
                foreach (var file in e.Files)
                {
                    using (var stream = new MemoryStream())
                    {
                        await file.WriteToStreamAsync(stream);
                        // WriteToStreamAsync leaves the position at the end, so without this
                        // rewind CopyToAsync would write an empty file.
                        stream.Seek(0, SeekOrigin.Begin);

                        // Removes the image uploaded earlier in this dialog, never the plan's own,
                        // before fileName is overwritten; otherwise that file would be left behind
                        // with no plan pointing at it.
                        DeleteUpload();

                        // The stored name is a new GUID plus the upload's lowercased extension,
                        // so "Plan.JPEG" gives "<guid>.jpeg"; the original file name is kept only
                        // for display in modalAddFileName.
                        fileName = Guid.NewGuid().ToString() + Path.GetExtension(file.Name).ToLower();
                        // Written only to folderFiles; the web copy is made when the plan is added
                        // or the edit is saved.
                        using (FileStream newFile = File.Create(Path.Combine(folderFiles, fileName)))
                        {
                            await stream.CopyToAsync(newFile);
                            newFile.Close();
                        }

                        // modalAddFileName gets the uploaded file's own name for display, while
                        // fileName keeps the GUID name.
                        modalAddDesc = "Soubor " + file.Name + " úspěšně nahrán.";
                        modalAddFileName = file.Name;
                    }
                }
            }
            catch (Exception ex)
            {
                // The exception message replaces the status line in the open dialog.
                modalAddDesc = ex.Message;

                await InvokeAsync(() =>
                {
                    StateHasChanged();
                });
            }
            finally
            {
                await InvokeAsync(() =>
                {
                    StateHasChanged();
                });
            }
        }

        /// <summary>
        /// Copies the image from folderFiles to folderWebPlans at most once. The copy is skipped
        /// when the plan has no file, the source is missing or the web copy already exists. Stored
        /// names are fresh GUIDs, so a web file with the same name is the same upload.
        /// </summary>
        void InitializeFile(Floorplan floorplan)
        {
            if (!string.IsNullOrEmpty(floorplan.File) && File.Exists(Path.Combine(folderFiles, floorplan.File)) && !File.Exists(Path.Combine(folderWebPlans, floorplan.File)))
            {
                File.Copy(Path.Combine(folderFiles, floorplan.File), Path.Combine(folderWebPlans, floorplan.File), true);
            }
        }

        /// <summary>
        /// Removes the selected plan if it exists. selectedValue is left unchanged, so afterwards
        /// GetFloorplan returns null and no plan is shown until another one is picked.
        /// </summary>
        void DeleteFloorplan()
        {
            Floorplan floorplan = controlPanel.Floorplans.Find(f => f.Id == selectedValue);
            if (floorplan != null)
            {
                controlPanel.RemoveFloorplan(floorplan);
            }

            modalDeleteFloorplan.Hide();
        }

        /// <summary>
        /// Runs for every plan added to ControlPanel: it selects the new plan, publishes its image
        /// and queues a render through InvokeAsync, because the event may be raised outside this
        /// component's render context.
        /// </summary>
        void ControlPanel_FloorplanAdded(Floorplan sender)
        {
            selectedValue = sender.Id;
            InitializeFile(sender);
            InvokeAsync(() =>
            {
                StateHasChanged();
            });
        }

        /// <summary>
        /// Only re-renders, so the selector drops the removed plan.
        /// </summary>
        void ControlPanel_FloorplanRemoved(Floorplan sender)
        {
            InvokeAsync(() =>
            {
                StateHasChanged();
            });
        }

        /// <summary>
        /// Linear search by Id; returns null when no plan matches.
        /// </summary>
        Floorplan GetFloorplan(int id)
        {
            return controlPanel.Floorplans.Find(f => f.Id == id);
        }

        private FloorplanComponent floorplanComponent;

        /// <summary>
        /// Handler for the drop-down: switches the shown plan to the chosen Id.
        /// </summary>
        void Floorplans_SelectedChanged(int value)
        {
            selectedValue = value;
            StateHasChanged();
        }

        /// <summary>
        /// On each tick it acts only for a principal in the User role whose ClientDevice has been
        /// inactive for more than 60 s. It then reloads the user's settings, switches to the
        /// startup plan (re-rendering only on a change) or navigates to the root. Example:
        /// LastActive 90 s ago, StartupPage "Floorplans-Nodes", StartupObj "3" and selection 5
        /// switch the view to plan 3. This repeats every second while the device stays idle.
        /// </summary>
        private async void Timer_Elapsed(object sender, EventArgs e)
        {
            if (User != null)
            {
                if (User.IsInRole("User"))
                {
                    if (ClientDevice != null)
                    {
                        if ((DateTime.Now - ClientDevice.LastActive).TotalSeconds > 60)
                        {
                            int value;

                            var user = (await AuthStat).User;
                            if (!string.IsNullOrEmpty(user.Identity.Name))
                            {
                                if (await userManager.FindByNameAsync(user.Identity.Name) is { } identity)
                                {
                                    userExtension = controlPanel.GetUserExtension(identity.Id);
                                    if (userExtension != null)
                                    {
                                        if (userExtension.StartupPage == "Floorplans-Groups" || userExtension.StartupPage == "Floorplans-Nodes")
                                        {
                                            int.TryParse(userExtension.StartupObj, out value);
                                            if (value != selectedValue)
                                            {
                                                selectedValue = value;
                                                await InvokeAsync(() =>
                                                {
                                                    StateHasChanged();
                                                });
                                            }
                                        }
                                        else
                                        {
                                            // An empty relative URI resolves to the application's
                                            // base address, so users whose startup page is not a
                                            // floorplan page leave this view.
                                            navigationManager.NavigateTo("");
                                        }
                                    }

                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Detaches the handlers so ControlPanel events and timer ticks no longer reach this
        /// component once it is disposed.
        /// </summary>
        void IDisposable.Dispose()
        {
            controlPanel.FloorplanAdded -= ControlPanel_FloorplanAdded;
            controlPanel.FloorplanRemoved -= ControlPanel_FloorplanRemoved;

            timer.Elapsed -= Timer_Elapsed;
        }

    }
}
