/*
 * Renders a collapsible toolbar over a floorplan that lets the user add or remove either groups or
 * nodes, chosen by the Groups parameter, and switch an edit mode on or off. The render tree holds
 * the toolbar and two large modals, each with a selectable table. ShowAdd and ShowRemove refill
 * the shared allGroups or allNodes list before opening their modal, so both tables of a mode show
 * whichever list was loaded last. Add and Remove read the selected rows from the tables captured
 * by reference and pass each one to ControlPanel, which changes the floorplan. Each edit mode
 * change is passed to the parent through EditModeChanged.
 */
using System;
using System.Collections.Generic;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Ralrorex.Core;
using Ralrorex.GUI.Shared;
using Action = System.Action;

namespace Ralrorex.GUI.Panels.Floorplans
{
    public partial class FloorplanButtons : ComponentBase
    {
        /// <summary>
        /// Supplies the localized text, looked up by numeric id and language, for every visible
        /// label and heading.
        /// </summary>
        [Inject]
        private GuiTextManager guiTextManager { get; set; }
        /// <summary>
        /// Source of the group and node lists and the target of every add and remove; its
        /// Settings.Language picks the language of all labels.
        /// </summary>
        [Inject]
        private ControlPanel controlPanel { get; set; }

        /// <summary>
        /// When true only the small collapsed handle renders, in place of the expanded handle and
        /// the button row. It starts false, so the full row shows first.
        /// </summary>
        private bool Collapsed { get; set; }

        /// <summary>
        /// Switches the whole component between group mode and node mode: button texts, modal
        /// headings, which table renders and which list Add and Remove act on.
        /// </summary>
        [Parameter]
        public bool Groups { get; set; }

        /// <summary>
        /// Floorplan whose groups or nodes are listed, added and removed; ShowAdd, ShowRemove, Add
        /// and Remove all dereference it, so it must be set before any button is clicked.
        /// </summary>
        [Parameter]
        public Core.Floorplan Floorplan { get; set; }

        /// <summary>
        /// Its GetAddPoint is called once per selected item in Add to place each new group or node.
        /// </summary>
        [Parameter]
        public FloorplanBackground FloorplanBackground { get; set; }

        /// <summary>
        /// Optional; when it is null, ChangeEditMode skips the call.
        /// </summary>
        [Parameter]
        public Action<bool> EditModeChanged { get; set; }

        /// <summary>
        /// Rows of the node tables. The add and remove tables both bind to this one list, which
        /// ShowAdd or ShowRemove replaces before opening its modal.
        /// </summary>
        private List<Node> allNodes = new List<Node>();
        /// <summary>
        /// Rows of the group tables, shared by both modals in the same way as allNodes.
        /// </summary>
        private List<Group> allGroups = new List<Group>();
        /// <summary>
        /// Header of the group table's single data column.
        /// </summary>
        private List<string> groupLabels = new List<string>();
        /// <summary>
        /// Headers of the four node data columns, in the index order 0 to 3 that
        /// NodeGetItemCellLabel and NodeSearchFunc use.
        /// </summary>
        private List<string> nodeLabels = new List<string>();

        /// <summary>
        /// Set by the reference capture in BuildRenderTree, so it stays null until the first render
        /// has finished.
        /// </summary>
        NewModal add;
        NewModal remove;
        /// <summary>
        /// Captured while rendering; only the pair for the current mode is rendered, so Add and
        /// Remove read the table that matches Groups.
        /// </summary>
        NewTable<Node> addNodesTab;
        NewTable<Node> removeNodesTab;
        NewTable<Group> addGroupsTab;
        NewTable<Group> removeGroupsTab;

        /// <summary>
        /// Last value passed to ChangeEditMode; it picks which of the two edit buttons renders.
        /// </summary>
        private bool editMode;

