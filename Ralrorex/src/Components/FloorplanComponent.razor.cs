/*
 * Shows a floor plan image that can be dragged and zoomed with the mouse, the wheel or touch, and
 * lays node or group markers over it. For the SA, Admin and PowerUser roles it also adds slide-in
 * panels for filtering markers and modal grids for adding or removing items. The image's pixel
 * size is read from the file with SkiaSharp, and the wrapper's size is measured through JavaScript
 * interop after the first render. All view state sits in planSize (the drawn size) and centerPoint
 * (the canvas position of the image centre). The event handlers change these,
 * CenterPointCorrection clamps them, and each render passes them to the marker components as
 * CenterPoint and Scale. Adding and removing items goes through ControlPanel, and the floorplan's
 * change events trigger re-renders.
 */
using Blazorise;
using Blazorise.DataGrid;
using JBlazor;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Hosting;
using Microsoft.JSInterop;
using Ralrorex.Core;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Size = System.Drawing.Size;
using Action = System.Action;

namespace Ralrorex.Components
{
    /// <summary>
    /// Implements IDisposable so that the handlers attached in OnInitialized are detached when the
    /// component leaves the render tree.
    /// </summary>
    public class FloorplanComponent : ComponentBase, IDisposable
    {
        [Inject]
        private BrowserResizeService browserResizeService { get; set; }
        [Inject]
        private IHostingEnvironment environment { get; set; }
        [Inject]
        private ControlPanel controlPanel { get; set; }
        [Inject]
        private NavigationManager navigatioin { get; set; }
        [Inject]
        IJSRuntime jsRuntime { get; set; }

        NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        [Parameter]
        public Floorplan FloorplanObject { get; set; }
        [Parameter]
        public bool EditMode { get; set; }
        [Parameter]
        public bool ShowGroups { get; set; }
        [Parameter]
        public bool ShowLabel { get; set; }

        /// <summary>
        /// Invoked after AddNode or AddGroup has passed the selected items to ControlPanel and
        /// before the modal closes; it carries no data about what was added.
        /// </summary>
        [Parameter]
        public Action ItemAdded { get; set; }




        /// <summary>
        /// Pixel size of the canvasWrapper div, measured through getCanvasSize after the first
        /// render and after each browser resize; until then it is 100×100. Its height also sets the
        /// div's inline height.
        /// </summary>
        Size canvasSize = new Size(100, 100);
        /// <summary>
        /// Size at which the image is drawn, in canvas pixels; its width divided by
        /// planOriginalSize.Width gives the scale handed to the marker components.
        /// </summary>
        SizeF planSize = new SizeF(100f, 100f);
        /// <summary>
        /// Intrinsic pixel size of the current image file as returned by GetSize; it is (0,0) when
        /// the header could not be decoded.
        /// </summary>
        SizeF planOriginalSize = new SizeF(100f, 100f);

        /// <summary>
        /// Web-root-relative path that serves both as the img src and, through GetSize, as the path
        /// of the file on disk.
        /// </summary>
        private string planFile;

        /// <summary>
        /// Position of the image centre inside the canvas; the img left and top are this point
        /// minus half of planSize.
        /// </summary>
        PointF centerPoint = new PointF(50f, 50f);

        /// <summary>
        /// True while a left-button drag or a touch is in progress; the markers are not rendered
        /// while it is set.
        /// </summary>
        private bool isMouseDown = false;
        /// <summary>
        /// Last pointer position: screen coordinates during a drag, canvas-relative coordinates
        /// while zooming around the cursor or the pinch centre.
        /// </summary>
        private PointF mousePoint;

        /// <summary>
        /// Physical folder under the web root, used only to check whether the plan file exists.
        /// </summary>
        string folderWebPlans;
        private string planFileNoImage = "data/noimage.png";

        /// <summary>
        /// Right offset of the two slide-in panels: -250 hides a panel and 0 shows it. Each toggle
        /// tab is drawn 250px further left than its panel.
        /// </summary>
        int rightPanel = -250;
        int rightFilter = -250;

        /// <summary>
        /// Node filters read by IsNodeShown, one per node type or PowerSwitch device; ShowAllNodes
        /// sets them all back to true.
        /// </summary>
        bool showMicroDali = true;
        bool showDali = true;
        bool showPSLight = true;
        bool showPSPlug = true;
        bool showPSClima = true;
        bool showPSUnknown = true;
        bool showLux = true;

        /// <summary>
        /// Group filters set from the filter panel while ShowGroups is on; ShowAllGroups resets
        /// them to true.
        /// </summary>
        bool showGroupAuto = true;
        bool showGroupDali = true;
        bool showGroupPS = true;
        /// <summary>
        /// Finger distance at the previous pinch step and at the current one, in whole screen
        /// pixels; both are 0 when no pinch is active.
        /// </summary>
        double touchScale = 0;
        double touchDistance = 0;
        /// <summary>
        /// Read by ShouldRender and set on every mouse move; it lets ShouldRender drop one render
        /// request.
        /// </summary>
        bool PreventRender;
        /// <summary>
        /// Set by OnParametersSet so that ShouldRender still lets a parameter update through while
        /// PreventRender is set.
        /// </summary>
        bool parametersHasSet;

        /// <summary>
        /// Location given to newly added nodes and groups, in image pixels relative to the image
        /// centre. FitPlanToView and CenterPointCorrection recompute it so that it maps to 90%
        /// across and 10% down the visible canvas.
        /// </summary>
        PointF addObjectPoint = new PointF(50f, 50f);

        /// <summary>
        /// Filled by the component reference capture in RenderModal; they stay null until the
        /// authorized modal markup has rendered, so the Show handlers depend on that render.
        /// </summary>
        Modal modalAddNode;
        Modal modalAddGroup;
        Modal modalRemoveNode;
        Modal modalRemoveGroup;

        bool nameToSave = false;
        bool descriptionToSave = false;
        string name;
        string description;
        int value;

        /// <summary>
        /// Set once a touch gesture has driven a panel or a zoom button, so that the mouse events
        /// browsers usually emulate after a tap don't act a second time.
        /// </summary>
        private bool touch = false;

        /// <summary>
        /// When true, only nodes whose Connected is false pass the node filter.
        /// </summary>
        bool showUnconnected = false;

        /// <summary>
        /// Rows of the open node modal's grid, rebuilt each time a node modal opens. The two
        /// filtered lists hold the rows the grid last reported after filtering; the header checkbox
        /// toggles only these.
        /// </summary>
        List<NodeLocationSelect> allNodes;
        List<NodeLocationSelect> filteredAddNodes;
        List<NodeLocationSelect> filteredRemoveNodes;

        /// <summary>
        /// Group counterparts of the node lists, rebuilt each time a group modal opens.
        /// </summary>
        List<GroupLocationSelect> allGroups;
        List<GroupLocationSelect> filteredAddGroups;
        List<GroupLocationSelect> filteredRemoveGroups;

        #region Layout

        /// <summary>
        /// Builds the view by hand with RenderTreeBuilder, in this order: the authorized panels,
        /// then the canvas div with the image, markers and zoom buttons, then the authorized
        /// modals. Sequence numbers are fixed per source position, and the marker components reuse
        /// one number inside each loop.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<AuthorizeView>(0);
            // AuthorizeView treats the comma-separated roles as alternatives, so any one of the
            // three roles shows the panels; users without these roles still see the plan and the
            // markers.
            builder.AddAttribute(1, "Roles", "SA,Admin,PowerUser");
            builder.AddAttribute(2, "Authorized", (RenderFragment<AuthenticationState>)(context => RenderPanels));
            builder.CloseComponent();

