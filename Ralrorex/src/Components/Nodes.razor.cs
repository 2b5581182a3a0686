using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Blazorise;
using Blazorise.DataGrid;
using NLog;
using JBlazor;
using Ralrorex.Core;

namespace Ralrorex.Components
{
    public class Nodes : ComponentBase, IDisposable
    {
        private Logger logger = LogManager.GetCurrentClassLogger();

        [Parameter]
        public List<Node> NodeList { get; set; }

        [Parameter]
        public bool Nested { get; set; }
        private bool showMicroDali = true;
        private bool showPSLight = true;
        private bool showPSPlug = true;
        private bool showPSUnknown = true;
        private bool showLux = true;
        private bool showPushButton = true;
        private bool showDali = true;
        private bool showUnknown = true;
        private bool showUnconnected = false;

        private int rightSort = -250;
        private int rightFilter = -250;
        private bool touch;
        private bool descending;

        private SortingList sortingList;
        private List<Node> sortedList;

        private Dictionary<int, bool> visibilityDict;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "floorplan-right-panel-toggle");
            // The toggle button is offset 250px from the panel's right edge. It sits at 0 when the
            // panel is hidden and at 250 when it is shown, so it always stays beside the panel.
            builder.AddAttribute(2, "style", "right:" + (rightFilter + 250).ToString() + "px;top:0px;z-index:1000;");
            builder.AddAttribute(3, "onmousedown", EventCallback.Factory.Create<MouseEventArgs>(this, ShowFilter));
            builder.AddAttribute(4, "ontouchstart", EventCallback.Factory.Create<TouchEventArgs>(this, ToggleFilter));
            builder.AddMarkupContent(5, "<i class=\"fas fa-filter\"></i>");
            builder.CloseElement();

            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "class", "floorplan-right-panel");
            builder.AddAttribute(8, "style", "right: " + rightFilter.ToString() + "px;top:0px;z-index:1000;");
            builder.AddAttribute(9, "onmouseleave", EventCallback.Factory.Create<MouseEventArgs>(this, HideFilter));

            BuildPanelButton(builder, 10, "Zobrazit vše", ShowAllNodes);

            BuildCheck(builder, 11, " Pouze nepřipojené", showUnconnected, value => showUnconnected = value, () => showUnconnected);
            BuildCheck(builder, 12, "Micro DaliBridge", showMicroDali, value => showMicroDali = value, () => showMicroDali);
            BuildCheck(builder, 13, "PowerSwitch - světlo", showPSLight, value => showPSLight = value, () => showPSLight);
            BuildCheck(builder, 14, "PowerSwitch - zásuvka", showPSPlug, value => showPSPlug = value, () => showPSPlug);
            BuildCheck(builder, 15, "PowerSwitch - neurčené", showPSUnknown, value => showPSUnknown = value, () => showPSUnknown);
            BuildCheck(builder, 16, "Luxmetr", showLux, value => showLux = value, () => showLux);
            BuildCheck(builder, 17, "PushButton", showPushButton, value => showPushButton = value, () => showPushButton);
            BuildCheck(builder, 18, "DaliBridge", showDali, value => showDali = value, () => showDali);
            BuildCheck(builder, 19, "Neznámé", showUnknown, value => showUnknown = value, () => showUnknown);

            builder.OpenComponent<Divider>(20);
            builder.AddAttribute(21, "Margin", Margin.Is0);
            builder.CloseComponent();

            BuildPanelButton(builder, 22, "Výchozí třídění", ShowDefaultOrder);
            BuildPanelButton(builder, 23, "Sestupně", ShowDescOrder);
            BuildPanelButton(builder, 24, "Vzestupně", ShowAscOrder);

            foreach (SortingListItem item in sortingList)
            {
                builder.OpenElement(25, "div");
                builder.AddAttribute(26, "class", "right-panel-sort");
                builder.OpenElement(27, "div");
                builder.AddAttribute(28, "class", "custom-control custom-checkbox");
                // Each sort row is wired for both click and touchstart. SortChange uses the
                // isTouch argument to ignore the click that follows a touch.
                builder.AddAttribute(29, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SortChange(item, !item.Active, false)));
                builder.AddAttribute(30, "ontouchstart", EventCallback.Factory.Create<TouchEventArgs>(this, () => SortChange(item, !item.Active, true)));
                // The checkbox is static markup, not bound to state. Its checked state comes only
                // from item.Active on the next render.
                if (item.Active)
                {
                    builder.AddMarkupContent(31, "<input type=\"checkbox\" class=\"custom-control-input m-2\" checked>");
                }
                else
                {
                    builder.AddMarkupContent(32, "<input type=\"checkbox\" class=\"custom-control-input m-2\">");
                }
                builder.OpenElement(33, "label");
                builder.AddAttribute(34, "class", "custom-control-label");
                builder.AddContent(35, item.Name);
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();

            // If NodeList is empty, only the heading is rendered, after the panel. NodeList must
            // be non-null because OnInitialized enumerates it.
            if (NodeList.Count == 0)
            {
                builder.OpenComponent<Heading>(36);
                builder.AddAttribute(37, "Size", HeadingSize.Is2);
                builder.AddAttribute(38, "Margin", Margin.Is4);
                builder.AddAttribute(39, "Alignment", TextAlignment.Center);
                builder.AddAttribute(40, "ChildContent", (RenderFragment)(content => content.AddContent(41, "ŽÁDNÉ PRVKY")));
                builder.CloseComponent();
                return;
            }

            // Each render re-sorts a fresh copy of NodeList. Type and connection filtering is
            // applied afterwards, so toggling a filter never changes the order of the nodes that
            // stay visible.
            foreach (Node node in GetSortedNodes())
            {
                bool typeShown =
                    (node.Type == NodeType.Microrisc_DaliBridge && showMicroDali) ||
                    (node.Type == NodeType.Ralrorex_Luxmeter && showLux) ||
                    (node.Type == NodeType.Ralrorex_PushButton && showPushButton) ||
                    (node.Type == NodeType.Ralrorex_DaliBridge && showDali) ||
                    (node.Type == NodeType.Ralrorex_PowerSwitch && node.ConnectedDevice == Device.LIGHT && showPSLight) ||
                    (node.Type == NodeType.Ralrorex_PowerSwitch && node.ConnectedDevice == Device.PLUG && showPSPlug) ||
                    (node.Type == NodeType.Ralrorex_PowerSwitch && node.ConnectedDevice == Device.UNKNOWN && showPSUnknown) ||
                    (node.Type == NodeType.UNKNOWN && showUnknown);
                // With "only unconnected" on, a node must pass both its type filter and be
                // disconnected. With it off, connection state is ignored.
                if (typeShown && (!showUnconnected || !node.Connected))
                {
                    builder.OpenComponent<NodeComponent>(42);
                    builder.AddAttribute(43, "NodeObject", node);
                    builder.AddAttribute(44, "Nested", Nested);
                    // The indexer throws KeyNotFoundException for an id missing from
                    // visibilityDict. OnInitialized and OnParametersSet must register every node
                    // in NodeList before this render runs.
                    builder.AddAttribute(45, "Visibility", visibilityDict[node.Id]);
                    builder.AddAttribute(46, "VisibilityChanged", Node_VisibilityChanged);
                    builder.CloseComponent();
                }
            }
        }

        private void BuildPanelButton(RenderTreeBuilder builder, int sequence, string text, System.Action onClick)
        {
            // A region gives each helper its own sequence-number space, so the inner numbering can
            // start at 0 in every call.
            builder.OpenRegion(sequence);
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "floorplan-right-panel-btn");
            builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, onClick));
            builder.AddContent(3, text);
            builder.CloseElement();
            builder.CloseRegion();
        }

        private void BuildCheck(RenderTreeBuilder builder, int sequence, string text, bool value, Action<bool> setValue, Expression<Func<bool>> valueExpression)
        {
            builder.OpenRegion(sequence);
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "right-panel-check");
            builder.OpenComponent<Check<bool>>(2);
            builder.AddAttribute(3, "Margin", Margin.Is2);
            // The raw onchange sets the field and re-renders immediately. CheckedChanged also
            // writes the same field.
            builder.AddAttribute(4, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, (ChangeEventArgs args) =>
            {
                setValue((bool)args.Value);
                StateHasChanged();
            }));
            builder.AddAttribute(5, "Checked", value);
            builder.AddAttribute(6, "CheckedChanged", EventCallback.Factory.Create<bool>(this, setValue));
            builder.AddAttribute(7, "CheckedExpression", valueExpression);
            builder.AddAttribute(8, "ChildContent", (RenderFragment)(content => content.AddContent(9, text)));
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseRegion();
        }

        /// <summary>
        /// ShowAllNodes must run before ShowDefaultOrder, and sortingList must be created before
        /// it. ShowDefaultOrder calls DefaultSort on sortingList and would throw on null.
        /// </summary>
        protected override void OnInitialized()
        {
            ShowAllNodes();
            sortingList = new SortingList(new string[] { "Název", "Typ", "Připojené zařízení", "Brána", "Adresa prvku" });
            ShowDefaultOrder();
            visibilityDict = new Dictionary<int, bool>();
            foreach (var node in NodeList)
            {
                visibilityDict.Add(node.Id, false);
                node.NameChanged += Node_NameChanged;
            }
        }
        /// <summary>
        /// Nodes that are new to NodeList get a collapsed entry and a NameChanged subscription.
        /// Nodes that leave the list keep both, because entries are never removed here.
        /// </summary>
        protected override void OnParametersSet()
        {
            foreach (var node in NodeList)
            {
                // The ContainsKey check keeps nodes that are already known from being subscribed
                // twice and from Add throwing on a duplicate id.
                if (!visibilityDict.ContainsKey(node.Id))
                {
                    visibilityDict.Add(node.Id, false);
                    node.NameChanged += Node_NameChanged;
                }
            }
            StateHasChanged();
        }

        private List<Node> GetSortedNodes()
        {
            List<Node> list = new List<Node>();
            list.AddRange(NodeList);
            // This is a multi-key comparison: keys are tried in sortingList order until one of
            // them gives a non-zero result. For example, with keys "Typ" then "Název", two nodes
            // of the same type are ordered by name.
            list.Sort((a, b) =>
            {
                int result = 0;
                foreach (SortingListItem item in sortingList)
                {
                    // Once a key has decided the order, the remaining keys are skipped.
                    if (result != 0)
                    {
                        break;
                    }
                    // The cases match the display names given to SortingList in OnInitialized.
                    // Renaming one without the other silently drops that key from the comparison.
                    switch (item.Name)
                    {
                        case "Název":
                            {
                                if (item.Descending)
                                {
                                    result = string.Compare(b.Name, a.Name);
                                }
                                else
                                {
                                    result = string.Compare(a.Name, b.Name);
                                }
                                break;
                            }
                        case "Typ":
                            {
                                if (item.Descending)
                                {
                                    result = b.Type.CompareTo(a.Type);
                                }
                                else
                                {
                                    result = a.Type.CompareTo(b.Type);
                                }
                                break;
                            }
                        case "Připojené zařízení":
                            {
                                if (item.Descending)
                                {
                                    result = b.ConnectedDevice.CompareTo(a.ConnectedDevice);
                                }
                                else
                                {
                                    result = a.ConnectedDevice.CompareTo(b.ConnectedDevice);
                                }
                                break;
                            }
                        case "Brána":
                            {
                                if (item.Descending)
                                {
                                    // This dereferences Gateway, so every node must have a
                                    // non-null Gateway whenever "Brána" is in the list.
                                    result = b.Gateway.Id.CompareTo(a.Gateway.Id);
                                }
                                else
                                {
                                    result = a.Gateway.Id.CompareTo(b.Gateway.Id);
                                }
                                break;
                            }
                        case "Adresa prvku":
                            {
                                if (item.Descending)
                                {
                                    result = b.Number.CompareTo(a.Number);
                                }
                                else
                                {
                                    result = a.Number.CompareTo(b.Number);
                                }
                                break;
                            }
                    }
                }
                return result;
            });
            // The global direction is applied after the per-key directions. A key that is
            // descending, reversed here, ends up ascending.
            if (descending)
            {
                list.Reverse();
            }
            return list;
        }

        private void ShowAllNodes()
        {
            showUnconnected = false;
            showMicroDali = true;
            showPSLight = true;
            showPSPlug = true;
            showPSUnknown = true;
            showLux = true;
            showPushButton = true;
            showDali = true;
            showUnknown = true;
        }

        private void ShowDefaultOrder()
        {
            sortingList.DefaultSort();
            StateHasChanged();
        }

        private void ShowDescOrder()
        {
            descending = true;
            StateHasChanged();
        }

        private void ShowAscOrder()
        {
            descending = false;
            StateHasChanged();
        }

        private void SortChange(SortingListItem item, bool value, bool isTouch)
        {
            // A touch sets the flag before the check, so the flag stays set for later mouse
            // clicks. This keeps a synthetic click that follows a touchstart from toggling the
            // same item back. Once any touch has happened, mouse clicks stop changing the sort.
            touch = touch || isTouch;
            if (isTouch || !touch)
            {
                if (value)
                {
                    sortingList.AddSort(item);
                }
                else
                {
                    sortingList.RemoveSort(item);
                }
                StateHasChanged();
            }
        }

        /// <summary>
        /// The panel slides in by moving its right offset between -250px (hidden) and 0.
        /// </summary>
        private void ShowFilter()
        {
            // After any touch, mouse enter and leave no longer move the panel. ToggleFilter is
            // then the only way to open or close it.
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
        /// On touch devices, tapping toggles the panel instead of relying on hover. This also sets
        /// the touch flag that disables the mouse handlers.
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

        public void Node_NameChanged(Node sender)
        {
            // NameChanged may be raised off the renderer's thread. InvokeAsync marshals the
            // re-render onto the component's dispatcher.
            InvokeAsync(() =>
            {
                StateHasChanged();
            });
        }

        /// <summary>
        /// This is called by NodeComponent so that a node's expanded state survives re-renders and
        /// re-sorting of the list.
        /// </summary>
        public void Node_VisibilityChanged(int nodeId, bool nodeVisibility)
        {
            if (visibilityDict.ContainsKey(nodeId))
            {
                visibilityDict[nodeId] = nodeVisibility;
            }
            else
            {
                // An unknown id is only logged and not added. Ids reach the dictionary only
                // through NodeList.
                logger.Warn($"Nodes.Node_VisibilityChanged({nodeId},{nodeVisibility}): {nodeId} not found in visibilityDict.");
            }
        }

        /// <summary>
        /// Unsubscribing only covers nodes that are still in NodeList at disposal time. It stops
        /// nodes from keeping this component alive through the event.
        /// </summary>
        void IDisposable.Dispose()
        {
            foreach (var node in NodeList)
            {
                node.NameChanged -= Node_NameChanged;
            }
        }
    }
}
