/*
 * Renders one Core.Node as a collapsible card that shows its state, lets the user control and edit
 * it, and reacts to changes the node reports. The header shows the discovery icon and name, and
 * either live controls or a disconnected label. Live controls are a value slider, a power switch
 * and a lux readout, shown by node capability or type. The expanded body holds type-specific
 * buttons, an edit form, group and floorplan names and identity details. Form edits go to local
 * copies, which SetLocals fills from the node. Save or SaveCalibration writes those copies back
 * and then persists them through controlPanel.SaveNode. Slider and switch changes are written to
 * the node, mark the controls as waiting and are sent through controlPanel.SetNodeHAL; later node
 * events clear the waiting state. The NodeObj setter moves the event subscriptions whenever the
 * node instance changes, and Dispose removes them.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using NLog;
using Ralrorex.Core;
using Ralrorex.GUI.Shared;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Ralrorex.GUI.Panels.Nodes
{
    /// <summary>
    /// Builds its render tree by hand, so every sequence number is a constant tied to its position
    /// in the code. Helpers open a region, so they can reuse low sequence numbers without colliding
    /// with the caller's numbers.
    /// </summary>
    public class Node : ComponentBase, IDisposable
    {
        /// <summary>
        /// Backing field for NodeObj. BuildRenderTree dereferences it without a null check, so
        /// NodeObj must be set before the first render.
        /// </summary>
        private Core.Node node;
        /// <summary>
        /// Captured while rendering, only when the node is connected and CanSetPower is true.
        /// Otherwise it stays null or keeps the last captured instance, which is why most handlers
        /// check it for null.
        /// </summary>
        private NewSwitch powerSwitch;
        /// <summary>
        /// Captured while rendering, only when the node is connected and CanSetValue is true. It
        /// has the same null rules as powerSwitch.
        /// </summary>
        private NewSlider valueSlider;
        /// <summary>
        /// Captured only when the node is a push button; EditButtonActions and SavePBActions show
        /// and hide it.
        /// </summary>
        private NewModal modalPBActions;
        /// <summary>
        /// Index of the push-button button whose actions are being edited, from 0 to 4. It stays -1
        /// until EditButtonActions first runs, so the modal heading shows index + 1.
        /// </summary>
        private int selectedButtonIndex = -1;
        /// <summary>
        /// Captured only for luxmeters; EditCalibration opens it and SaveCalibration closes it.
        /// </summary>
        private NewModal modalCalibration;
        /// <summary>
        /// While true, SetLocals leaves the edit copies alone. Save and SaveCalibration set it only
        /// for the span in which they copy the locals onto the node.
        /// </summary>
        private bool preventResetLocals = false;
        /// <summary>
        /// The three confirmation modals are rendered for every node type. They can only be opened
        /// through the gateway service-mode buttons.
        /// </summary>
        private NewModal modalUnbond;
        private NewModal modalUnbondGatewayOnly;
        private NewModal modalDelete;

        /// <summary>
        /// The parent may set the same instance again on every re-render. The reference check means
        /// a same-instance set neither resets unsaved edits nor doubles the event subscriptions.
        /// </summary>
        [Parameter]
        public Core.Node NodeObj
        {
            get { return node; }
            set
            {
                if (node != value)
                {
                    // The old node is unsubscribed before the field is replaced, so its events
                    // stop reaching this component. On the first set the old value is null, which
                    // UnregisterEventMethods ignores.
                    UnregisterEventMethods(node);
                    node = value;
                    // Refreshes the edit copies from the new node before its events are
                    // subscribed.
                    SetLocals();            
                    RegisterEventMethods(node);
                }
            }
        }

        /// <summary>
        /// Gateway context adds the node number to the name in service mode and enables the unbond
        /// and delete buttons.
        /// </summary>
        [Parameter]
        public NodeContext Context
        {
            get; set;
        }

        /// <summary>
        /// Editable copies of the node's fields. The form binds to these, and NeedSave compares
        /// them with the node to decide whether to show Save and Cancel.
        /// </summary>
        private string name;
        private string description;
        private int watt;
        private int fade;
        private Device device;
        /// <summary>
        /// The body is hidden until the header is clicked; Collapse toggles this flag.
        /// </summary>
        private bool collapsed = true;
        /// <summary>
        /// Maps each Device value to the GUI text index that GetDeviceText uses for its label. A
        /// device missing here gets a fallback label and a logged warning.
        /// </summary>
        private Dictionary<Device, int> deviceTextIndices = new Dictionary<Device, int>()
        {
            { Device.CLIMA, 41 },
            { Device.LIGHT, 39 },
            { Device.PLUG, 40 },
            { Device.UNKNOWN, 42 }
        };

        /// <summary>
        /// The keys 0 to 15 are both the items of the fade select and the values stored in fade and
        /// node.FadeTime. The values are only display labels; for example, selecting key 4 stores 4
        /// and shows "2,0s".
        /// </summary>
        private Dictionary<int, string> fadeTexts = new Dictionary<int, string>()
        {
            { 0, "OFF" },
            { 1, "0,7s" },
            { 2, "1,0s" },
            { 3, "1,4s" },
            { 4, "2,0s" },
            { 5, "2,8s" },
            { 6, "4,0s" },
            { 7, "5,7s" },
            { 8, "8,0s" },
            { 9, "11s" },
            { 10, "16s" },
            { 11, "23s" },
            { 12, "32s" },
            { 13, "45s" },
            { 14, "64s" },
            { 15, "91s" },
        };

        /// <summary>
        /// Working list handed to the actions modal. EditButtonActions creates a new list each
        /// time, so adding or removing entries does not change the node's own list until
        /// SavePBActions assigns it. The Action objects themselves are shared with the node.
        /// </summary>
        private List<Core.Action> selectedActions = new List<Core.Action>();
        /// <summary>
        /// Calibration edit copies, where -1 means unset. AddCalibrationRow allows -1 as its
        /// minimum and its delete button writes -1. GetClass treats any negative stored value as
        /// uncalibrated.
        /// </summary>
        private int minCal = -1;
        private int minReal = -1;
        private int maxCal = -1;
        private int maxReal = -1;

        [Inject] private JBlazor.NotificationState notificationState { get; set; }
        [Inject] private GuiTextManager guiTextManager { get; set; }
        [Inject] private ControlPanel controlPanel { get; set; }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            // The root class comes from GetClass, for example "node disconnected" or "node
            // uncalibrated".
            builder.AddAttribute(1, "class", "node " + GetClass());

            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "header");
            // A header click toggles the body. Stopping propagation keeps the click from also
            // reaching click handlers on enclosing elements.
            builder.AddAttribute(4, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Collapse));
            builder.AddEventStopPropagationAttribute(5, "onclick", true);

            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "class", "name");
            builder.OpenElement(8, "div");
            if (node.Discovered)
            {
                builder.AddMarkupContent(9, "<i class=\"fas fa-check discovered\"></i>");
            }
            else
            {
                builder.AddMarkupContent(10, "<i class=\"fas fa-times undiscovered\"></i>");
            }
            builder.CloseElement();
            builder.AddMarkupContent(11, "\r\n   ");
            builder.OpenElement(12, "div");
            // The number prefix appears only in service mode and only inside a gateway listing.
            // For example, number 12 and name Lamp render as "12 - Lamp".
            if (controlPanel.Settings.ServiceMode && Context == NodeContext.Gateway)
            {
                builder.AddContent(13, node.Number.ToString() + " - " + NodeObj.Name);
            }
            else
            {
                builder.AddContent(14, NodeObj.Name);
            }
            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(15, "\r\n  ");
            builder.OpenElement(16, "div");
            builder.AddAttribute(17, "class", "switches");
            // A disconnected node shows only a localized label, with no slider, switch or lux
            // value.
            if (node.Connected)
            {
                if (node.CanSetValue)
                {
                    builder.OpenElement(18, "div");
                    builder.AddAttribute(19, "class", "value");
                    builder.OpenElement(20, "div");
                    builder.OpenElement(21, "div");
                    builder.AddContent(22, GetText(141).ToUpper());
                    builder.AddContent(23, ":");
                    builder.CloseElement();
                    builder.OpenElement(24, "div");
                    builder.AddAttribute(25, "class", "percent");
                    builder.AddContent(26, node.Value);
                    builder.AddContent(27, " %");
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(28, "\r\n      ");
                    // The slider runs from 10 to 100 in steps of 10. Its ValueChanged is a plain
                    // Action rather than an EventCallback, so the handler must request its own
                    // re-render.
                    builder.OpenComponent<NewSlider>(29);
                    builder.AddAttribute(30, "Min", 10);
                    builder.AddAttribute(31, "Max", 100);
                    builder.AddAttribute(32, "Step", 10);
                    builder.AddAttribute(33, "Value", node.Value);
                    builder.AddAttribute(34, "ValueChanged", new Action<int>(ValueChanged));
                    builder.AddComponentReferenceCapture(35, value => valueSlider = (NewSlider)value);
                    builder.CloseComponent();
                    builder.CloseElement();
                }

                if (node.CanSetPower)
                {
                    builder.OpenElement(36, "div");
                    builder.AddAttribute(37, "class", "power");
                    builder.OpenComponent<NewSwitch>(38);
                    builder.AddAttribute(39, "Style", NewSwitch.SwitchStyle.OnOff);
                    // The switch shows on only for PowerState.ON; any other state renders as off.
                    builder.AddAttribute(40, "Value", node.Power == PowerState.ON);
                    builder.AddAttribute(41, "ValueChanged", new Action<bool>(PowerChanged));
                    builder.AddComponentReferenceCapture(42, value => powerSwitch = (NewSwitch)value);
                    builder.CloseComponent();
                    builder.CloseElement();
                }

                // Luxmeters show the node's Value directly as the lux reading.
                if (node.Type == NodeType.Ralrorex_Luxmeter)
                {
                    builder.OpenElement(43, "div");
                    builder.AddAttribute(44, "class", "lux-value");
                    builder.AddMarkupContent(45, "\r\n      LUX: ");
                    builder.AddContent(46, node.Value);
                    builder.CloseElement();
                }
            }
            else
            {
                builder.OpenElement(47, "div");
                builder.AddAttribute(48, "class", "disconnected");
                builder.AddContent(49, guiTextManager.GetText(52, controlPanel.Settings.Language).ToUpper());
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();

            if (!collapsed)
            {
                builder.OpenElement(50, "div");
                builder.AddAttribute(51, "class", "content");

                builder.OpenElement(52, "div");
                builder.AddAttribute(53, "class", "buttons");
                // Luxmeters get a calibration button and push buttons get five action buttons;
                // other types get none here.
                if (node.Type == NodeType.Ralrorex_Luxmeter)
                {
                    AddButton(builder, 54, NewButton.Style.Blue, EditCalibration, GetText(188));
                }
                else if (node.Type == NodeType.Ralrorex_PushButton)
                {
                    for (int i = 0; i < 5; i++)
                    {
                        // Copies the loop variable because a C# for-loop shares one variable
                        // across iterations. Without the copy, every lambda would read its final
                        // value, 5.
                        int buttonIndex = i;

                        if (buttonIndex > 0)
                        {
                            builder.AddMarkupContent(59, "\r\n     ");
                        }

                        // Labels are numbered from 1, so button index 0 shows as 1.
                        AddButton(builder, 60, NewButton.Style.Green, () => EditButtonActions(buttonIndex), GetText(330) + " " + (buttonIndex + 1));
                    }
                }

                // Each AuthorizeView renders its button only for the listed roles, and
                // ServiceModeButton additionally requires service mode at render time. Bonded
                // nodes get unbond (SA or Admin) and gateway-only unbond (SA only). Unbonded nodes
                // get delete (SA or Admin).
                if (Context == NodeContext.Gateway)
                {
                    if (node.Bonded)
                    {
                        builder.OpenComponent<AuthorizeView>(93);
                        builder.AddAttribute(94, "Roles", "SA, Admin");
                        builder.AddAttribute(95, "Authorized", ServiceModeButton(63, () => modalUnbond.Show()));
                        builder.CloseComponent();
                        builder.AddMarkupContent(101, "\r\n      ");
                        builder.OpenComponent<AuthorizeView>(102);
                        builder.AddAttribute(103, "Roles", "SA");
                        builder.AddAttribute(104, "Authorized", ServiceModeButton(64, () => modalUnbondGatewayOnly.Show()));
                        builder.CloseComponent();
                    }
                    else
                    {
                        builder.OpenComponent<AuthorizeView>(110);
                        builder.AddAttribute(111, "Roles", "SA, Admin");
                        builder.AddAttribute(112, "Authorized", ServiceModeButton(187, () => modalDelete.Show()));
                        builder.CloseComponent();
                    }
                }
                builder.CloseElement();

                builder.AddMarkupContent(118, "\r\n   ");
                builder.OpenElement(119, "div");
                builder.AddAttribute(120, "class", "form");

                builder.OpenElement(121, "div");
                builder.AddAttribute(122, "class", "_new-form-wrapper name");
                builder.OpenElement(123, "div");
                builder.AddAttribute(124, "class", "_new-form-label");
                builder.AddContent(125, GetText(3));
                builder.CloseElement();
                builder.AddMarkupContent(126, "\r\n     ");
                builder.OpenElement(127, "div");
                builder.AddAttribute(128, "class", "_new-form-text");
                builder.OpenComponent<NewInputText>(129);
                builder.AddAttribute(130, "Value", name);
                // Storing the value and re-rendering at once lets NeedSave show or hide Save and
                // Cancel after each change.
                builder.AddAttribute(131, "OnChange", new Action<string>(value =>
                {
                    name = value;
                    StateHasChanged();
                }));
                builder.AddAttribute(132, "Placeholder", GetText(182));
                builder.CloseComponent();
                builder.CloseElement();
                builder.CloseElement();

                builder.AddMarkupContent(133, "\r\n    ");
                builder.OpenElement(134, "div");
                builder.AddAttribute(135, "class", "_new-form-wrapper desc");
                builder.OpenElement(136, "div");
                builder.AddAttribute(137, "class", "_new-form-label");
                builder.AddContent(138, GetText(137));
                builder.CloseElement();
                builder.AddMarkupContent(139, "\r\n     ");
                builder.OpenElement(140, "div");
                builder.AddAttribute(141, "class", "_new-form-text");
                builder.OpenComponent<NewInputText>(142);
                builder.AddAttribute(143, "Value", description);
                builder.AddAttribute(144, "OnChange", new Action<string>(value =>
                {
                    description = value;
                    StateHasChanged();
                }));
                builder.AddAttribute(145, "Placeholder", GetText(183));
                builder.CloseComponent();
                builder.CloseElement();
                builder.CloseElement();

                // The device choice is offered only for power switches, and it lists every Device
                // enum value.
                if (node.Type == NodeType.Ralrorex_PowerSwitch)
                {
                    builder.OpenElement(146, "div");
                    builder.AddAttribute(147, "class", "_new-form-wrapper device");
                    builder.OpenElement(148, "div");
                    builder.AddAttribute(149, "class", "_new-form-label");
                    builder.AddContent(150, GetText(207));
                    builder.CloseElement();
                    builder.AddMarkupContent(151, "\r\n      ");
                    builder.OpenElement(152, "div");
                    builder.AddAttribute(153, "class", "_new-form-text");
                    builder.OpenComponent<NewSelect<Device>>(154);
                    builder.AddAttribute(155, "Style", "width: 100%; align-self: start;");
                    // Every value listed here needs an entry in deviceTextIndices, or it renders
                    // with the fallback label.
                    builder.AddAttribute(156, "Items", Enum.GetValues(typeof(Device)).Cast<Device>().ToList());
                    builder.AddAttribute(157, "SelectedItem", device);
                    builder.AddAttribute(158, "SelectionChanged", new Action<Device>(item =>
                    {
                        device = item;
                        StateHasChanged();
                    }));
                    builder.AddAttribute(159, "GetItemLabel", new Func<Device, string>(GetDeviceText));
                    builder.CloseComponent();
                    builder.CloseElement();
                    builder.CloseElement();
                }

                if (node.CanSetPower)
                {
                    builder.OpenElement(160, "div");
                    builder.AddAttribute(161, "class", "_new-form-wrapper watt");
                    builder.OpenElement(162, "div");
                    builder.AddAttribute(163, "class", "_new-form-label");
                    builder.AddContent(164, GetText(184));
                    builder.CloseElement();
                    builder.AddMarkupContent(165, "\r\n      ");
                    builder.OpenElement(166, "div");
                    builder.AddAttribute(167, "class", "_new-form-text");
                    builder.OpenComponent<NewInputNumber>(168);
                    builder.AddAttribute(169, "Min", 0);
                    builder.AddAttribute(170, "Max", int.MaxValue);
                    builder.AddAttribute(171, "Value", watt);
                    // An EventCallback created with this component as receiver re-renders it after
                    // the update, so no explicit StateHasChanged is needed here.
                    builder.AddAttribute(172, "ValueChanged", EventCallback.Factory.Create<int>(this, value => watt = value));
                    builder.CloseComponent();
                    builder.CloseElement();
                    builder.CloseElement();
                }

                // The fade time is offered only for DALI bridges, using the keys of fadeTexts.
                if (node.Type == NodeType.Ralrorex_DaliBridge)
                {
                    builder.OpenElement(173, "div");
                    builder.AddAttribute(174, "class", "_new-form-wrapper fade-time");
                    builder.AddMarkupContent(175, "<div class=\"_new-form-label\">\r\n     Fade time\r\n    </div>\r\n    ");
                    builder.OpenElement(176, "div");
                    builder.AddAttribute(177, "class", "_new-form-text");
                    builder.OpenComponent<NewSelect<int>>(178);
                    builder.AddAttribute(179, "Style", "width: 100%; align-self: start;");
                    builder.AddAttribute(180, "VisibleItems", 3);
                    builder.AddAttribute(181, "Items", fadeTexts.Keys.ToList());
                    builder.AddAttribute(182, "SelectedItem", fade);
                    builder.AddAttribute(183, "SelectionChanged", new Action<int>(item =>
                    {
                        fade = item;
                        StateHasChanged();
                    }));
                    builder.AddAttribute(184, "GetItemLabel", new Func<int, string>(GetFadeText));
                    builder.CloseComponent();
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();

                // Save and Cancel appear only while at least one of the five edit copies differs
                // from the node.
                if (NeedSave())
                {
                    builder.OpenElement(185, "div");
                    builder.AddAttribute(186, "class", "_new-modal-buttons");
                    AddButton(builder, 187, NewButton.Style.Blue, Save, GetText(329));
                    builder.AddMarkupContent(192, "\r\n     ");
                    AddButton(builder, 193, NewButton.Style.Gray, Cancel, GetText(4));
                    builder.CloseElement();
                }

                builder.OpenElement(198, "div");
                builder.AddAttribute(199, "class", "description");
                // Push buttons skip the group and floorplan lists. An empty list joins to an empty
                // string.
                if (node.Type != NodeType.Ralrorex_PushButton)
                {
                    builder.OpenElement(200, "div");
                    builder.AddMarkupContent(201, "Součástí skupin: ");
                    builder.AddContent(202, string.Join("; ", GetGroups()));
                    builder.CloseElement();
                    builder.AddMarkupContent(203, "\r\n     ");
                    builder.OpenElement(204, "div");
                    builder.AddMarkupContent(205, "Součástí rozložení: ");
                    builder.AddContent(206, string.Join("; ", GetFloorplans()));
                    builder.CloseElement();
                }
                builder.OpenElement(207, "div");
                builder.AddContent(208, GetText(7));
                builder.AddContent(209, ": ");
                builder.AddContent(210, node.Number);
                builder.CloseElement();
                builder.AddMarkupContent(211, "\r\n    ");
                builder.OpenElement(212, "div");
                builder.AddContent(213, GetText(45));
                builder.AddContent(214, ": ");
                builder.AddContent(215, node.Type);
                builder.CloseElement();
                builder.CloseElement();

                builder.CloseElement();
            }
            builder.CloseElement();

            // The actions modal exists only for push buttons. Its heading uses selectedButtonIndex
            // + 1 to match the button labels.
            if (node.Type == NodeType.Ralrorex_PushButton)
            {
                builder.OpenComponent<NewModal>(216);
                builder.AddAttribute(217, "Size", NewModal.ModalSize.Large);
                builder.AddAttribute(218, "ChildContent", new RenderFragment(content =>
                {
                    AddModalHeading(content, 219, GetText(26) + " " + (selectedButtonIndex + 1), () => modalPBActions.Hide());
                    content.AddMarkupContent(229, "\r\n  ");
                    content.OpenComponent<Ralrorex.Components.ActionsManager>(230);
                    content.AddAttribute(231, "Actions", selectedActions);
                    content.CloseComponent();
                    content.AddMarkupContent(232, "\r\n  ");
                    content.OpenElement(233, "div");
                    content.AddAttribute(234, "class", "_new-modal-buttons");
                    AddButton(content, 235, NewButton.Style.Red, SavePBActions, GetText(196));
                    content.AddMarkupContent(240, "\r\n   ");
                    AddButton(content, 241, NewButton.Style.Gray, () => modalPBActions.Hide(), GetText(4));
                    content.CloseElement();
                }));
                builder.AddComponentReferenceCapture(246, value => modalPBActions = (NewModal)value);
                builder.CloseComponent();
            }

            if (node.Type == NodeType.Ralrorex_Luxmeter)
            {
                builder.OpenComponent<NewModal>(247);
                builder.AddAttribute(248, "Size", NewModal.ModalSize.Medium);
                builder.AddAttribute(249, "ChildContent", new RenderFragment(content =>
                {
                    AddModalHeading(content, 250, GetText(191), () => modalCalibration.Hide());
                    content.AddMarkupContent(258, "\r\n  ");
                    content.OpenElement(259, "div");
                    content.AddAttribute(260, "class", "_new-form-wrapper");
                    // Each row receives the current value and a setter lambda. The value is passed
                    // by copy, so the lambda is the only way the input writes back to the field.
                    AddCalibrationRow(content, 261, 192, minCal, value => minCal = value);
                    content.AddMarkupContent(279, "\r\n   ");
                    AddCalibrationRow(content, 280, 193, minReal, value => minReal = value);
                    content.AddMarkupContent(298, "\r\n   ");
                    AddCalibrationRow(content, 299, 194, maxCal, value => maxCal = value);
                    content.AddMarkupContent(317, "\r\n   ");
                    AddCalibrationRow(content, 318, 195, maxReal, value => maxReal = value);
                    content.CloseElement();
                    content.AddMarkupContent(336, "\r\n  ");
                    content.OpenElement(337, "div");
                    content.AddAttribute(338, "class", "_new-modal-buttons");
                    AddButton(content, 339, NewButton.Style.Red, SaveCalibration, GetText(329));
                    content.AddMarkupContent(344, "\r\n   ");
                    AddButton(content, 345, NewButton.Style.Gray, () => modalCalibration.Hide(), GetText(4));
                    content.CloseElement();
                }));
                builder.AddComponentReferenceCapture(350, value => modalCalibration = (NewModal)value);
                builder.CloseComponent();
            }

            // The three confirmations differ only in their heading, message and confirm-text
            // indices, their confirm action and the field that stores the captured modal.
            AddConfirmModal(builder, 351, 85, 86, 89, Unbond, () => modalUnbond.Hide(), value => modalUnbond = (NewModal)value);
            builder.AddMarkupContent(386, "\r\n\r\n");
            AddConfirmModal(builder, 387, 90, 86, 89, UnbondGwOnly, () => modalUnbondGatewayOnly.Hide(), value => modalUnbondGatewayOnly = (NewModal)value);
            builder.AddMarkupContent(422, "\r\n\r\n");
            AddConfirmModal(builder, 423, 197, 198, 187, Delete, () => modalDelete.Hide(), value => modalDelete = (NewModal)value);
        }

        /// <summary>
        /// Looks up a localized text by index in the current language, with the first letter
        /// capitalized.
        /// </summary>
        private string GetText(int index)
        {
            return guiTextManager.GetTextFirstUpper(index, controlPanel.Settings.Language);
        }

        /// <summary>
        /// The region gives the button its own sequence space from 0 to 3, so callers can place it
        /// at any sequence number, even inside a loop.
        /// </summary>
        private void AddButton(RenderTreeBuilder builder, int sequence, NewButton.Style style, System.Action onClick, string text)
        {
            builder.OpenRegion(sequence);
            builder.OpenComponent<NewButton>(0);
            builder.AddAttribute(1, "Type", style);
            builder.AddAttribute(2, "OnClick", onClick);
            builder.AddAttribute(3, "ChildContent", new RenderFragment(content => content.AddContent(0, text)));
            builder.CloseComponent();
            builder.CloseRegion();
        }

        /// <summary>
        /// Builds the Authorized content for an AuthorizeView. The authentication state is ignored,
        /// and service mode is checked each time the fragment renders, so the button needs both the
        /// role and service mode.
        /// </summary>
        private RenderFragment<AuthenticationState> ServiceModeButton(int textIndex, System.Action onClick)
        {
            return context => builder =>
            {
                if (controlPanel.Settings.ServiceMode)
                {
                    AddButton(builder, 0, NewButton.Style.Red, onClick, GetText(textIndex));
                }
            };
        }

        /// <summary>
        /// Renders a modal heading whose × element calls hide through an EventCallback bound to
        /// this component.
        /// </summary>
        private void AddModalHeading(RenderTreeBuilder builder, int sequence, string heading, System.Action hide)
        {
            builder.OpenRegion(sequence);
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "_new-modal-heading");
            builder.OpenElement(2, "div");
            builder.AddContent(3, heading);
            builder.CloseElement();
            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "storno");
            builder.AddAttribute(6, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, hide));
            builder.AddMarkupContent(7, "×");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseRegion();
        }

        /// <summary>
        /// Renders one labelled number input limited to -1 through 2040. Its delete element writes
        /// -1 through the same setter, which marks the value unset.
        /// </summary>
        private void AddCalibrationRow(RenderTreeBuilder builder, int sequence, int textIndex, int value, Action<int> setValue)
        {
            builder.OpenRegion(sequence);
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "_new-form-label");
            builder.AddContent(2, GetText(textIndex));
            builder.CloseElement();
            builder.AddMarkupContent(3, "\r\n   ");
            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "_new-form-text");
            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "class", "num-calibration");
            builder.OpenComponent<NewInputNumber>(8);
            builder.AddAttribute(9, "Min", -1);
            builder.AddAttribute(10, "Max", 2040);
            builder.AddAttribute(11, "Value", value);
            builder.AddAttribute(12, "ValueChanged", EventCallback.Factory.Create<int>(this, setValue));
            builder.CloseComponent();
            builder.AddMarkupContent(13, "\r\n     ");
            builder.OpenElement(14, "div");
            builder.AddAttribute(15, "class", "delete");
            builder.AddAttribute(16, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => setValue(-1)));
            builder.AddMarkupContent(17, "<div class=\"ralrorex-icon\">x</div>");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseRegion();
        }

        /// <summary>
        /// The heading appends the node number. The body adds two fixed texts after the message,
        /// and the captured reference is passed on so the caller can store the modal.
        /// </summary>
        private void AddConfirmModal(RenderTreeBuilder builder, int sequence, int headingIndex, int messageIndex, int confirmIndex, System.Action confirm, System.Action hide, Action<object> capture)
        {
            builder.OpenRegion(sequence);
            builder.OpenComponent<NewModal>(0);
            builder.AddAttribute(1, "Size", NewModal.ModalSize.Medium);
            builder.AddAttribute(2, "ChildContent", new RenderFragment(content =>
            {
                AddModalHeading(content, 0, GetText(headingIndex) + " " + node.Number, hide);
                content.AddMarkupContent(1, "\r\n ");
                content.OpenElement(2, "div");
                content.AddContent(3, GetText(messageIndex));
                content.AddMarkupContent(4, "<br>\r\n  ");
                content.AddContent(5, GetText(87));
                content.AddMarkupContent(6, "<br>\r\n  ");
                content.AddContent(7, GetText(88));
                content.CloseElement();
                content.AddMarkupContent(8, "\r\n ");
                content.OpenElement(9, "div");
                content.AddAttribute(10, "class", "_new-modal-buttons");
                AddButton(content, 11, NewButton.Style.Red, confirm, GetText(confirmIndex));
                content.AddMarkupContent(12, "\r\n  ");
                AddButton(content, 13, NewButton.Style.Gray, hide, GetText(4));
                content.CloseElement();
            }));
            builder.AddComponentReferenceCapture(3, capture);
            builder.CloseComponent();
            builder.CloseRegion();
        }

        /// <summary>
        /// Discards unsaved edits by copying all node values back into the locals, including the
        /// calibration copies.
        /// </summary>
        private void Cancel()
        {
            SetLocals();
            StateHasChanged();
        }

        /// <summary>
        /// Collects the names of the groups controlPanel reports for this node, in the order it
        /// returns them.
        /// </summary>
        private List<string> GetGroups()
        {
            List<string> list = new List<string>();

            foreach (var item in controlPanel.GetGroups(node))
            {
                list.Add(item.Name);
            }

            return list;
        }

        /// <summary>
        /// Collects the names of the floorplans controlPanel reports for this node, in the order it
        /// returns them.
        /// </summary>
        private List<string> GetFloorplans()
        {
            List<string> list = new List<string>();

            foreach (var item in controlPanel.GetFloorplans(node))
            {
                list.Add(item.Name);
            }

            return list;
        }

        /// <summary>
        /// Node_Changed is subscribed to the change events of these properties and calls SetLocals.
        /// If it ran between two assignments, it would reset the locals not yet copied back to the
        /// node's old values. The flag holds off that reset until all five are written, after which
        /// NeedSave sees no difference.
        /// </summary>
        private void Save()
        {
            preventResetLocals = true;
            node.Name = name;
            node.Description = description;
            node.ConnectedDevice = device;
            node.PowerConsumption = watt;
            node.FadeTime = fade;
            preventResetLocals = false;
            
            // Persisting happens after the flag is cleared, so change events raised during the
            // save refresh the locals normally.
            controlPanel.SaveNode(node);
        }

        /// <summary>
        /// Shows a success notification with the node's name before asking controlPanel to unbond
        /// the node, then closes the confirmation.
        /// </summary>
        private void Unbond()
        {
            notificationState.AddNotification(guiTextManager.GetTextFirstUpper(200, controlPanel.Settings.Language) + " '" + node.Name + "'", JBlazor.NotificationStyle.Success, 2000);
            controlPanel.UnbondNode(node);
            modalUnbond.Hide();
        }

        /// <summary>
        /// Works like Unbond, but calls controlPanel's gateway-only unbond.
        /// </summary>
        private void UnbondGwOnly()
        {
            notificationState.AddNotification(guiTextManager.GetTextFirstUpper(200, controlPanel.Settings.Language) + " '" + node.Name + "'", JBlazor.NotificationStyle.Success, 2000);
            controlPanel.UnbondNodeGatewayOnly(node);
            modalUnbondGatewayOnly.Hide();
        }

        /// <summary>
        /// Uses text 197 in the notification and removes the node through controlPanel instead of
        /// unbonding it.
        /// </summary>
        private void Delete()
        {
            notificationState.AddNotification(guiTextManager.GetTextFirstUpper(197, controlPanel.Settings.Language) + " '" + node.Name + "'", JBlazor.NotificationStyle.Success, 2000);
            controlPanel.RemoveNode(node);
            modalDelete.Hide();
        }

        /// <summary>
        /// Calibration is not compared because it is edited and saved separately in its modal.
        /// String fields compare by value.
        /// </summary>
        private bool NeedSave()
        {
            return name != node.Name ||
                   description != node.Description ||
                   device != node.ConnectedDevice ||
                   watt != node.PowerConsumption ||
                   fade != node.FadeTime;
        }

        /// <summary>
        /// Returns the localized device label, or a fixed fallback string plus a logged warning
        /// when the enum value has no text index.
        /// </summary>
        private string GetDeviceText(Device device)
        {
            if (deviceTextIndices.ContainsKey(device))
            {
                return guiTextManager.GetTextFirstUpper(deviceTextIndices[device], controlPanel.Settings.Language);
            }
            else
            {
                NLog.LogManager.GetCurrentClassLogger().Warn($"Node.razor tries to load text for nonexisting device '{device}'");
                return "! nenalezeno !";
            }
        }

        /// <summary>
        /// Returns the label for a fade key, for example 0 gives "OFF" and 15 gives "91s". A key
        /// outside 0 to 15 gives "ERR!" and a logged warning.
        /// </summary>
        private string GetFadeText(int fadeTime)
        {
            if (fadeTexts.ContainsKey(fadeTime))
            {
                return fadeTexts[fadeTime];
            }
            else
            {
                NLog.LogManager.GetCurrentClassLogger().Warn($"Node.razor tries to load text for nonexisting fadetime value '{fadeTime}'");
                return "ERR!";
            }
        }

        /// <summary>
        /// Copies all nine editable values from the node. It does nothing while Save or
        /// SaveCalibration holds preventResetLocals.
        /// </summary>
        private void SetLocals()
        {
            if (!preventResetLocals)
            {
                name = node.Name;
                description = node.Description;
                device = node.ConnectedDevice;
                watt = node.PowerConsumption;
                fade = node.FadeTime;
                minCal = node.CalibratedMin;
                minReal = node.RealMin;
                maxCal = node.CalibratedMax;
                maxReal = node.RealMax;
            }
        }

        /// <summary>
        /// Toggles the body and re-renders. The header handler calls this through an EventCallback.
        /// </summary>
        private void Collapse()
        {
            collapsed = !collapsed;
            StateHasChanged();
        }

        /// <summary>
        /// Expects node.Buttons to have an entry for each index from 0 to 4, which the loop in
        /// BuildRenderTree offers. The actions are copied into a new list before the modal opens.
        /// </summary>
        private void EditButtonActions(int buttonIndex)
        {
            selectedButtonIndex = buttonIndex;
            selectedActions = new List<Core.Action>();

            foreach (var item in node.Buttons[buttonIndex].Actions)
            {
                selectedActions.Add(item);
            }

            modalPBActions.Show();
        }

        /// <summary>
        /// Hands the working list to the node, so the node and this field share it until
        /// EditButtonActions creates the next one.
        /// </summary>
        private void SavePBActions()
        {
            node.Buttons[selectedButtonIndex].Actions = selectedActions;
            controlPanel.SaveNode(node);
            modalPBActions.Hide();
        }

        /// <summary>
        /// Reloads the four copies from the node on every open, discarding values left unsaved from
        /// an earlier opening of the modal.
        /// </summary>
        private void EditCalibration()
        {
            minCal = node.CalibratedMin;
            minReal = node.RealMin;
            maxCal = node.CalibratedMax;
            maxReal = node.RealMax;

            modalCalibration.Show();
        }

        /// <summary>
        /// Uses the same flag as Save, because CalibrationChanged is also wired to Node_Changed and
        /// SetLocals.
        /// </summary>
        private void SaveCalibration()
        {
            preventResetLocals = true;
            node.CalibratedMin = minCal;
            node.RealMin = minReal;
            node.CalibratedMax = maxCal;
            node.RealMax = maxReal;
            preventResetLocals = false;

            controlPanel.SaveNode(node);
            modalCalibration.Hide();
        }

        /// <summary>
        /// Ignores values equal to the current one. When power is on, it marks both controls and
        /// the node as waiting, then sends the node through SetNodeHAL. When power is off, the
        /// value is only stored on the node and no SetNodeHAL call is made.
        /// </summary>
        private void ValueChanged(int value)
        {
            if (node.Value != value)
            {
                node.Value = value;
                if (node.Power == PowerState.ON)
                {
                    valueSlider.SetWaiting(true);

                    if (powerSwitch != null)
                    {
                        powerSwitch.SetWaiting(true);
                    }                        

                    node.Wait = true;
                    controlPanel.SetNodeHAL(node);                  
                }
                else
                {
                    // The slider callback is a plain Action, so a re-render is requested
                    // explicitly through the renderer's dispatcher.
                    InvokeAsync(() =>
                    {
                        StateHasChanged();
                    });
                }
            }
        }

        /// <summary>
        /// Sets the power state, marks the controls and the node as waiting, and sends the node
        /// through SetNodeHAL. Node_PowerLoaded clears the waiting state later.
        /// </summary>
        private void PowerChanged(bool value)
        {
            if (value)
            {
                node.Power = PowerState.ON;
            }
            else
            {
                node.Power = PowerState.OFF;
            }

            powerSwitch.SetWaiting(true);

            if (valueSlider != null)
            {
                valueSlider.SetWaiting(true);
            }

            node.Wait = true;
            controlPanel.SetNodeHAL(node);
        }

        /// <summary>
        /// Luxmeters count as uncalibrated when any stored bound is negative or a minimum is not
        /// below its maximum. For example, RealMin 100 and RealMax 100 give "uncalibrated".
        /// </summary>
        private string GetClass()
        {
            if (!NodeObj.Connected)
            {
                return "disconnected";
            }
            else if (NodeObj.Type == NodeType.Ralrorex_Luxmeter)
            {
                if (NodeObj.CalibratedMin < 0 || NodeObj.CalibratedMax < 0 ||
                    NodeObj.RealMin < 0 || NodeObj.RealMax < 0 ||
                    NodeObj.RealMin >= NodeObj.RealMax || NodeObj.CalibratedMin >= NodeObj.CalibratedMax)
                {
                    return "uncalibrated";
                }
            }

            return "connected";
        }

        /// <summary>
        /// Node_Changed handles six different change events, all of which refresh the locals. This
        /// list must match UnregisterEventMethods exactly, or handlers will remain attached.
        /// </summary>
        private void RegisterEventMethods(Core.Node node)
        {
            if (node != null)
            {
                node.ConnectedChanged += Node_ConnectedChanged;
                node.PowerLoaded += Node_PowerLoaded;
                node.ValueLoaded += Node_ValueLoaded;
                node.ValueChanged += Node_ValueChanged;
                node.WaitChanged += Node_WaitChanged;
                node.NameChanged += Node_Changed;
                node.DescriptionChanged += Node_Changed;
                node.CalibrationChanged += Node_Changed;
                node.PowerConsumptionChanged += Node_Changed;
                node.DeviceChanged += Node_Changed;
                node.FadeTimeChanged += Node_Changed;
            }
        }

        /// <summary>
        /// Mirrors RegisterEventMethods. A null node, as on the first parameter set, is skipped.
        /// </summary>
        private void UnregisterEventMethods(Core.Node node)
        {
            if (node != null)
            {
                node.ConnectedChanged -= Node_ConnectedChanged;
                node.PowerLoaded -= Node_PowerLoaded;
                node.ValueLoaded -= Node_ValueLoaded;
                node.ValueChanged -= Node_ValueChanged;
                node.WaitChanged -= Node_WaitChanged;
                node.NameChanged -= Node_Changed;
                node.DescriptionChanged -= Node_Changed;
                node.CalibrationChanged -= Node_Changed;
                node.PowerConsumptionChanged -= Node_Changed;
                node.DeviceChanged -= Node_Changed;
                node.FadeTimeChanged -= Node_Changed;
            }
        }

        /// <summary>
        /// Refreshes the edit copies, so a change made elsewhere discards unsaved edits in this
        /// card. The re-render goes through InvokeAsync because node events may not be raised on
        /// the renderer's dispatcher.
        /// </summary>
        private void Node_Changed(Core.Node node)
        {
            SetLocals();

            InvokeAsync(() =>
            {
                StateHasChanged();
            });
        }

        /// <summary>
        /// Re-renders so the header can switch between the controls and the disconnected label, and
        /// GetClass can update the root class.
        /// </summary>
        private void Node_ConnectedChanged(Core.Node node)
        { 
            InvokeAsync(() =>
            {
                StateHasChanged();
            });
        }

        /// <summary>
        /// The power result has arrived, so both controls and the node leave the waiting state
        /// before the re-render.
        /// </summary>
        private void Node_PowerLoaded(Core.Node node)
        {
            if (powerSwitch != null)
            {
                powerSwitch.SetWaiting(false);
            }

            if (valueSlider != null)
            {
                valueSlider.SetWaiting(false);
            }
            
            node.Wait = false;

            InvokeAsync(() =>
            {
                StateHasChanged();
            });
        }

        /// <summary>
        /// Clears only the node's Wait flag. The controls are not reset here directly.
        /// </summary>
        private void Node_ValueLoaded(Core.Node node)
        {                           
            node.Wait = false;

            InvokeAsync(() =>
            {
                StateHasChanged();
            });
        }

        /// <summary>
        /// Re-renders so the shown percentage or lux value follows the node.
        /// </summary>
        private void Node_ValueChanged(Core.Node node)
        {
            InvokeAsync(() =>
            {
                StateHasChanged();
            });
        }

        /// <summary>
        /// Mirrors node.Wait onto whichever controls currently exist, then re-renders.
        /// </summary>
        private void Node_WaitChanged(Core.Node node)
        {
            if (powerSwitch != null)
            {
                powerSwitch.SetWaiting(node.Wait);
            }

            if (valueSlider != null)
            {
                valueSlider.SetWaiting(node.Wait);
            }

            InvokeAsync(() =>
            {
                StateHasChanged();
            });
        }

        /// <summary>
        /// Detaches from the node so its events no longer call into a disposed component.
        /// </summary>
        void IDisposable.Dispose()
        {
            UnregisterEventMethods(node);
        }
    }    
}