        /// <summary>
        /// Builds the header lists once, in the language set at start-up, and loads the full group
        /// and node lists so the tables have rows before any Show call narrows them.
        /// </summary>
        protected override void OnInitialized()
        {
            groupLabels = new List<string>() { guiTextManager.GetTextFirstUpper(3, controlPanel.Settings.Language) };
            nodeLabels = new List<string>() {guiTextManager.GetTextFirstUpper(3, controlPanel.Settings.Language),
                guiTextManager.GetTextFirstUpper(7, controlPanel.Settings.Language),
                guiTextManager.GetTextFirstUpper(6, controlPanel.Settings.Language),
                guiTextManager.GetTextFirstUpper(5, controlPanel.Settings.Language)
            };
            allGroups = controlPanel.Groups;
            allNodes = controlPanel.GetNodes();
        }

        /// <summary>
        /// Builds, in order, either the collapsed handle or the expanded handle plus button row,
        /// then the add modal and the remove modal. The modals render in both states, so their
        /// captured references remain usable while the toolbar is collapsed. Each builder call
        /// carries a fixed sequence number that Blazor uses to match frames between renders, so new
        /// elements need numbers that are unique and in order.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder __builder)
        {
            // Collapsed view: one clickable div that calls the parameterless Collapse to expand
            // again.
            if (Collapsed)
            {
                __builder.OpenElement(0, "div");
                __builder.AddAttribute(1, "class", "floorplan-buttons-collapsed");
                __builder.AddAttribute(2, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, new Action(Collapse)));
                __builder.AddMarkupContent(3, "<div class=\"ralrorex-icon\">h</div>");
                __builder.CloseElement();
            }
            else
            {
                // Expanded view: the same toggle with a different CSS class, followed by the
                // button row.
                __builder.OpenElement(4, "div");
                __builder.AddAttribute(5, "class", "floorplan-buttons-collapse");
                __builder.AddAttribute(6, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, new Action(Collapse)));
                __builder.AddMarkupContent(7, "<div class=\"ralrorex-icon\">h</div>");
                __builder.CloseElement();
                __builder.AddMarkupContent(8, "\r\n ");
                __builder.OpenElement(9, "div");
                __builder.AddAttribute(10, "class", "floorplan-buttons");
                // Both modes show an add button wired to ShowAdd and a remove button wired to
                // ShowRemove. Only their text ids differ: 30 and 31 for groups, 36 and 37 for
                // nodes.
                if (Groups)
                {
                    __builder.OpenComponent<Ralrorex.GUI.Shared.NewButton>(11);
                    __builder.AddAttribute(12, "Type", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Ralrorex.GUI.Shared.NewButton.Style>(NewButton.Style.Blue));
                    __builder.AddAttribute(13, "RalrorexIcon", "t");
                    __builder.AddAttribute(14, "OnClick", () => ShowAdd());
                    __builder.AddAttribute(15, "ChildContent", (RenderFragment)((__builder2) => {
                        __builder2.AddContent(16, guiTextManager.GetTextFirstUpper(30, controlPanel.Settings.Language));

}                    ));
                    __builder.CloseComponent();
                    __builder.AddMarkupContent(17, "\r\n   ");
                    __builder.OpenComponent<Ralrorex.GUI.Shared.NewButton>(18);
                    __builder.AddAttribute(19, "Type", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Ralrorex.GUI.Shared.NewButton.Style>(NewButton.Style.Blue));
                    __builder.AddAttribute(20, "RalrorexIcon", "j");
                    __builder.AddAttribute(21, "OnClick", () => ShowRemove());
                    __builder.AddAttribute(22, "ChildContent", (RenderFragment)((__builder2) => {
                        __builder2.AddContent(23, guiTextManager.GetTextFirstUpper(31, controlPanel.Settings.Language));

}                    ));
                    __builder.CloseComponent();
                }
                else
                {
                    __builder.OpenComponent<Ralrorex.GUI.Shared.NewButton>(24);
                    __builder.AddAttribute(25, "Type", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Ralrorex.GUI.Shared.NewButton.Style>(NewButton.Style.Blue));
                    __builder.AddAttribute(26, "RalrorexIcon", "t");
                    __builder.AddAttribute(27, "OnClick", () => ShowAdd());
                    __builder.AddAttribute(28, "ChildContent", (RenderFragment)((__builder2) => {
                        __builder2.AddContent(29, guiTextManager.GetTextFirstUpper(36, controlPanel.Settings.Language));

}                    ));
                    __builder.CloseComponent();
                    __builder.AddMarkupContent(30, "\r\n   ");
                    __builder.OpenComponent<Ralrorex.GUI.Shared.NewButton>(31);
                    __builder.AddAttribute(32, "Type", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Ralrorex.GUI.Shared.NewButton.Style>(NewButton.Style.Blue));
                    __builder.AddAttribute(33, "RalrorexIcon", "j");
                    __builder.AddAttribute(34, "OnClick", () => ShowRemove());
                    __builder.AddAttribute(35, "ChildContent", (RenderFragment)((__builder2) => {
                        __builder2.AddContent(36, guiTextManager.GetTextFirstUpper(37, controlPanel.Settings.Language));

}                    ));
                    __builder.CloseComponent();
                }
                // Only one edit button renders: a red one that turns edit mode off while it is on,
                // or a blue one that turns it on while it is off.
                if (editMode)
                {
                    __builder.OpenComponent<Ralrorex.GUI.Shared.NewButton>(37);
                    __builder.AddAttribute(38, "Type", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Ralrorex.GUI.Shared.NewButton.Style>(NewButton.Style.Red));
                    __builder.AddAttribute(39, "RalrorexIcon", "v");
                    __builder.AddAttribute(40, "OnClick", () => ChangeEditMode(false));
                    __builder.AddAttribute(41, "ChildContent", (RenderFragment)((__builder2) => {
                        __builder2.AddContent(42, guiTextManager.GetTextFirstUpper(227, controlPanel.Settings.Language));

}                    ));
                    __builder.CloseComponent();
                }
                else
                {
                    __builder.OpenComponent<Ralrorex.GUI.Shared.NewButton>(43);
                    __builder.AddAttribute(44, "Type", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Ralrorex.GUI.Shared.NewButton.Style>(NewButton.Style.Blue));
                    __builder.AddAttribute(45, "RalrorexIcon", "w");
                    __builder.AddAttribute(46, "OnClick", () => ChangeEditMode(true));
                    __builder.AddAttribute(47, "ChildContent", (RenderFragment)((__builder2) => {
                        __builder2.AddContent(48, guiTextManager.GetTextFirstUpper(228, controlPanel.Settings.Language));

}                    ));
                    __builder.CloseComponent();
                }
                __builder.CloseElement();
            }
            // Add modal: a heading, a close cross, one selectable table for the current mode, and
            // confirm and cancel buttons. Its table binds to whatever list ShowAdd last loaded.
            __builder.OpenComponent<Ralrorex.GUI.Shared.NewModal>(49);
            __builder.AddAttribute(50, "Size", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Ralrorex.GUI.Shared.NewModal.ModalSize>(NewModal.ModalSize.Large));
            __builder.AddAttribute(51, "ChildContent", (RenderFragment)((__builder2) => {
                __builder2.OpenElement(52, "div");
                __builder2.AddAttribute(53, "class", "_new-modal-heading");
                __builder2.OpenElement(54, "div");
                // Heading text id 48 in group mode and 44 in node mode.
                __builder2.AddContent(55, Groups ? guiTextManager.GetTextFirstUpper(48, controlPanel.Settings.Language) : guiTextManager.GetTextFirstUpper(44, controlPanel.Settings.Language));
                __builder2.CloseElement();
                __builder2.OpenElement(56, "div");
                __builder2.AddAttribute(57, "class", "storno");
                // The cross and the cancel button only hide the modal; the table selection is not
                // read.
                __builder2.AddAttribute(58, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, new Action(() => add.Hide())));
                __builder2.AddMarkupContent(59, "×");
                __builder2.CloseElement();
                __builder2.CloseElement();
                if (Groups)
                {
                    __builder2.OpenComponent<Ralrorex.GUI.Shared.NewTable<Ralrorex.Core.Group>>(60);
                    __builder2.AddAttribute(61, "Items", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<List<Group>>(allGroups));
                    __builder2.AddAttribute(62, "Labels", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<List<string>>(groupLabels));
                    __builder2.AddAttribute(63, "Style", "grid-template-columns: 3rem 1fr;");
                    // Group tables have one data column, so the column index is ignored and the
                    // name is returned for every cell.
                    __builder2.AddAttribute(64, "GetItemCellLabel", (Group group, int index) => group.Name);
                    // Case-insensitive substring match of the trimmed search text against the
                    // name. Blank text matches every group, because Contains of an empty string is
                    // true.
                    __builder2.AddAttribute(65, "SearchFunc", (Group group, int index, string text) => group.Name.ToLower().Contains(text.Trim().ToLower()));
                    __builder2.AddAttribute(66, "SearchLine", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(true));
                    __builder2.AddAttribute(67, "Ordering", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(true));
                    __builder2.AddAttribute(68, "SelectionColumn", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(true));
                    // Keeps the live table so Add can read its SelectedItems.
                    __builder2.AddComponentReferenceCapture(69, (__value) => {
                        addGroupsTab = (Ralrorex.GUI.Shared.NewTable<Ralrorex.Core.Group>)__value;
                    }
                    );
                    __builder2.CloseComponent();
                }
                else
                {
                    __builder2.OpenComponent<Ralrorex.GUI.Shared.NewTable<Ralrorex.Core.Node>>(70);
                    __builder2.AddAttribute(71, "Items", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<List<Node>>(allNodes));
                    __builder2.AddAttribute(72, "Labels", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<List<string>>(nodeLabels));
                    __builder2.AddAttribute(73, "Style", "grid-template-columns: 3rem 1fr 4rem 1fr 1fr;");
                    // Node cells and per-column search are handled by NodeGetItemCellLabel and
                    // NodeSearchFunc, which use the same column indexes as nodeLabels.
                    __builder2.AddAttribute(74, "GetItemCellLabel", (Node node, int index) => NodeGetItemCellLabel(node, index));
                    __builder2.AddAttribute(75, "SearchFunc", (Node node, int index, string text) => NodeSearchFunc(node, index, text));
                    __builder2.AddAttribute(76, "SearchLine", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(true));
                    __builder2.AddAttribute(77, "Ordering", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(true));
                    __builder2.AddAttribute(78, "SelectionColumn", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(true));
                    __builder2.AddComponentReferenceCapture(79, (__value) => {
                        addNodesTab = (Ralrorex.GUI.Shared.NewTable<Ralrorex.Core.Node>)__value;
                    }
                    );
                    __builder2.CloseComponent();
                }
                __builder2.OpenElement(80, "div");
                __builder2.AddAttribute(81, "class", "_new-modal-buttons");
                __builder2.OpenComponent<Ralrorex.GUI.Shared.NewButton>(82);
                __builder2.AddAttribute(83, "Type", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Ralrorex.GUI.Shared.NewButton.Style>(NewButton.Style.Red));
                // Confirm calls Add, which reads the selection, hides this modal and collapses the
                // toolbar.
                __builder2.AddAttribute(84, "OnClick", () => Add());
                __builder2.AddAttribute(85, "ChildContent", (RenderFragment)((__builder3) => {
                    __builder3.AddContent(86, guiTextManager.GetTextFirstUpper(46, controlPanel.Settings.Language));

}                ));
                __builder2.CloseComponent();
                __builder2.AddMarkupContent(87, "\r\n  ");
                __builder2.OpenComponent<Ralrorex.GUI.Shared.NewButton>(88);
                __builder2.AddAttribute(89, "Type", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Ralrorex.GUI.Shared.NewButton.Style>(NewButton.Style.Gray));
                __builder2.AddAttribute(90, "OnClick", () => add.Hide());
                __builder2.AddAttribute(91, "ChildContent", (RenderFragment)((__builder3) => {
                    __builder3.AddContent(92, guiTextManager.GetTextFirstUpper(4, controlPanel.Settings.Language));

}                ));
                __builder2.CloseComponent();
                __builder2.CloseElement();
            }
            )
            );
            // Show, Hide and the close cross all go through this reference.
            __builder.AddComponentReferenceCapture(93, (__value) => {
                add = (Ralrorex.GUI.Shared.NewModal)__value;
            }
            );
            __builder.CloseComponent();
            __builder.AddMarkupContent(94, "\r\n\r\n");
            // Remove modal, built like the add modal but with heading ids 49 and 47. Its tables
            // are stored in removeGroupsTab and removeNodesTab, and its confirm button calls
            // Remove.
            __builder.OpenComponent<Ralrorex.GUI.Shared.NewModal>(95);
            __builder.AddAttribute(96, "Size", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Ralrorex.GUI.Shared.NewModal.ModalSize>(NewModal.ModalSize.Large));
            __builder.AddAttribute(97, "ChildContent", (RenderFragment)((__builder2) => {
                __builder2.OpenElement(98, "div");
                __builder2.AddAttribute(99, "class", "_new-modal-heading");
                __builder2.OpenElement(100, "div");
                __builder2.AddContent(101, Groups ? guiTextManager.GetTextFirstUpper(49, controlPanel.Settings.Language) : guiTextManager.GetTextFirstUpper(47, controlPanel.Settings.Language));
                __builder2.CloseElement();
                __builder2.OpenElement(102, "div");
                __builder2.AddAttribute(103, "class", "storno");
                __builder2.AddAttribute(104, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, new Action(() => remove.Hide())));
                __builder2.AddMarkupContent(105, "×");
                __builder2.CloseElement();
                __builder2.CloseElement();
                if (Groups)
                {
                    __builder2.OpenComponent<Ralrorex.GUI.Shared.NewTable<Ralrorex.Core.Group>>(106);
                    __builder2.AddAttribute(107, "Items", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<List<Group>>(allGroups));
                    __builder2.AddAttribute(108, "Labels", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<List<string>>(groupLabels));
                    __builder2.AddAttribute(109, "Style", "grid-template-columns: 3rem 1fr;");
                    __builder2.AddAttribute(110, "GetItemCellLabel", (Group group, int index) => group.Name);
                    __builder2.AddAttribute(111, "SearchFunc", (Group group, int index, string text) => group.Name.ToLower().Contains(text.Trim().ToLower()));
                    __builder2.AddAttribute(112, "SearchLine", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(true));
                    __builder2.AddAttribute(113, "Ordering", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(true));
                    __builder2.AddAttribute(114, "SelectionColumn", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(true));
                    // Remove reads this table's selection.
                    __builder2.AddComponentReferenceCapture(115, (__value) => {
                        removeGroupsTab = (Ralrorex.GUI.Shared.NewTable<Ralrorex.Core.Group>)__value;
                    }
                    );
                    __builder2.CloseComponent();
                }
                else
                {
                    __builder2.OpenComponent<Ralrorex.GUI.Shared.NewTable<Ralrorex.Core.Node>>(116);
                    __builder2.AddAttribute(117, "Items", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<List<Node>>(allNodes));
                    __builder2.AddAttribute(118, "Labels", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<List<string>>(nodeLabels));
                    __builder2.AddAttribute(119, "Style", "grid-template-columns: 3rem 1fr 4rem 1fr 1fr;");
                    __builder2.AddAttribute(120, "GetItemCellLabel", (Node node, int index) => NodeGetItemCellLabel(node, index));
                    __builder2.AddAttribute(121, "SearchFunc", (Node node, int index, string text) => NodeSearchFunc(node, index, text));
                    __builder2.AddAttribute(122, "SearchLine", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(true));
                    __builder2.AddAttribute(123, "Ordering", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(true));
                    __builder2.AddAttribute(124, "SelectionColumn", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(true));
                    // Remove reads this table's selection in node mode.
                    __builder2.AddComponentReferenceCapture(125, (__value) => {
                        removeNodesTab = (Ralrorex.GUI.Shared.NewTable<Ralrorex.Core.Node>)__value;
                    }
                    );
                    __builder2.CloseComponent();
                }
                __builder2.OpenElement(126, "div");
                __builder2.AddAttribute(127, "class", "_new-modal-buttons");
                __builder2.OpenComponent<Ralrorex.GUI.Shared.NewButton>(128);
                __builder2.AddAttribute(129, "Type", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Ralrorex.GUI.Shared.NewButton.Style>(NewButton.Style.Red));
                // Confirm removes the selected rows; cancel and the cross only hide the modal.
                __builder2.AddAttribute(130, "OnClick", () => Remove());
                __builder2.AddAttribute(131, "ChildContent", (RenderFragment)((__builder3) => {
                    __builder3.AddContent(132, guiTextManager.GetTextFirstUpper(50, controlPanel.Settings.Language));

}                ));
                __builder2.CloseComponent();
                __builder2.AddMarkupContent(133, "\r\n  ");
                __builder2.OpenComponent<Ralrorex.GUI.Shared.NewButton>(134);
                __builder2.AddAttribute(135, "Type", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Ralrorex.GUI.Shared.NewButton.Style>(NewButton.Style.Gray));
                __builder2.AddAttribute(136, "OnClick", () => remove.Hide());
                __builder2.AddAttribute(137, "ChildContent", (RenderFragment)((__builder3) => {
                    __builder3.AddContent(138, guiTextManager.GetTextFirstUpper(4, controlPanel.Settings.Language));

}                ));
                __builder2.CloseComponent();
                __builder2.CloseElement();
            }
            )
            );
            __builder.AddComponentReferenceCapture(139, (__value) => {
                remove = (Ralrorex.GUI.Shared.NewModal)__value;
            }
            );
            __builder.CloseComponent();
        }
        /// <summary>
        /// Toggles the state, so one handler serves both the collapsed and the expanded handle.
        /// </summary>
        private void Collapse()
        {
            Collapsed = !Collapsed;
            StateHasChanged();
        }

        /// <summary>
        /// Lets a parent set the state directly. StateHasChanged is needed because a call from
        /// outside does not come through this component's event callbacks, so Blazor would not
        /// re-render on its own.
        /// </summary>
        public void Collapse(bool state)
        {
            Collapsed = state;
            StateHasChanged();
        }

        /// <summary>
        /// Refreshes the add table's rows on each opening, so they reflect the floorplan's current
        /// contents rather than those at start-up.
        /// </summary>
        private void ShowAdd()
        {
            if (Groups)
            {
                // Keeps the ControlPanel groups that the floorplan's group list does not contain.
                // For example, with groups A, B and C where B is already placed, the table lists A
                // and C.
                allGroups = controlPanel.Groups.FindAll(g => !Floorplan.GetGroups().Contains(g));
            }
            else
            {
                // Node mode lists whatever GetNodes returns for the floorplan's current nodes and
                // a type list holding only Ralrorex_PushButton.
                allNodes = controlPanel.GetNodes(Floorplan.GetNodes(), new List<NodeType>() { NodeType.Ralrorex_PushButton });
            }
            // The list is replaced before the modal opens, so the table gets the new rows on the
            // next render.
            add.Show();
        }

        /// <summary>
        /// Lists only what is on the floorplan now, so the remove table offers nothing else.
        /// </summary>
        private void ShowRemove()
        {
            if (Groups)
            {
                allGroups = Floorplan.GetGroups();
            }
            else
            {
                allNodes = Floorplan.GetNodes();
            }
            remove.Show();
        }

        /// <summary>
        /// Adds each selected row to the floorplan at its own GetAddPoint result, then hides the
        /// modal, collapses the toolbar and turns edit mode on, which EditModeChanged reports as
        /// true. With no rows selected, nothing is added, but the toolbar still collapses and edit
        /// mode still switches on.
        /// </summary>
        private void Add()
        {
            if (Groups)
            {
                // Group mode reads addGroupsTab and node mode reads addNodesTab, each captured
                // when the add modal last rendered in that mode.
                foreach (var item in addGroupsTab.SelectedItems())
                {
                    // Each item gets its own GroupLocation built from the group and the point
                    // returned by GetAddPoint.
                    controlPanel.AddToFloorplan(Floorplan, new GroupLocation(item, FloorplanBackground.GetAddPoint()));
                }
            }
            else
            {
                foreach (var item in addNodesTab.SelectedItems())
                {
                    // Each selected node is wrapped in a NodeLocation with the point from
                    // GetAddPoint.
                    controlPanel.AddToFloorplan(Floorplan, new NodeLocation(item, FloorplanBackground.GetAddPoint()));
                }
            }
            add.Hide();
            // Set before ChangeEditMode, whose StateHasChanged then renders the collapsed handle
            // together with the new edit button.
            Collapsed = true;
            ChangeEditMode(true);
            StateHasChanged();
        }

        /// <summary>
        /// Removes every selected row from the floorplan through ControlPanel, hides the modal and
        /// expands the toolbar; edit mode is left unchanged. With no rows selected, only the hide
        /// and the expand happen.
        /// </summary>
        private void Remove()
        {
            if (Groups)
            {
                foreach (var item in removeGroupsTab.SelectedItems())
                {
                    // The group itself is passed, not a location; ControlPanel finds what to
                    // remove from the floorplan.
                    controlPanel.RemoveFromFloorplan(Floorplan, item);
                }
            }
            else
            {
                foreach (var item in removeNodesTab.SelectedItems())
                {
                    controlPanel.RemoveFromFloorplan(Floorplan, item);
                }
            }
            remove.Hide();
            Collapsed = false;
            StateHasChanged();
        }

        /// <summary>
        /// Stores the flag for the next render, passes it to the parent if a callback is set, and
        /// re-renders. It is called from both edit buttons and from Add.
        /// </summary>
        private void ChangeEditMode(bool value)
        {
            editMode = value;
            EditModeChanged?.Invoke(value);
            StateHasChanged();
        }

        /// <summary>
        /// Maps a data column index to the cell text, in the order of nodeLabels: name, number,
        /// connected device, gateway name. Any other index gives an empty string; for example, a
        /// node numbered 12 shows "12" in column 1.
        /// </summary>
        private string NodeGetItemCellLabel(Node node, int columnIndex)
        {
            switch (columnIndex)
            {
                case 0: return node.Name;
                case 1: return node.Number.ToString();
                // The device value is shown as its ToString text, and NodeSearchFunc searches that
                // same text.
                case 2: return node.ConnectedDevice.ToString();
                case 3: return node.Gateway.Name;
                default: return "";
            }
        }

        /// <summary>
        /// Filters on one column. The search text is trimmed and lowered, and blank text matches
        /// every node. Otherwise the column's text must contain it: columns 0, 2 and 3 compare in
        /// lower case, and column 1 compares the number's digits, so " 4 " matches nodes 14 and 40.
        /// Any other index never matches.
        /// </summary>
        private bool NodeSearchFunc(Node node, int columnIndex, string text)
        {
            text = text.Trim().ToLower();
            // Checked after trimming, so text made only of spaces also matches every node.
            if (string.IsNullOrEmpty(text))
            {
                return true;
            }
            switch (columnIndex)
            {
                case 0: return node.Name.ToLower().Contains(text);
                case 1: return node.Number.ToString().Contains(text);
                case 2: return node.ConnectedDevice.ToString().ToLower().Contains(text);
                case 3: return node.Gateway.Name.ToLower().Contains(text);
                default: return false;
            }
        }
    }
}