            builder.OpenElement(3, "div");
            // The height comes from the measured canvasSize, so setting canvasSize to 0 in
            // Browser_OnResize collapses the div before it is measured again.
            builder.AddAttribute(4, "style", "height: " + canvasSize.Height + "px; cursor:move; position:relative; margin-top:0px;");
            builder.AddAttribute(5, "id", "canvasWrapper");
            // All pointer input is handled on the wrapper; the image has pointer-events:none, so
            // it never takes the events itself.
            builder.AddAttribute(6, "onwheel", EventCallback.Factory.Create<WheelEventArgs>(this, BECanvas_OnMouseWheel));
            builder.AddAttribute(7, "onmousedown", EventCallback.Factory.Create<MouseEventArgs>(this, BECanvas_OnMouseDown));
            builder.AddAttribute(8, "ontouchstart", EventCallback.Factory.Create<TouchEventArgs>(this, BECanvas_OnTouchStart));
            builder.AddAttribute(9, "onmouseup", EventCallback.Factory.Create<MouseEventArgs>(this, BECanvas_OnMouseUp));
            builder.AddAttribute(10, "ontouchend", EventCallback.Factory.Create<TouchEventArgs>(this, BECanvas_OnTouchEnd));
            builder.AddAttribute(11, "onmousemove", EventCallback.Factory.Create<MouseEventArgs>(this, BECanvas_OnMouseMove));
            builder.AddAttribute(12, "ontouchmove", EventCallback.Factory.Create<TouchEventArgs>(this, BECanvas_OnTouchMove));

            builder.OpenElement(13, "img");
            builder.AddAttribute(14, "src", planFile);
            // Numbers are written with invariant culture so decimals always use a dot, whatever
            // the server culture; a decimal comma would not be valid CSS.
            builder.AddAttribute(15, "style", "position:absolute;" +
                " width:" + planSize.Width.ToString(CultureInfo.InvariantCulture) + "px;" +
                " height:" + planSize.Height.ToString(CultureInfo.InvariantCulture) + "px;" +
                " left: " + (centerPoint.X - planSize.Width / 2f).ToString(CultureInfo.InvariantCulture) + "px;" +
                " top: " + (centerPoint.Y - planSize.Height / 2f).ToString(CultureInfo.InvariantCulture) + "px;" +
                " user-select:none; touch-action:none; pointer-events:none;");
            builder.AddAttribute(16, "id", "floorplan-img");
            builder.CloseElement();

            if (FloorplanObject != null)
            {
                // While a drag or a touch is active the markers are left out and only the image
                // moves; they return on the first render after release.
                if (!isMouseDown)
                {
                    if (ShowGroups)
                    {
                        foreach (GroupLocation groupLocation in FloorplanObject.Groups)
                        {
                            // Groups that contain a DaliBridge follow showGroupDali; all other
                            // groups follow showGroupPS.
                            if (groupLocation.Group.ContainsDali ? showGroupDali : showGroupPS)
                            {
                                builder.OpenComponent<GroupLocationComponent>(17);
                                builder.AddAttribute(18, "GroupLocationObject", groupLocation);
                                builder.AddAttribute(19, "CenterPoint", centerPoint);
                                builder.AddAttribute(20, "Scale", GetActualScale());
                                builder.AddAttribute(21, "EditMode", EditMode);
                                builder.CloseComponent();
                            }
                        }
                    }
                    else
                    {
                        foreach (NodeLocation nodeLocation in FloorplanObject.Nodes)
                        {
                            // A node is drawn only if its type filter is on; when showUnconnected
                            // is set, it must also be disconnected.
                            if (IsNodeShown(nodeLocation.Node) && (!showUnconnected || !nodeLocation.Node.Connected))
                            {
                                builder.OpenComponent<NodeLocationComponent>(22);
                                builder.AddAttribute(23, "NodeLocationObject", nodeLocation);
                                builder.AddAttribute(24, "CenterPoint", centerPoint);
                                // The scale is recomputed per marker from planSize, so every
                                // marker sees the same zoom as the image drawn above.
                                builder.AddAttribute(25, "Scale", GetActualScale());
                                builder.AddAttribute(26, "EditMode", EditMode);
                                builder.AddAttribute(27, "ShowLabel", ShowLabel);
                                builder.CloseComponent();
                            }
                        }
                    }
                }

                // The zoom buttons pass different delegates for click and touchstart, so ZoomIn
                // and ZoomOut can ignore the click that follows a tap.
                RenderToolButton(builder, 28, "add-node-icon", "bottom:160px;", () => ZoomIn(false), () => ZoomIn(true), "Přiblížit", IconName.Add, null);
                RenderToolButton(builder, 29, "add-node-icon", "bottom:100px;", () => ZoomOut(false), () => ZoomOut(true), "Oddálit", "fas fa-minus", null);
                // The fit button passes FitPlanToView for both events; running it twice gives the
                // same result, so a tap followed by a click does no harm.
                RenderToolButton(builder, 30, "fit-to-page-icon", null, FitPlanToView, FitPlanToView, "Vyplnit", IconName.Expand, "font-size:35px;padding-top:2px;");
            }
            builder.CloseElement();

            // Modals sit in their own AuthorizeView, so their Modal references are only captured
            // for users with one of the listed roles.
            builder.OpenComponent<AuthorizeView>(31);
            builder.AddAttribute(32, "Roles", "SA,Admin,PowerUser");
            builder.AddAttribute(33, "ChildContent", (RenderFragment<AuthenticationState>)(context => RenderModals));
            builder.CloseComponent();
        }

        /// <summary>
        /// Maps a node to its filter flag. Push buttons, and any type or PowerSwitch device not
        /// listed here, return false and are never drawn.
        /// </summary>
        private bool IsNodeShown(Node node)
        {
            if (node.Type == NodeType.Microrisc_DaliBridge) return showMicroDali;
            if (node.Type == NodeType.Ralrorex_DaliBridge) return showDali;
            if (node.Type == NodeType.Ralrorex_Luxmeter) return showLux;
            if (node.Type == NodeType.Ralrorex_PowerSwitch)
            {
                if (node.ConnectedDevice == Device.LIGHT) return showPSLight;
                if (node.ConnectedDevice == Device.PLUG) return showPSPlug;
                if (node.ConnectedDevice == Device.CLIMA) return showPSClima;
                if (node.ConnectedDevice == Device.UNKNOWN) return showPSUnknown;
            }
            return false;
        }

        /// <summary>
        /// Draws the group panels or the node panels, depending on ShowGroups; each pair is an
        /// action panel and a filter panel. Nothing is drawn when there is no floorplan.
        /// </summary>
        private void RenderPanels(RenderTreeBuilder builder)
        {
            if (FloorplanObject == null)
            {
                return;
            }

            if (ShowGroups)
            {
                // The group branch uses region numbers 0 and 1 and the node branch uses 2 and 3,
                // so switching ShowGroups replaces the regions instead of diffing them against
                // each other.
                RenderPanel(builder, 0, rightPanel, 62, 900, "fa-lightbulb", ShowPanel, TogglePanel, HidePanel, content =>
                {
                    RenderPanelButton(content, 0, "Přidat skupinu", ModalAddGroupShow);
                    RenderPanelButton(content, 1, "Odebrat skupinu", ModalRemoveGroupShow);
                });
                RenderPanel(builder, 1, rightFilter, 124, 800, "fa-filter", ShowFilter, ToggleFilter, HideFilter, content =>
                {
                    RenderPanelButton(content, 0, "Zobrazit vše", ShowAllGroups);
                    // Each filter check gets a setter and a getter expression for the same field.
                    // A change only updates the field and re-renders; the marker loop in
                    // BuildRenderTree applies the filter.
                    RenderFilterCheck(content, 1, showGroupAuto, v => showGroupAuto = v, () => showGroupAuto, "Řízená luxmetry");
                    RenderFilterCheck(content, 2, showGroupDali, v => showGroupDali = v, () => showGroupDali, "Má DaliBridge");
                    RenderFilterCheck(content, 3, showGroupPS, v => showGroupPS = v, () => showGroupPS, "Má pouze PowerSwitch");
                });
                return;
            }

            // Node action panel: both buttons rebuild allNodes before opening their modal.
            RenderPanel(builder, 2, rightPanel, 62, 900, "fa-lightbulb", ShowPanel, TogglePanel, HidePanel, content =>
            {
                RenderPanelButton(content, 0, "Přidat prvek", ModalAddNodeShow);
                RenderPanelButton(content, 1, "Odebrat prvek", ModalRemoveNodeShow);
            });
            RenderPanel(builder, 3, rightFilter, 124, 800, "fa-filter", ShowFilter, ToggleFilter, HideFilter, content =>
            {
                RenderPanelButton(content, 0, "Zobrazit vše", ShowAllNodes);
                RenderFilterCheck(content, 1, showUnconnected, v => showUnconnected = v, () => showUnconnected, "Pouze nepřipojené");
                RenderFilterCheck(content, 2, showMicroDali, v => showMicroDali = v, () => showMicroDali, "Microrisc DaliBridge");
                RenderFilterCheck(content, 3, showDali, v => showDali = v, () => showDali, "Ralrorex DaliBridge");
                RenderFilterCheck(content, 4, showPSLight, v => showPSLight = v, () => showPSLight, "PowerSwitch - světlo");
                RenderFilterCheck(content, 5, showPSPlug, v => showPSPlug = v, () => showPSPlug, "PowerSwitch - zásuvka");
                RenderFilterCheck(content, 6, showPSClima, v => showPSClima = v, () => showPSClima, "PowerSwitch - klimatizace");
                RenderFilterCheck(content, 7, showPSUnknown, v => showPSUnknown = v, () => showPSUnknown, "PowerSwitch - neurčené");
                RenderFilterCheck(content, 8, showLux, v => showLux = v, () => showLux, "Luxmetr");
            });
        }

        /// <summary>
        /// Wraps its output in a region so the inner sequence numbers can restart at 0 without
        /// clashing with the caller's. With a mouse, pressing the tab shows the panel and leaving
        /// the panel hides it; with touch, touchstart on the tab toggles it. Example: position -250
        /// puts the panel at right:-250px and the tab at right:0px; position 0 moves them to 0 and
        /// 250px.
        /// </summary>
        private void RenderPanel(RenderTreeBuilder builder, int sequence, int position, int top, int zIndex, string icon, Action show, Action toggle, Action hide, RenderFragment content)
        {
            builder.OpenRegion(sequence);
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "floorplan-right-panel-toggle");
            builder.AddAttribute(2, "style", "right:" + (position + 250) + "px;top:" + top + "px;z-index:" + zIndex + ";");
            builder.AddAttribute(3, "onmousedown", EventCallback.Factory.Create<MouseEventArgs>(this, show));
            builder.AddAttribute(4, "ontouchstart", EventCallback.Factory.Create<TouchEventArgs>(this, toggle));
            builder.AddMarkupContent(5, "<i class=\"fas " + icon + "\"></i>");
            builder.CloseElement();
            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "class", "floorplan-right-panel");
            builder.AddAttribute(8, "style", "right: " + position + "px;top:" + top + "px;z-index:" + zIndex + ";");
            builder.AddAttribute(9, "onmouseleave", EventCallback.Factory.Create<MouseEventArgs>(this, hide));
            builder.AddContent(10, content);
            builder.CloseElement();
            builder.CloseRegion();
        }

        /// <summary>
        /// Region-wrapped clickable div; onClick receives no event data.
        /// </summary>
        private void RenderPanelButton(RenderTreeBuilder builder, int sequence, string text, Action onClick)
        {
            builder.OpenRegion(sequence);
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "floorplan-right-panel-btn");
            builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, onClick));
            builder.AddContent(3, text);
            builder.CloseElement();
            builder.CloseRegion();
        }

        /// <summary>
        /// The raw onchange handler and CheckedChanged both invoke setValue, and the onchange path
        /// also calls StateHasChanged. isChecked is passed by value, so the box shows the field as
        /// it was at render time.
        /// </summary>
        private void RenderFilterCheck(RenderTreeBuilder builder, int sequence, bool isChecked, Action<bool> setValue, Expression<Func<bool>> checkedExpression, string caption)
        {
            builder.OpenRegion(sequence);
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "right-panel-check");
            builder.OpenComponent<Check<bool>>(2);
            builder.AddAttribute(3, "Margin", Margin.Is2);
            builder.AddAttribute(4, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, args =>
            {
                setValue((bool)args.Value);
                StateHasChanged();
            }));
            builder.AddAttribute(5, "Checked", isChecked);
            builder.AddAttribute(6, "CheckedChanged", EventCallback.Factory.Create<bool>(this, setValue));
            builder.AddAttribute(7, "CheckedExpression", checkedExpression);
            builder.AddAttribute(8, "ChildContent", (RenderFragment)(text => text.AddContent(9, caption)));
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseRegion();
        }

        /// <summary>
        /// iconName is typed object and receives either an IconName value or a raw CSS class
        /// string, as the zoom-out button passes. The Style attribute is added only when iconStyle
        /// is not null, so the zoom buttons keep the icon's default style.
        /// </summary>
        private void RenderToolButton(RenderTreeBuilder builder, int sequence, string cssClass, string style, Action onClick, Action onTouch, string tooltip, object iconName, string iconStyle)
        {
            builder.OpenRegion(sequence);
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", cssClass);
            builder.AddAttribute(2, "style", style);
            builder.AddAttribute(3, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, onClick));
            builder.AddAttribute(4, "ontouchstart", EventCallback.Factory.Create<TouchEventArgs>(this, onTouch));
            builder.OpenComponent<Tooltip>(5);
            builder.AddAttribute(6, "Text", tooltip);
            builder.AddAttribute(7, "Placement", Placement.Left);
            builder.AddAttribute(8, "ChildContent", (RenderFragment)(content =>
            {
                content.OpenComponent<Blazorise.Icon>(9);
                content.AddAttribute(10, "Name", iconName);
                if (iconStyle != null)
                {
                    content.AddAttribute(11, "Style", iconStyle);
                }
                content.CloseComponent();
            }));
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseRegion();
        }

        /// <summary>
        /// The four modals share RenderModal; each gets a grid, a confirm action and a capture that
        /// stores its Modal instance in the matching field. The filteredDataChanged lambdas copy
        /// the grid's filtered rows into the matching list with ToList.
        /// </summary>
        private void RenderModals(RenderTreeBuilder builder)
        {
            RenderModal(builder, 0, "Přidání prvku",
                grid => RenderNodeGrid(grid, data => filteredAddNodes = data.ToList(), CheckFilteredAddNodes),
                "Přidat vybrané", AddNode, () => modalAddNode.Hide(), modal => modalAddNode = modal);
            RenderModal(builder, 1, "Odebrání prvku",
                grid => RenderNodeGrid(grid, data => filteredRemoveNodes = data.ToList(), CheckFilteredRemoveNodes),
                "Odebrat vybrané", RemoveNode, () => modalRemoveNode.Hide(), modal => modalRemoveNode = modal);
            RenderModal(builder, 2, "Přidání skupiny",
                grid => RenderGroupGrid(grid, data => filteredAddGroups = data.ToList(), CheckFilteredAddGroups),
                "Přidat vybrané", AddGroup, () => modalAddGroup.Hide(), modal => modalAddGroup = modal);
            RenderModal(builder, 3, "Odebrání skupiny",
                grid => RenderGroupGrid(grid, data => filteredRemoveGroups = data.ToList(), CheckFilteredRemoveGroups),
                "Odebrat vybrané", RemoveGroup, () => modalRemoveGroup.Hide(), modal => modalRemoveGroup = modal);
        }

        /// <summary>
        /// Builds the backdrop, header, body and footer. The confirm button runs confirm, which in
        /// all four uses also hides the modal; the cancel button only hides it.
        /// </summary>
        private void RenderModal(RenderTreeBuilder builder, int sequence, string title, RenderFragment body, string confirmText, Action confirm, Action cancel, Action<Modal> capture)
        {
            builder.OpenRegion(sequence);
            builder.OpenComponent<Modal>(0);
            builder.AddAttribute(1, "ChildContent", (RenderFragment)(modal =>
            {
                modal.OpenComponent<ModalBackdrop>(2);
                modal.CloseComponent();
                modal.OpenComponent<ModalContent>(3);
                modal.AddAttribute(4, "IsCentered", true);
                modal.AddAttribute(5, "Size", ModalSize.ExtraLarge);
                modal.AddAttribute(6, "ChildContent", (RenderFragment)(content =>
                {
                    content.OpenComponent<ModalHeader>(7);
                    content.AddAttribute(8, "ChildContent", (RenderFragment)(header =>
                    {
                        header.OpenComponent<ModalTitle>(9);
                        header.AddAttribute(10, "Style", "color: black");
                        header.AddAttribute(11, "ChildContent", (RenderFragment)(text => text.AddContent(12, title)));
                        header.CloseComponent();
                    }));
                    content.CloseComponent();
                    content.OpenComponent<ModalBody>(13);
                    content.AddAttribute(14, "ChildContent", body);
                    content.CloseComponent();
                    content.OpenComponent<ModalFooter>(15);
                    content.AddAttribute(16, "ChildContent", (RenderFragment)(footer =>
                    {
                        footer.OpenComponent<Button>(17);
                        footer.AddAttribute(18, "Color", Blazorise.Color.Danger);
                        footer.AddAttribute(19, "Clicked", EventCallback.Factory.Create(this, confirm));
                        footer.AddAttribute(20, "ChildContent", (RenderFragment)(text => text.AddContent(21, confirmText)));
                        footer.CloseComponent();
                        footer.OpenComponent<Button>(22);
                        footer.AddAttribute(23, "Color", Blazorise.Color.Secondary);
                        footer.AddAttribute(24, "Clicked", EventCallback.Factory.Create(this, cancel));
                        footer.AddAttribute(25, "ChildContent", (RenderFragment)(text => text.AddContent(26, "Storno")));
                        footer.CloseComponent();
                    }));
                    content.CloseComponent();
                }));
                modal.CloseComponent();
            }));
            // The reference capture runs each time the Modal is rendered and overwrites the field
            // with the current instance.
            builder.AddComponentReferenceCapture(27, reference => capture((Modal)reference));
            builder.CloseComponent();
            builder.CloseRegion();
        }

        /// <summary>
        /// Shows allNodes on a single page, because PageSize equals the row count, with per-column
        /// Contains filtering and multi-column sorting. The grid's own row selection is switched
        /// off, and selection lives in NodeLocationSelect.IsSelected.
        /// </summary>
        private void RenderNodeGrid(RenderTreeBuilder builder, Action<IEnumerable<NodeLocationSelect>> filteredDataChanged, Action<bool> checkFiltered)
        {
            builder.OpenComponent<DataGrid<NodeLocationSelect>>(0);
            builder.AddAttribute(1, "Data", allNodes);
            builder.AddAttribute(2, "Filterable", true);
            builder.AddAttribute(3, "FilterMethod", DataGridFilterMethod.Contains);
            builder.AddAttribute(4, "Sortable", true);
            builder.AddAttribute(5, "SortMode", DataGridSortMode.Multiple);
            builder.AddAttribute(6, "Editable", false);
            builder.AddAttribute(7, "PageSize", allNodes.Count);
            builder.AddAttribute(8, "Striped", true);
            // Returning false for every row keeps the grid from selecting rows itself, leaving
            // RowClicked as the only row-level selection.
            builder.AddAttribute(9, "RowSelectable", (Func<NodeLocationSelect, bool>)(item => false));
            builder.AddAttribute(10, "Hoverable", true);
            builder.AddAttribute(11, "RowClicked", EventCallback.Factory.Create<DataGridRowMouseEventArgs<NodeLocationSelect>>(this, args =>
            {
                // Clicking anywhere on a row flips its IsSelected, the same flag the check column
                // shows.
                args.Item.IsSelected = !args.Item.IsSelected;
            }));
            builder.AddAttribute(12, "FilteredDataChanged", filteredDataChanged);
            builder.AddAttribute(13, "ChildContent", (RenderFragment)(columns =>
            {
                columns.OpenComponent<DataGridCheckColumn<NodeLocationSelect>>(14);
                columns.AddAttribute(15, "Field", "IsSelected");
                columns.AddAttribute(16, "Caption", "");
                columns.AddAttribute(17, "Sortable", false);
                columns.AddAttribute(18, "Editable", true);
                columns.AddAttribute(19, "Filterable", true);
                columns.AddAttribute(20, "TextAlignment", TextAlignment.Center);
                columns.AddAttribute(21, "HeaderTextAlignment", TextAlignment.Center);
                // The filter cell of the check column holds a checkbox instead of a text filter;
                // its value is applied to the filtered rows only, through checkFiltered.
                columns.AddAttribute(22, "FilterTemplate", (RenderFragment<FilterContext>)(filterContext => filter =>
                {
                    filter.OpenComponent<Check<bool>>(23);
                    filter.AddAttribute(24, "CheckedChanged", EventCallback.Factory.Create<bool>(this, checkFiltered));
                    filter.CloseComponent();
                }));
                columns.AddAttribute(25, "DisplayTemplate", (RenderFragment<NodeLocationSelect>)(nodeLocationSelect => display =>
                {
                    display.OpenComponent<Check<bool>>(26);
                    // The checkbox reflects IsSelected at render time and writes changes straight
                    // back to the row object.
                    display.AddAttribute(27, "Checked", nodeLocationSelect.IsSelected);
                    display.AddAttribute(28, "CheckedChanged", EventCallback.Factory.Create<bool>(this, selected =>
                    {
                        nodeLocationSelect.IsSelected = selected;
                    }));
                    display.CloseComponent();
                }));
                columns.CloseComponent();

                RenderNodeColumn(columns, 29, "Name", "Název");
                RenderNodeColumn(columns, 30, "Type", "Typ");

                columns.OpenComponent<DataGridColumn<NodeLocationSelect>>(31);
                columns.AddAttribute(32, "Field", "Number");
                columns.AddAttribute(33, "Caption", "Adresa");
                columns.AddAttribute(34, "Sortable", true);
                columns.AddAttribute(35, "Width", "5rem");
                columns.AddAttribute(36, "TextAlignment", TextAlignment.Center);
                columns.CloseComponent();

                RenderNodeColumn(columns, 37, "ConnectedDevice", "Zařízení");
                RenderNodeColumn(columns, 38, "GatewayName", "Brána");
            }));
            builder.CloseComponent();
        }

        /// <summary>
        /// Region-wrapped plain sortable column, so each call can reuse sequence numbers 0 to 3.
        /// </summary>
        private static void RenderNodeColumn(RenderTreeBuilder builder, int sequence, string field, string caption)
        {
            builder.OpenRegion(sequence);
            builder.OpenComponent<DataGridColumn<NodeLocationSelect>>(0);
            builder.AddAttribute(1, "Field", field);
            builder.AddAttribute(2, "Caption", caption);
            builder.AddAttribute(3, "Sortable", true);
            builder.CloseComponent();
            builder.CloseRegion();
        }

        /// <summary>
        /// Same layout as the node grid, but over allGroups and with a single Name column after the
        /// check column.
        /// </summary>
        private void RenderGroupGrid(RenderTreeBuilder builder, Action<IEnumerable<GroupLocationSelect>> filteredDataChanged, Action<bool> checkFiltered)
        {
            builder.OpenComponent<DataGrid<GroupLocationSelect>>(0);
            builder.AddAttribute(1, "Data", allGroups);
            builder.AddAttribute(2, "Filterable", true);
            builder.AddAttribute(3, "FilterMethod", DataGridFilterMethod.Contains);
            builder.AddAttribute(4, "Sortable", true);
            builder.AddAttribute(5, "SortMode", DataGridSortMode.Multiple);
            builder.AddAttribute(6, "Editable", false);
            builder.AddAttribute(7, "PageSize", allGroups.Count);
            builder.AddAttribute(8, "Striped", true);
            builder.AddAttribute(9, "RowSelectable", (Func<GroupLocationSelect, bool>)(item => false));
            builder.AddAttribute(10, "Hoverable", true);
            builder.AddAttribute(11, "RowClicked", EventCallback.Factory.Create<DataGridRowMouseEventArgs<GroupLocationSelect>>(this, args =>
            {
                args.Item.IsSelected = !args.Item.IsSelected;
            }));
            builder.AddAttribute(12, "FilteredDataChanged", filteredDataChanged);
            builder.AddAttribute(13, "ChildContent", (RenderFragment)(columns =>
            {
                columns.OpenComponent<DataGridCheckColumn<GroupLocationSelect>>(14);
                columns.AddAttribute(15, "Field", "IsSelected");
                columns.AddAttribute(16, "Caption", "");
                columns.AddAttribute(17, "Sortable", false);
                columns.AddAttribute(18, "Editable", true);
                columns.AddAttribute(19, "Filterable", true);
                columns.AddAttribute(20, "TextAlignment", TextAlignment.Center);
                columns.AddAttribute(21, "HeaderTextAlignment", TextAlignment.Center);
                columns.AddAttribute(22, "Width", "auto");
                columns.AddAttribute(23, "FilterTemplate", (RenderFragment<FilterContext>)(filterContext => filter =>
                {
                    filter.OpenComponent<Check<bool>>(24);
                    filter.AddAttribute(25, "CheckedChanged", EventCallback.Factory.Create<bool>(this, checkFiltered));
                    filter.CloseComponent();
                }));
                columns.AddAttribute(26, "DisplayTemplate", (RenderFragment<GroupLocationSelect>)(groupLocationSelect => display =>
                {
                    display.OpenComponent<Check<bool>>(27);
                    display.AddAttribute(28, "Checked", groupLocationSelect.IsSelected);
                    display.AddAttribute(29, "CheckedChanged", EventCallback.Factory.Create<bool>(this, selected =>
                    {
                        groupLocationSelect.IsSelected = selected;
                    }));
                    display.CloseComponent();
                }));
                columns.CloseComponent();

                columns.OpenComponent<DataGridColumn<GroupLocationSelect>>(30);
                columns.AddAttribute(31, "Field", "Name");
                columns.AddAttribute(32, "Caption", "Název");
                columns.AddAttribute(33, "Sortable", true);
                columns.CloseComponent();
            }));
            builder.CloseComponent();
        }

        #endregion

        /// <summary>
        /// Lets PreventRender drop one render request. If parameters were set in the meantime, that
        /// render still happens: parametersHasSet is cleared and PreventRender stays set. Otherwise
        /// the render is skipped and PreventRender is cleared. Example: after a mouse move, the
        /// next request without new parameters returns false, and the one after it renders
        /// normally.
        /// </summary>
        protected override bool ShouldRender()
        {
            if (PreventRender)
            {
                if (parametersHasSet)
                {
                    parametersHasSet = false;
                    return true;
                }
                else
                {
                    PreventRender = false;
                    return false;
                }
            }
            else
            {
                return true;
            }
        }

        /// <summary>
        /// The canvasWrapper div exists in the DOM only after the first render, so the canvas is
        /// measured here. getCanvasSize returns the width first, then the height. The plan is then
        /// fitted, and StateHasChanged gives a second render at the correct size.
        /// </summary>
        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            if (firstRender)
            {
                int[] canvasSizeInt = await jsRuntime.InvokeAsync<int[]>("getCanvasSize", "canvasWrapper");
                canvasSize = new Size(canvasSizeInt[0], canvasSizeInt[1]);

                planOriginalSize = GetSize(planFile);
                FitPlanToView();

                StateHasChanged();
            }
        }

        /// <summary>
        /// Resolves the image again from FloorplanObject.File, falling back to the no-image picture
        /// when the file is missing from the plans folder. The view is refitted only when the path
        /// changed, so zoom and pan survive other parameter changes such as EditMode or ShowLabel.
        /// </summary>
        protected override void OnParametersSet()
        {
            string tempPlanFile = planFile;
            if (FloorplanObject != null)
            {
                // Existence is checked on disk under the web root, while the value stored is the
                // relative path that the img tag uses.
                planFile = File.Exists(Path.Combine(folderWebPlans, FloorplanObject.File)) ? Path.Combine("data/plans", FloorplanObject.File) : planFileNoImage;
            }
            else
            {
                planFile = planFileNoImage;
            }

            planOriginalSize = GetSize(planFile);

            if (tempPlanFile != planFile)
            {
                FitPlanToView();
            }

            // Lets ShouldRender pass this update even if a mouse move has just set PreventRender.
            parametersHasSet = true;
            StateHasChanged();
        }

        /// <summary>
        /// Creates the empty grid lists, subscribes to browser resizes and to the floorplan's node
        /// and group events, and resolves the image. The canvas is still 100×100 here, so
        /// CenterPointCorrection gives only provisional values until the first-render fit.
        /// </summary>
        protected override void OnInitialized()
        {
            allNodes = new List<NodeLocationSelect>();
            filteredAddNodes = new List<NodeLocationSelect>();
            filteredRemoveNodes = new List<NodeLocationSelect>();

            allGroups = new List<GroupLocationSelect>();
            filteredAddGroups = new List<GroupLocationSelect>();
            filteredRemoveGroups = new List<GroupLocationSelect>();

            folderWebPlans = Path.Combine(environment.WebRootPath, "data/plans");

            PreventRender = false;

            browserResizeService.OnResize += Browser_OnResize;

            if (FloorplanObject != null)
            {
                FloorplanObject.NodesAdded += Floorplan_NodesChanged;
                FloorplanObject.NodesRemoved += Floorplan_NodesChanged;
                FloorplanObject.GroupsAdded += Floorplan_GroupsChanged;
                FloorplanObject.GroupsRemoved += Floorplan_GroupsChanged;
                planFile = File.Exists(Path.Combine(folderWebPlans, FloorplanObject.File)) ? Path.Combine("data/plans", FloorplanObject.File) : planFileNoImage;
            }
            else
            {
                planFile = planFileNoImage;
            }

            planOriginalSize = GetSize(planFile);
            CenterPointCorrection();
        }

        /// <summary>
        /// Turns every group filter back on; the render after the click applies them.
        /// </summary>
        private void ShowAllGroups()
        {
            showGroupAuto = true;
            showGroupDali = true;
            showGroupPS = true;
        }

        /// <summary>
        /// Also clears showUnconnected, so connected nodes are shown again.
        /// </summary>
        private void ShowAllNodes()
        {
            showUnconnected = false;
            showDali = true;
            showMicroDali = true;
            showPSLight = true;
            showPSPlug = true;
            showPSUnknown = true;
            showPSClima = true;
            showLux = true;
        }

        /// <summary>
        /// Mouse path only: it is ignored once touch is set, so mouse events emulated after a tap
        /// cannot undo TogglePanel.
        /// </summary>
        private void ShowPanel()
        {
            if (!touch)
            {
                rightPanel = 0;
                StateHasChanged();
            }
        }

        /// <summary>
        /// Mouse path only, like ShowPanel; fired when the pointer leaves the panel.
        /// </summary>
        private void HidePanel()
        {
            if (!touch)
            {
                rightPanel = -250;
                StateHasChanged();
            }
        }

        /// <summary>
        /// Touch path: sets touch, then flips the panel between the hidden (-250) and shown (0)
        /// offsets.
        /// </summary>
        private void TogglePanel()
        {
            touch = true;

            if (rightPanel == -250)
            {
                rightPanel = 0;
            }
            else
            {
                rightPanel = -250;
            }
            StateHasChanged();
        }

        /// <summary>
        /// Filter-panel counterpart of ShowPanel, also skipped once touch is set.
        /// </summary>
        private void ShowFilter()
        {
            if (!touch)
            {
                rightFilter = 0;
                StateHasChanged();
            }
        }

        private void HideFilter()
        {
            if (!touch)
            {
                rightFilter = -250;
                StateHasChanged();
            }
        }

        /// <summary>
        /// Filter-panel counterpart of TogglePanel.
        /// </summary>
        private void ToggleFilter()
        {
            touch = true;

            if (rightFilter == -250)
            {
                rightFilter = 0;
            }
            else
            {
                rightFilter = -250;
            }
            StateHasChanged();
        }

        /// <summary>
        /// Converts a node's stored location, in image pixels relative to the image centre, to
        /// canvas pixels. Example: centre (400,300), scale 0.5 and location (100,-40) give
        /// (450,280).
        /// </summary>
        private PointF GetActualLocation(NodeLocation nodeLocation)
        {
            float planScale = GetActualScale();

            return new PointF(centerPoint.X + nodeLocation.Location.X * planScale, centerPoint.Y + nodeLocation.Location.Y * planScale);
        }

        /// <summary>
        /// Ratio of drawn width to intrinsic width; 800 drawn over 2000 intrinsic gives 0.4.
        /// Heights scale by the same factor because every resize multiplies both dimensions alike.
        /// </summary>
        private float GetActualScale()
        {
            return planSize.Width / planOriginalSize.Width;
        }

        /// <summary>
        /// Offers every node of every gateway except push buttons and nodes already on this
        /// floorplan, matched by Id. Each candidate gets a new NodeLocation at the empty point,
        /// which AddNode replaces with addObjectPoint. Needs FloorplanObject and the captured
        /// modal.
        /// </summary>
        private void ModalAddNodeShow()
        {
            allNodes.Clear();
            filteredAddNodes.Clear();
            foreach (Gateway gateway in controlPanel.Gateways)
            {
                foreach (Node node in gateway.Nodes)
                {
                    if (node.Type != NodeType.Ralrorex_PushButton)
                        if (FloorplanObject.Nodes.FindIndex(n => n.Node.Id == node.Id) < 0)
                        {
                            allNodes.Add(new NodeLocationSelect(new NodeLocation(node, new PointF())) { IsSelected = false });
                        }
                }
            }

            modalAddNode.Show();
        }

        /// <summary>
        /// Lists the floorplan's existing node locations. NodeLocationSelect wraps these objects,
        /// so RemoveNode passes back the locations held by the floorplan.
        /// </summary>
        private void ModalRemoveNodeShow()
        {
            allNodes.Clear();
            filteredRemoveNodes.Clear();
            foreach (NodeLocation nodeLocation in FloorplanObject.Nodes)
            {
                allNodes.Add(new NodeLocationSelect(nodeLocation));
            }

            modalRemoveNode.Show();
        }

        /// <summary>
        /// Sets IsSelected on the rows the grid last reported as filtered. If the grid has not
        /// reported since the modal opened, the list is empty and nothing changes.
        /// </summary>
        private void CheckFilteredAddNodes(bool value)
        {
            foreach (NodeLocationSelect nodeLocation in filteredAddNodes)
            {
                nodeLocation.IsSelected = value;
            }
            StateHasChanged();
        }

        private void CheckFilteredRemoveNodes(bool value)
        {
            foreach (NodeLocationSelect nodeLocation in filteredRemoveNodes)
            {
                nodeLocation.IsSelected = value;
            }
            StateHasChanged();
        }

        /// <summary>
        /// Adds every selected row of allNodes, whether or not it is currently filtered out, and
        /// gives all of them the same addObjectPoint. Several nodes added at once therefore start
        /// at one spot near the upper-right of the view.
        /// </summary>
        private void AddNode()
        {
            foreach (NodeLocationSelect nodeLocationSelect in allNodes.FindAll(n => n.IsSelected))
            {
                nodeLocationSelect.NodeLocation.Location = addObjectPoint;
                controlPanel.AddToFloorplan(FloorplanObject, nodeLocationSelect.NodeLocation);
            }

            ItemAdded?.Invoke();
            modalAddNode.Hide();
        }

        /// <summary>
        /// Removes every selected row through ControlPanel; the floorplan's NodesRemoved event then
        /// triggers a re-render through Floorplan_NodesChanged.
        /// </summary>
        private void RemoveNode()
        {
            foreach (NodeLocationSelect nodeLocationSelect in allNodes.FindAll(n => n.IsSelected))
            {
                controlPanel.RemoveFromFloorplan(FloorplanObject, nodeLocationSelect.NodeLocation);
            }

            modalRemoveNode.Hide();
        }

        #region Group

        /// <summary>
        /// Offers every group from ControlPanel that is not yet placed on this floorplan, matched
        /// by Id.
        /// </summary>
        private void ModalAddGroupShow()
        {
            allGroups.Clear();
            filteredAddGroups.Clear();
            foreach (Group group in controlPanel.Groups)
            {
                if (FloorplanObject.Groups.FindIndex(g => g.Group.Id == group.Id) < 0)
                {
                    allGroups.Add(new GroupLocationSelect(new GroupLocation(group, new PointF())) { IsSelected = false });
                }
            }

            modalAddGroup.Show();
        }

        /// <summary>
        /// Lists the floorplan's current group locations, so RemoveGroup passes back the locations
        /// the floorplan holds.
        /// </summary>
        private void ModalRemoveGroupShow()
        {
            allGroups.Clear();
            filteredRemoveGroups.Clear();
            foreach (GroupLocation groupLocation in FloorplanObject.Groups)
            {
                allGroups.Add(new GroupLocationSelect(groupLocation));
            }

            modalRemoveGroup.Show();
        }

        /// <summary>
        /// Applies the header checkbox to the filtered group rows of the add modal only.
        /// </summary>
        private void CheckFilteredAddGroups(bool value)
        {
            foreach (GroupLocationSelect groupLocationSelect in filteredAddGroups)
            {
                groupLocationSelect.IsSelected = value;
            }
            StateHasChanged();
        }

        private void CheckFilteredRemoveGroups(bool value)
        {
            foreach (GroupLocationSelect groupLocationSelect in filteredRemoveGroups)
            {
                groupLocationSelect.IsSelected = value;
            }
            StateHasChanged();
        }

        /// <summary>
        /// Like AddNode: all selected groups receive the same addObjectPoint before being added.
        /// </summary>
        private void AddGroup()
        {
            foreach (GroupLocationSelect groupLocationSelect in allGroups.FindAll(g => g.IsSelected))
            {
                groupLocationSelect.GroupLocation.Location = addObjectPoint;
                controlPanel.AddToFloorplan(FloorplanObject, groupLocationSelect.GroupLocation);
            }

            ItemAdded?.Invoke();
            modalAddGroup.Hide();
        }

        private void RemoveGroup()
        {
            foreach (GroupLocationSelect groupLocationSelect in allGroups.FindAll(n => n.IsSelected))
            {
                controlPanel.RemoveFromFloorplan(FloorplanObject, groupLocationSelect.GroupLocation);
            }

            modalRemoveGroup.Hide();
        }

        #endregion


        /// <summary>
        /// Scales the image to fit the canvas along its tighter dimension and centres it. The
        /// branch compares image-to-canvas ratios: for a 2000×1000 image in an 800×600 canvas, the
        /// width ratio is 2.5 and the height ratio 1.67, so width governs, ratio = 800/2000 = 0.4,
        /// and planSize becomes 800×400.
        /// </summary>
        public void FitPlanToView()
        {
            SizeF picture = planOriginalSize;
            float viewDim = picture.Height / canvasSize.Height > picture.Width / canvasSize.Width ? canvasSize.Height : canvasSize.Width;
            float pictureDim = picture.Height / canvasSize.Height > picture.Width / canvasSize.Width ? picture.Height : picture.Width;
            float ratio = viewDim / pictureDim;
            planSize = new SizeF(Convert.ToSingle(picture.Width * ratio), Convert.ToSingle(picture.Height * ratio));
            // Canvas sizes are ints, so the halving truncates. For example, a
            // width of 801 gives 400, not 400.5.
            centerPoint = new PointF(canvasSize.Width / 2, canvasSize.Height / 2);

            // In that example this gives ((800 - 80 - 400)/0.4, (60 - 300)/0.4) = (800, -600),
            // which maps back to canvas (720, 60): 90% across and 10% down. The /10 is integer
            // division.
            addObjectPoint = new PointF((canvasSize.Width - canvasSize.Width / 10 - centerPoint.X) / ratio, (canvasSize.Height / 10 - centerPoint.Y) / ratio);
        }

        /// <summary>
        /// Enlarges by 10% and re-clamps. A tap fires touchstart (isTouch true) and then a click:
        /// the tap zooms and sets touch, and the click is skipped and clears touch again, so one
        /// tap zooms once. A mouse click zooms because touch is false.
        /// </summary>
        private void ZoomIn(bool isTouch)
        {
            if (isTouch || !touch)
            {
                double scale = 1.1;
                planSize = new SizeF(Convert.ToSingle(planSize.Width * scale), Convert.ToSingle(planSize.Height * scale));
                CenterPointCorrection();
                StateHasChanged();
            }
            touch = isTouch;
        }

        /// <summary>
        /// Shrinks by 10%. Once the image is smaller than the canvas in both dimensions, the view
        /// is refitted instead, so zooming out stops at the fitted size. Example: in an 800×600
        /// canvas, 850×425 shrinks to 765×382.5, so FitPlanToView runs.
        /// </summary>
        private void ZoomOut(bool isTouch)
        {
            if (isTouch || !touch)
            {
                double scale = 0.9;
                planSize = new SizeF(Convert.ToSingle(planSize.Width * scale), Convert.ToSingle(planSize.Height * scale));
                if (planSize.Width < canvasSize.Width && planSize.Height < canvasSize.Height)
                {
                    FitPlanToView();
                }
                else
                {
                    CenterPointCorrection();
                }
                StateHasChanged();
            }
            touch = isTouch;
        }

        /// <summary>
        /// Reads only the image header (SKCodec decodes no pixels). If decoding fails
        /// the empty size (0,0) is returned. Opening the file still throws if it does not exist
        /// under the web root.
        /// </summary>
        private SizeF GetSize(string picture)
        {
            SizeF result = new SizeF();

            // picture is web-root-relative, the same string the img tag uses as its src.
            using (FileStream fs = new FileStream(Path.Combine(environment.WebRootPath, picture), FileMode.Open, FileAccess.Read))
            {
                try
                {
                    using (SkiaSharp.SKCodec codec = SkiaSharp.SKCodec.Create(fs))
                    {
                        result = new SizeF(codec.Info.Width, codec.Info.Height);
                    }
                }
                catch
                {
                }
            }

            return result;
        }

        /// <summary>
        /// Zooms around the cursor. The step is DeltaY/2000, or DeltaY/1000 with Shift held: DeltaY
        /// 100 gives 1.05, or 1.1 with Shift, and negative values shrink. The handler awaits the
        /// canvas position from JavaScript before it can place the cursor inside the canvas.
        /// </summary>
        async void BECanvas_OnMouseWheel(WheelEventArgs e)
        {
            double scale = 1d + (e.DeltaY / (e.ShiftKey ? 1000 : 2000));

            // The returned left and top are subtracted from the client position, giving the cursor
            // position inside the canvas.
            int[] canvasLocationInt = await jsRuntime.InvokeAsync<int[]>("getCanvasLocation", "canvasWrapper");
            mousePoint = new PointF(Convert.ToSingle(e.ClientX - canvasLocationInt[0]), Convert.ToSingle(e.ClientY - canvasLocationInt[1]));

            planSize = new SizeF(Convert.ToSingle(planSize.Width * scale), Convert.ToSingle(planSize.Height * scale));
            // As in ZoomOut, shrinking below the canvas in both dimensions snaps back to the
            // fitted view.
            if (planSize.Width < canvasSize.Width && planSize.Height < canvasSize.Height)
            {
                FitPlanToView();
            }
            else
            {
                // Keeps the image point under the cursor fixed by scaling its distance from the
                // centre by the same factor. Example: centre 400, cursor 600, scale 1.1 gives a
                // new centre of 380; the point 200px right of the old centre is now 220px right of
                // 380, still at 600.
                centerPoint = new PointF(Convert.ToSingle((centerPoint.X - mousePoint.X) * scale + mousePoint.X), Convert.ToSingle((centerPoint.Y - mousePoint.Y) * scale + mousePoint.Y));
                CenterPointCorrection();
            }
            // This runs after an await, so InvokeAsync puts the render back on the component's
            // dispatcher.
            await InvokeAsync(() => { StateHasChanged(); });
        }

        /// <summary>
        /// Only the left button (0) starts a drag; its screen position becomes the drag origin.
        /// </summary>
        private void BECanvas_OnMouseDown(MouseEventArgs e)
        {
            isMouseDown = (e.Button == 0);
            if (isMouseDown)
            {
                mousePoint = new PointF((float)e.ScreenX, (float)e.ScreenY);
            }
        }


        /// <summary>
        /// With two or more fingers, the distance between the first two, rounded to whole pixels,
        /// becomes the pinch baseline. isMouseDown is set just above, so the first finger's screen
        /// position is always stored as the pan origin.
        /// </summary>
        private void BECanvas_OnTouchStart(TouchEventArgs e)
        {
            isMouseDown = true;
            if (e.Touches.Length > 1)
            {
                touchDistance = Math.Round(Math.Pow(Math.Pow(e.Touches[0].ScreenX - e.Touches[1].ScreenX, 2) + Math.Pow(e.Touches[0].ScreenY - e.Touches[1].ScreenY, 2), 0.5), 0);
                touchScale = touchDistance;
            }
            if (isMouseDown)
            {
                mousePoint = new PointF(Convert.ToSingle(e.Touches[0].ScreenX), Convert.ToSingle(e.Touches[0].ScreenY));
            }
        }

        /// <summary>
        /// While a drag runs, releasing the left button ends it and other buttons leave it running;
        /// when no drag runs, the flag stays false.
        /// </summary>
        private void BECanvas_OnMouseUp(MouseEventArgs e)
        {
            isMouseDown = isMouseDown ? e.Button != 0 : isMouseDown;
        }

        /// <summary>
        /// Ending any touch stops the gesture and clears the pinch baseline, so the next pinch
        /// starts from a new touchstart measurement.
        /// </summary>
        private void BECanvas_OnTouchEnd(TouchEventArgs e)
        {
            isMouseDown = false;
            touchDistance = 0;
            touchScale = 0;
        }

        /// <summary>
        /// Clamps centerPoint per axis. When the image is at least as large as the canvas, no gap
        /// may show: the left or top edge may not lie above 0, and the right or bottom edge may not
        /// fall short of the canvas. When the image is smaller, all of it must stay inside.
        /// addObjectPoint is then recomputed at the current scale.
        /// </summary>
        private void CenterPointCorrection()
        {
            #region Centrovani
            if (planSize.Width >= canvasSize.Width)
            {
                if (centerPoint.X - planSize.Width / 2f > 0)
                {
                    // Example: with canvas 800, plan 1000 and centre 600, the left edge is at 100,
                    // so the centre moves to 500 and the edge to 0.
                    centerPoint = new PointF((float)planSize.Width / 2f, (float)centerPoint.Y);
                }
                else if (centerPoint.X + (float)planSize.Width / 2f < canvasSize.Width)
                {
                    centerPoint = new PointF(canvasSize.Width - (float)planSize.Width / 2f, (float)centerPoint.Y);
                }
            }
            else
            {
                if (centerPoint.X - (float)planSize.Width / 2f < 0)
                {
                    // Example: with canvas 800, plan 600 and centre 250, the left edge is at -50,
                    // so the centre moves to 300 and the image is flush left.
                    centerPoint = new PointF((float)planSize.Width / 2f, (float)centerPoint.Y);
                }
                else if (centerPoint.X + (float)planSize.Width / 2f > canvasSize.Width)
                {
                    centerPoint = new PointF(canvasSize.Width - (float)planSize.Width / 2f, (float)centerPoint.Y);
                }
            }

            if (planSize.Height >= canvasSize.Height)
            {
                if (centerPoint.Y - (float)planSize.Height / 2f > 0)
                {
                    centerPoint = new PointF((float)centerPoint.X, (float)planSize.Height / 2f);
                }
                else if (centerPoint.Y + (float)planSize.Height / 2f < canvasSize.Height)
                {
                    centerPoint = new PointF((float)centerPoint.X, canvasSize.Height - (float)planSize.Height / 2f);
                }
            }
            else
            {
                if (centerPoint.Y - (float)planSize.Height / 2f < 0)
                {
                    centerPoint = new PointF((float)centerPoint.X, (float)planSize.Height / 2f);
                }
                else if (centerPoint.Y + (float)planSize.Height / 2f > canvasSize.Height)
                {
                    centerPoint = new PointF((float)centerPoint.X, canvasSize.Height - (float)planSize.Height / 2f);
                }
            }

            #endregion
            float planScale = GetActualScale();
            // Same mapping as in FitPlanToView but with the current scale, so new items keep
            // landing near the upper-right of what is visible after panning or zooming.
            addObjectPoint = new PointF((canvasSize.Width - canvasSize.Width / 10 - centerPoint.X) / planScale, (canvasSize.Height / 10 - centerPoint.Y) / planScale);
        }

        /// <summary>
        /// Moves the centre by the pointer's screen delta since the last event and stores the new
        /// position as the next origin. Example: origin x 500, pointer now at 520, so centre 400
        /// becomes 420. PreventRender is set on every move, dragging or not.
        /// </summary>
        private void BECanvas_OnMouseMove(MouseEventArgs e)
        {
            PreventRender = true;

            if (isMouseDown)
            {
                centerPoint = new PointF(Convert.ToSingle(centerPoint.X - (mousePoint.X - (float)e.ScreenX)), Convert.ToSingle(centerPoint.Y - (mousePoint.Y - (float)e.ScreenY)));
                CenterPointCorrection();
                mousePoint = new PointF((float)e.ScreenX, (float)e.ScreenY);

                // The render is queued through InvokeAsync and not awaited; the handler returns at
                // once.
                InvokeAsync(() => { StateHasChanged(); });
            }
        }
        /// <summary>
        /// One finger pans like a mouse drag. Two fingers pinch: each step scales by 1 + (change in
        /// finger distance)/500 and then updates the baseline, so scaling is incremental; fingers
        /// moving from 200 to 210px apart give 1.02. The anchor is the midpoint of the two touches
        /// in canvas coordinates.
        /// </summary>
        private async void BECanvas_OnTouchMove(TouchEventArgs e)
        {
            if (isMouseDown)
            {
                if (e.Touches.Length > 1)
                {
                    touchDistance = Math.Round(Math.Pow(Math.Pow(e.Touches[0].ScreenX - e.Touches[1].ScreenX, 2) + Math.Pow(e.Touches[0].ScreenY - e.Touches[1].ScreenY, 2), 0.5), 0);
                    double scale = 1d + (touchDistance - touchScale) / 500;
                    touchScale = touchDistance;

                    // An unchanged rounded distance gives exactly 1, and the step then skips the
                    // interop call and the render.
                    if (scale != 1d)
                    {
                        int[] canvasLocationInt = await jsRuntime.InvokeAsync<int[]>("getCanvasLocation", "canvasWrapper");
                        mousePoint = CenterPoint(new PointF(Convert.ToSingle(e.Touches[0].ClientX - canvasLocationInt[0]), Convert.ToSingle(e.Touches[0].ClientY - canvasLocationInt[1])), new PointF(Convert.ToSingle(e.Touches[1].ClientX - canvasLocationInt[0]), Convert.ToSingle(e.Touches[1].ClientY - canvasLocationInt[1])));

                        planSize = new SizeF(Convert.ToSingle(planSize.Width * scale), Convert.ToSingle(planSize.Height * scale));

                        centerPoint = new PointF(Convert.ToSingle((centerPoint.X - mousePoint.X) * scale + mousePoint.X), Convert.ToSingle((centerPoint.Y - mousePoint.Y) * scale + mousePoint.Y));

                        await InvokeAsync(() => { StateHasChanged(); });
                    }
                }
                else
                {
                    // Single-finger pan uses the first touch's screen delta and is clamped the
                    // same way as the mouse drag.
                    centerPoint = new PointF(Convert.ToSingle(centerPoint.X - (mousePoint.X - (float)e.Touches[0].ScreenX)), Convert.ToSingle(centerPoint.Y - (mousePoint.Y - (float)e.Touches[0].ScreenY)));
                    CenterPointCorrection();
                    mousePoint = new PointF((float)e.Touches[0].ScreenX, (float)e.Touches[0].ScreenY);

                    await InvokeAsync(() => { StateHasChanged(); });
                }
            }
        }

        /// <summary>
        /// Midpoint of two points; (100,200) and (300,400) give (200,300).
        /// </summary>
        private PointF CenterPoint(PointF pointA, PointF pointB)
        {
            return new PointF((pointA.X + pointB.X) / 2, (pointA.Y + pointB.Y) / 2);
        }

        /// <summary>
        /// Floorplan events can be raised outside the renderer's context, so InvokeAsync runs
        /// StateHasChanged on the component's dispatcher.
        /// </summary>
        private void Floorplan_NodesChanged()
        {
            InvokeAsync(() => { StateHasChanged(); });
        }
        private void Floorplan_GroupsChanged()
        {
            InvokeAsync(() => { StateHasChanged(); });
        }


        /// <summary>
        /// Collapses the canvas to 0×0 and renders, so the wrapper's inline height no longer holds
        /// the old size. It then measures the wrapper, refits the image and renders again. Any zoom
        /// or pan is reset on resize.
        /// </summary>
        private async Task Browser_OnResize()
        {
            canvasSize = new Size(0, 0);

            await InvokeAsync(() => { StateHasChanged(); });
            int[] canvasSizeInt = await jsRuntime.InvokeAsync<int[]>("getCanvasSize", "canvasWrapper");
            canvasSize = new Size(canvasSizeInt[0], canvasSizeInt[1]);

            FitPlanToView();

            await InvokeAsync(() => { StateHasChanged(); });
        }

        /// <summary>
        /// Detaches from the resize service and, if a floorplan is set, from its four change
        /// events, so neither calls into a disposed component.
        /// </summary>
        void IDisposable.Dispose()
        {
            browserResizeService.OnResize -= Browser_OnResize;
            if (FloorplanObject != null)
            {
                FloorplanObject.NodesAdded -= Floorplan_NodesChanged;
                FloorplanObject.NodesRemoved -= Floorplan_NodesChanged;
                FloorplanObject.GroupsAdded -= Floorplan_GroupsChanged;
                FloorplanObject.GroupsRemoved -= Floorplan_GroupsChanged;
            }
        }


    }
}
