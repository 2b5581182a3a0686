/*
 * Renders one Core group as a collapsible card. The header shows either manual power buttons and
 * DALI dimming, or a lux regulation status line. The expandable body holds membership buttons, an
 * optional regulation switch, an edit form and the group's node list. Name, description, SCADA
 * address and hysteresis bounds are edited in local buffers that SetLocals fills from the group
 * and Save writes back, and NeedSave decides whether Save and Cancel appear. Six modals are always
 * rendered and captured into fields: each Show method refills the shared allNodes list and opens
 * one, and the confirm handlers pass the table selection to ControlPanel. Group and client-device
 * events trigger re-renders through InvokeAsync, and their handlers are removed when the group is
 * replaced or the component is disposed.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using JBlazor;
using System;
using Ralrorex.Core;
using System.Collections.Generic;
using System.Linq;
using Ralrorex.GUI.Shared;
using Ralrorex.GUI.Panels.Nodes;
using Action = System.Action;

namespace Ralrorex.GUI.Panels.Groups {
    /// <summary>
    /// Implements IDisposable so that, when Blazor disposes the component, the event handlers it
    /// attached to the group and the client device are detached.
    /// </summary>
    public class Group : ComponentBase, IDisposable {
        /// <summary>
        /// Blazor assigns parameters on every parent render, so the reference check turns a
        /// repeated assignment of the same group into a no-op that keeps unsaved edits in the
        /// buffers. Only a different group swaps the subscriptions and reloads the buffers.
        /// </summary>
        [Parameter]
        public Ralrorex.Core.Group GroupObj {
            get => group;
            set {
                if (group != value) {
                    // Handlers come off the old group before the field is overwritten, otherwise
                    // that group would keep re-rendering this card; the helper skips null, which
                    // covers the first assignment.
                    UnregisterEventMethods(group);
                    group = value;
                    // Runs after the assignment so the buffers are read from the new group,
                    // discarding edits made against the previous one.
                    SetLocals();
                    RegisterEventMethods(group); 
                }
            }
        }

        /// <summary>
        /// Supplied by an ancestor cascading value named ClientDevice. The setter moves the
        /// UserExtensionChanged handler from the previous device to the new one, skipping null on
        /// either side, and does nothing when the same device is assigned again.
        /// </summary>
        [CascadingParameter(Name = "ClientDevice")]
        public Core.ClientDevice ClientDevice {
            get => clientDevice;
            set {
                if (clientDevice != value) {
                    if (clientDevice != null) {
                        clientDevice.UserExtensionChanged -= ClientDevice_UserExtensionChanged;
                    }
                    clientDevice = value;
                    if (clientDevice != null) {
                        clientDevice.UserExtensionChanged += ClientDevice_UserExtensionChanged;
                    }
                }
            }
        }

        /// <summary>
        /// Builds the card first, then the six modals as its siblings. The sequence numbers are
        /// fixed literals that Blazor's diff uses to match frames between renders, so each call
        /// site keeps its own number, including inside branches and modal fragments; reusing a
        /// number or making one depend on data would let the diff pair unrelated frames.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder) {
            // Text looks up an interface string by numeric id in the language currently set in
            // ControlPanel settings, with the first letter upper-cased. TextContent wraps that
            // lookup as a RenderFragment for button ChildContent, using the sequence number it is
            // given.
            string Text(int id) => guiTextManager.GetTextFirstUpper(id, controlPanel.Settings.Language);
            RenderFragment TextContent(int sequence, int id) => content => content.AddContent(sequence, Text(id));

            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "group");
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "header");
            // A click anywhere on the header toggles the body, and stopping propagation keeps that
            // click from also reaching handlers on enclosing elements.
            builder.AddAttribute(4, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Collapse));
            builder.AddEventStopPropagationAttribute(5, "onclick", true);
            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "class", "name");
            // The group name is added as text content, so Blazor encodes it; only the
            // AddMarkupContent calls insert raw markup.
            builder.AddContent(8, group.Name);
            builder.CloseElement();
            // Literal whitespace between sibling elements; it affects spacing where those elements
            // are laid out inline.
            builder.AddMarkupContent(9, "\r\n  ");
            builder.OpenElement(10, "div");
            builder.AddAttribute(11, "class", "switches");
            // Manual controls appear only when Auto is 0 and the group is not driven over SCADA.
            // For example, Auto 0 with ScadaAddress -1 shows them, while Auto 0 with ScadaAddress
            // 5 and ScadaON true falls to the status branch, as does any group whose Auto is
            // nonzero.
            if (group.Auto == 0 && (group.ScadaAddress < 0 || !controlPanel.Settings.ScadaON)) {
                // Only groups whose ContainsDali is true get the percentage readout and the
                // slider; other groups in the manual branch get just the two power buttons.
                if (group.ContainsDali) {
                    builder.OpenElement(12, "div");
                    builder.AddAttribute(13, "class", "value");
                    builder.OpenElement(14, "div");
                    builder.OpenElement(15, "div");
                    // ToUpper uses the current culture, so the label casing follows it rather than
                    // the selected interface language.
                    builder.AddContent(16, Text(141).ToUpper());
                    builder.AddContent(17, ":");
                    builder.CloseElement();
                    builder.OpenElement(18, "div");
                    builder.AddAttribute(19, "class", "percent");
                    builder.AddContent(20, group.Value);
                    builder.AddContent(21, " %");
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(22, "\r\n      ");
                    // The slider runs from 10 to 100 in steps of 10, so values below 10 cannot be
                    // chosen here; each change goes to ValueChanged, which stores and saves it.
                    builder.OpenComponent<NewSlider>(23);
                    builder.AddAttribute(24, "Min", 10);
                    builder.AddAttribute(25, "Max", 100);
                    builder.AddAttribute(26, "Step", 10);
                    builder.AddAttribute(27, "Value", group.Value);
                    builder.AddAttribute(28, "ValueChanged", ValueChanged);
                    // The captured slider instance is kept in valueSlider after the render that
                    // creates it.
                    builder.AddComponentReferenceCapture(29, reference => valueSlider = (NewSlider)reference);
                    builder.CloseComponent();
                    builder.CloseElement();
                }
                // Both buttons hand the whole group to ControlPanel.SetPowerGroup, one with
                // PowerState.ON and one with PowerState.OFF.
                builder.OpenElement(30, "div");
                builder.AddAttribute(31, "class", "power-buttons");
                builder.OpenComponent<NewButton>(32);
                builder.AddAttribute(33, "Type", NewButton.Style.Blue);
                builder.AddAttribute(34, "OnClick", PowerOn);
                builder.AddAttribute(35, "ChildContent", TextContent(36, 9));
                builder.CloseComponent();
                builder.AddMarkupContent(37, "\r\n     ");
                builder.OpenComponent<NewButton>(38);
                builder.AddAttribute(39, "Type", NewButton.Style.Blue);
                builder.AddAttribute(40, "OnClick", PowerOff);
                builder.AddAttribute(41, "ChildContent", TextContent(42, 10));
                builder.CloseComponent();
                builder.CloseElement();
            }
            else {
                // Status line made of the stored lux bounds, the current reading and
                // GetRegulatedValue. For example, bounds of 300 and 500 with a reading of 420
                // render as LUX: 300 - 500 ( 420 ) - followed by the regulated percentage.
                builder.OpenElement(43, "div");
                // Raw markup is used only for the bold label; the numbers that follow are added as
                // encoded text.
                builder.AddMarkupContent(44, "<b>LUX:</b> ");
                builder.AddContent(45, group.HysteresisMin);
                builder.AddContent(46, " - ");
                builder.AddContent(47, group.HysteresisMax);
                builder.AddContent(48, " ( ");
                // Readings above 2000 are capped in the display: 2500 prints >2000, while exactly
                // 2000 prints 2000.
                builder.AddContent(49, group.ActualAutoValue > 2000 ? ">2000" : group.ActualAutoValue.ToString());
                builder.AddContent(50, " ) - ");
                builder.AddContent(51, group.GetRegulatedValue());
                builder.AddContent(52, "%");
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            // The body is built only while expanded. Because collapsed starts true, a new card
            // shows just its header until it is clicked. The modals below are outside this block
            // and exist in either state.
            if (!collapsed) {
                builder.OpenElement(53, "div");
                builder.AddAttribute(54, "class", "content");
                builder.OpenElement(55, "div");
                builder.AddAttribute(56, "class", "buttons");
                builder.OpenComponent<NewButton>(57);
                builder.AddAttribute(58, "Type", NewButton.Style.Blue);
                builder.AddAttribute(59, "OnClick", ShowAddNode);
                builder.AddAttribute(60, "ChildContent", TextContent(61, 36));
                builder.CloseComponent();
                builder.AddMarkupContent(62, "\r\n     ");
                builder.OpenComponent<NewButton>(63);
                builder.AddAttribute(64, "Type", NewButton.Style.Blue);
                builder.AddAttribute(65, "OnClick", ShowRemoveNode);
                builder.AddAttribute(66, "ChildContent", TextContent(67, 37));
                builder.CloseComponent();
                builder.AddMarkupContent(68, "\r\n     ");
                builder.OpenComponent<NewButton>(69);
                builder.AddAttribute(70, "Type", NewButton.Style.Blue);
                builder.AddAttribute(71, "OnClick", ShowAddLux);
                builder.AddAttribute(72, "ChildContent", TextContent(73, 143));
                builder.CloseComponent();
                builder.AddMarkupContent(74, "\r\n     ");
                builder.OpenComponent<NewButton>(75);
                builder.AddAttribute(76, "Type", NewButton.Style.Blue);
                builder.AddAttribute(77, "OnClick", ShowRemoveLux);
                builder.AddAttribute(78, "ChildContent", TextContent(79, 144));
                builder.CloseComponent();
                builder.AddMarkupContent(80, "\r\n     ");
                builder.OpenComponent<NewButton>(81);
                builder.AddAttribute(82, "Type", NewButton.Style.Red);
                // The delete button only opens the confirmation modal; the group is removed by
                // RemoveGroup when that modal is confirmed.
                builder.AddAttribute(83, "OnClick", () => modalRemoveGroup.Show());
                builder.AddAttribute(84, "ChildContent", TextContent(85, 31));
                builder.CloseComponent();
                builder.CloseElement();
                // Regulation controls are offered only when HasLuxmeters is true. The switch shows
                // on only for Auto == 1, so any other Auto value displays as off.
                if (group.HasLuxmeters()) {
                    builder.OpenElement(86, "div");
                    builder.AddAttribute(87, "class", "regulation");
                    builder.OpenComponent<NewButton>(88);
                    builder.AddAttribute(89, "Type", NewButton.Style.Blue);
                    builder.AddAttribute(90, "OnClick", ShowHysteresis);
                    builder.AddAttribute(91, "ChildContent", TextContent(92, 147));
                    builder.CloseComponent();
                    builder.AddMarkupContent(93, "\r\n      ");
                    builder.OpenElement(94, "div");
                    builder.OpenComponent<NewSwitch>(95);
                    builder.AddAttribute(96, "Value", group.Auto == 1);
                    builder.AddAttribute(97, "ValueChanged", SwitchAutoRegulation);
                    builder.CloseComponent();
                    builder.AddMarkupContent(98, "\r\n       ");
                    builder.OpenElement(99, "div");
                    builder.AddContent(100, Text(146));
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.OpenElement(101, "div");
                builder.AddAttribute(102, "class", "form");
                builder.OpenElement(103, "div");
                builder.AddAttribute(104, "class", "_new-form-wrapper name");
                builder.OpenElement(105, "div");
                builder.AddAttribute(106, "class", "_new-form-label");
                builder.AddContent(107, Text(3));
                builder.CloseElement();
                builder.AddMarkupContent(108, "\r\n      ");
                builder.OpenElement(109, "div");
                builder.AddAttribute(110, "class", "_new-form-text");
                // NewInputText reports through a plain Action rather than an EventCallback, so
                // Blazor does not re-render this component on its own. The explicit
                // StateHasChanged lets NeedSave run again, so Save and Cancel appear as soon as
                // the text changes.
                builder.OpenComponent<NewInputText>(111);
                builder.AddAttribute(112, "Value", name);
                builder.AddAttribute(113, "OnChange", (Action<string>)(value => {
                    name = value;
                    StateHasChanged();
                }));
                builder.AddAttribute(114, "Placeholder", Text(182));
                builder.CloseComponent();
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(115, "\r\n     ");
                builder.OpenElement(116, "div");
                builder.AddAttribute(117, "class", "_new-form-wrapper desc");
                builder.OpenElement(118, "div");
                builder.AddAttribute(119, "class", "_new-form-label");
                builder.AddContent(120, Text(137));
                builder.CloseElement();
                builder.AddMarkupContent(121, "\r\n      ");
                builder.OpenElement(122, "div");
                builder.AddAttribute(123, "class", "_new-form-text");
                builder.OpenComponent<NewInputText>(124);
                builder.AddAttribute(125, "Value", description);
                builder.AddAttribute(126, "OnChange", (Action<string>)(value => {
                    description = value;
                    StateHasChanged();
                }));
                builder.AddAttribute(127, "Placeholder", Text(183));
                builder.CloseComponent();
                builder.CloseElement();
                builder.CloseElement();
                // The SCADA address field is rendered only while SCADA is enabled in settings; the
                // buffer is still compared by NeedSave and written by Save when the field is
                // hidden.
                if (controlPanel.Settings.ScadaON) {
                    builder.OpenElement(128, "div");
                    builder.AddAttribute(129, "class", "_new-form-wrapper scada");
                    builder.OpenElement(130, "div");
                    builder.AddAttribute(131, "class", "_new-form-label");
                    builder.AddContent(132, Text(139));
                    builder.CloseElement();
                    builder.AddMarkupContent(133, "\r\n       ");
                    builder.OpenElement(134, "div");
                    builder.AddAttribute(135, "class", "_new-form-text");
                    builder.OpenComponent<NewInputNumber>(136);
                    builder.AddAttribute(137, "Min", 0);
                    builder.AddAttribute(138, "Max", int.MaxValue);
                    builder.AddAttribute(139, "Value", scadaAddress);
                    // An EventCallback created with this component as receiver re-renders the card
                    // after the buffer changes, so no explicit StateHasChanged is needed here.
                    builder.AddAttribute(140, "ValueChanged", EventCallback.Factory.Create<int>(this, value => { scadaAddress = value; }));
                    builder.CloseComponent();
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();
                // Save and Cancel appear only while some buffer differs from the group; once
                // Cancel reloads the buffers, the comparison is equal again and the buttons
                // disappear.
                if (NeedSave()) {
                    builder.OpenElement(141, "div");
                    builder.AddAttribute(142, "class", "_new-modal-buttons");
                    builder.OpenComponent<NewButton>(143);
                    builder.AddAttribute(144, "Type", NewButton.Style.Blue);
                    builder.AddAttribute(145, "OnClick", Save);
                    builder.AddAttribute(146, "ChildContent", TextContent(147, 329));
                    builder.CloseComponent();
                    builder.AddMarkupContent(148, "\r\n      ");
                    builder.OpenComponent<NewButton>(149);
                    builder.AddAttribute(150, "Type", NewButton.Style.Gray);
                    builder.AddAttribute(151, "OnClick", Cancel);
                    builder.AddAttribute(152, "ChildContent", TextContent(153, 4));
                    builder.CloseComponent();
                    builder.CloseElement();
                }
                // The member list is passed the group context and the group's own Nodes list.
                builder.OpenComponent<NodeList>(154);
                builder.AddAttribute(155, "Context", NodeContext.Group);
                builder.AddAttribute(156, "Nodes", group.Nodes);
                builder.CloseComponent();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(157, "\r\n\r\n ");

            // Confirmation modal for deleting the group; both the × and the gray button only hide
            // it.
            builder.OpenComponent<NewModal>(158);
            builder.AddAttribute(159, "Size", NewModal.ModalSize.Medium);
            builder.AddAttribute(160, "ChildContent", (RenderFragment)(modal => {
                modal.OpenElement(161, "div");
                modal.AddAttribute(162, "class", "_new-modal-heading");
                modal.OpenElement(163, "div");
                modal.AddContent(164, Text(148));
                modal.CloseElement();
                modal.OpenElement(165, "div");
                modal.AddAttribute(166, "class", "storno");
                modal.AddAttribute(167, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { modalRemoveGroup.Hide(); }));
                modal.AddMarkupContent(168, "×");
                modal.CloseElement();
                modal.CloseElement();
                modal.AddMarkupContent(169, "\r\n  ");
                modal.OpenElement(170, "div");
                modal.AddContent(171, Text(149));
                modal.CloseElement();
                modal.AddMarkupContent(172, "\r\n  ");
                modal.OpenElement(173, "div");
                modal.AddAttribute(174, "class", "_new-modal-buttons");
                modal.OpenComponent<NewButton>(175);
                modal.AddAttribute(176, "Type", NewButton.Style.Red);
                // RemoveGroup performs the deletion and closes this modal itself.
                modal.AddAttribute(177, "OnClick", RemoveGroup);
                modal.AddAttribute(178, "ChildContent", TextContent(179, 142));
                modal.CloseComponent();
                modal.AddMarkupContent(180, "\r\n   ");
                modal.OpenComponent<NewButton>(181);
                modal.AddAttribute(182, "Type", NewButton.Style.Gray);
                modal.AddAttribute(183, "OnClick", () => modalRemoveGroup.Hide());
                modal.AddAttribute(184, "ChildContent", TextContent(185, 4));
                modal.CloseComponent();
                modal.CloseElement();
            }));
            // Reference captures fill the modal fields during rendering, so handlers that call
            // Show or Hide depend on the card having rendered at least once.
            builder.AddComponentReferenceCapture(186, reference => modalRemoveGroup = (NewModal)reference);
            builder.CloseComponent();
            builder.AddMarkupContent(187, "\r\n\r\n ");

            // Picker for adding members. Its table shows allNodes, which ShowAddNode fills just
            // before opening it, with nodeLabels as headers, search and ordering enabled, and a
            // selection column for choosing several rows.
            builder.OpenComponent<NewModal>(188);
            builder.AddAttribute(189, "Size", NewModal.ModalSize.Large);
            builder.AddAttribute(190, "ChildContent", (RenderFragment)(modal => {
                modal.OpenElement(191, "div");
                modal.AddAttribute(192, "class", "_new-modal-heading");
                modal.OpenElement(193, "div");
                modal.AddContent(194, Text(44));
                modal.CloseElement();
                modal.OpenElement(195, "div");
                modal.AddAttribute(196, "class", "storno");
                modal.AddAttribute(197, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { modalAddNode.Hide(); }));
                modal.AddMarkupContent(198, "×");
                modal.CloseElement();
                modal.CloseElement();
                modal.AddMarkupContent(199, "\r\n  ");
                modal.OpenComponent<NewTable<Ralrorex.Core.Node>>(200);
                modal.AddAttribute(201, "Items", allNodes);
                modal.AddAttribute(202, "Labels", nodeLabels);
                modal.AddAttribute(203, "Style", "grid-template-columns: 3rem 1fr 4rem 1fr 1fr;");
                modal.AddAttribute(204, "GetItemCellLabel", NodeGetItemCellLabel);
                modal.AddAttribute(205, "SearchFunc", NodeSearchFunc);
                modal.AddAttribute(206, "SearchLine", true);
                modal.AddAttribute(207, "Ordering", true);
                modal.AddAttribute(208, "SelectionColumn", true);
                // Captured into addNodesTab, the same field the luxmeter picker's table is
                // captured into; both modals confirm through AddNode, which reads that field.
                modal.AddComponentReferenceCapture(209, reference => addNodesTab = (NewTable<Ralrorex.Core.Node>)reference);
                modal.CloseComponent();
                modal.AddMarkupContent(210, "\r\n  ");
                modal.OpenElement(211, "div");
                modal.AddAttribute(212, "class", "_new-modal-buttons");
                modal.OpenComponent<NewButton>(213);
                modal.AddAttribute(214, "Type", NewButton.Style.Blue);
                modal.AddAttribute(215, "OnClick", AddNode);
                modal.AddAttribute(216, "ChildContent", TextContent(217, 46));
                modal.CloseComponent();
                modal.AddMarkupContent(218, "\r\n   ");
                modal.OpenComponent<NewButton>(219);
                modal.AddAttribute(220, "Type", NewButton.Style.Gray);
                modal.AddAttribute(221, "OnClick", () => modalAddNode.Hide());
                modal.AddAttribute(222, "ChildContent", TextContent(223, 4));
                modal.CloseComponent();
                modal.CloseElement();
            }));
            builder.AddComponentReferenceCapture(224, reference => modalAddNode = (NewModal)reference);
            builder.CloseComponent();
            builder.AddMarkupContent(225, "\r\n\r\n ");

            // Removal picker with the same table setup. ShowRemoveNode fills it with the group's
            // current members, and RemoveNode confirms it through removeNodesTab.
            builder.OpenComponent<NewModal>(226);
            builder.AddAttribute(227, "Size", NewModal.ModalSize.Large);
            builder.AddAttribute(228, "ChildContent", (RenderFragment)(modal => {
                modal.OpenElement(229, "div");
                modal.AddAttribute(230, "class", "_new-modal-heading");
                modal.OpenElement(231, "div");
                modal.AddContent(232, Text(47));
                modal.CloseElement();
                modal.OpenElement(233, "div");
                modal.AddAttribute(234, "class", "storno");
                modal.AddAttribute(235, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { modalRemoveNode.Hide(); }));
                modal.AddMarkupContent(236, "×");
                modal.CloseElement();
                modal.CloseElement();
                modal.AddMarkupContent(237, "\r\n  ");
                modal.OpenComponent<NewTable<Ralrorex.Core.Node>>(238);
                modal.AddAttribute(239, "Items", allNodes);
                modal.AddAttribute(240, "Labels", nodeLabels);
                modal.AddAttribute(241, "Style", "grid-template-columns: 3rem 1fr 4rem 1fr 1fr;");
                modal.AddAttribute(242, "GetItemCellLabel", NodeGetItemCellLabel);
                modal.AddAttribute(243, "SearchFunc", NodeSearchFunc);
                modal.AddAttribute(244, "SearchLine", true);
                modal.AddAttribute(245, "Ordering", true);
                modal.AddAttribute(246, "SelectionColumn", true);
                modal.AddComponentReferenceCapture(247, reference => removeNodesTab = (NewTable<Ralrorex.Core.Node>)reference);
                modal.CloseComponent();
                modal.AddMarkupContent(248, "\r\n  ");
                modal.OpenElement(249, "div");
                modal.AddAttribute(250, "class", "_new-modal-buttons");
                modal.OpenComponent<NewButton>(251);
                modal.AddAttribute(252, "Type", NewButton.Style.Blue);
                modal.AddAttribute(253, "OnClick", RemoveNode);
                modal.AddAttribute(254, "ChildContent", TextContent(255, 50));
                modal.CloseComponent();
                modal.AddMarkupContent(256, "\r\n   ");
                modal.OpenComponent<NewButton>(257);
                modal.AddAttribute(258, "Type", NewButton.Style.Gray);
                modal.AddAttribute(259, "OnClick", () => modalRemoveNode.Hide());
                modal.AddAttribute(260, "ChildContent", TextContent(261, 4));
                modal.CloseComponent();
                modal.CloseElement();
            }));
            builder.AddComponentReferenceCapture(262, reference => modalRemoveNode = (NewModal)reference);
            builder.CloseComponent();
            builder.AddMarkupContent(263, "\r\n\r\n ");

            // Luxmeter picker. It uses the same table wiring as the add-node modal, including
            // addNodesTab and AddNode, and differs only in its heading and in the list ShowAddLux
            // puts into allNodes.
            builder.OpenComponent<NewModal>(264);
            builder.AddAttribute(265, "Size", NewModal.ModalSize.Large);
            builder.AddAttribute(266, "ChildContent", (RenderFragment)(modal => {
                modal.OpenElement(267, "div");
                modal.AddAttribute(268, "class", "_new-modal-heading");
                modal.OpenElement(269, "div");
                modal.AddContent(270, Text(155));
                modal.CloseElement();
                modal.OpenElement(271, "div");
                modal.AddAttribute(272, "class", "storno");
                modal.AddAttribute(273, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { modalAddLux.Hide(); }));
                modal.AddMarkupContent(274, "×");
                modal.CloseElement();
                modal.CloseElement();
                modal.AddMarkupContent(275, "\r\n  ");
                modal.OpenComponent<NewTable<Ralrorex.Core.Node>>(276);
                modal.AddAttribute(277, "Items", allNodes);
                modal.AddAttribute(278, "Labels", nodeLabels);
                modal.AddAttribute(279, "Style", "grid-template-columns: 3rem 1fr 4rem 1fr 1fr;");
                modal.AddAttribute(280, "GetItemCellLabel", NodeGetItemCellLabel);
                modal.AddAttribute(281, "SearchFunc", NodeSearchFunc);
                modal.AddAttribute(282, "SearchLine", true);
                modal.AddAttribute(283, "Ordering", true);
                modal.AddAttribute(284, "SelectionColumn", true);
                modal.AddComponentReferenceCapture(285, reference => addNodesTab = (NewTable<Ralrorex.Core.Node>)reference);
                modal.CloseComponent();
                modal.AddMarkupContent(286, "\r\n  ");
                modal.OpenElement(287, "div");
                modal.AddAttribute(288, "class", "_new-modal-buttons");
                modal.OpenComponent<NewButton>(289);
                modal.AddAttribute(290, "Type", NewButton.Style.Blue);
                modal.AddAttribute(291, "OnClick", AddNode);
                modal.AddAttribute(292, "ChildContent", TextContent(293, 46));
                modal.CloseComponent();
                modal.AddMarkupContent(294, "\r\n   ");
                modal.OpenComponent<NewButton>(295);
                modal.AddAttribute(296, "Type", NewButton.Style.Gray);
                modal.AddAttribute(297, "OnClick", () => modalAddLux.Hide());
                modal.AddAttribute(298, "ChildContent", TextContent(299, 4));
                modal.CloseComponent();
                modal.CloseElement();
            }));
            builder.AddComponentReferenceCapture(300, reference => modalAddLux = (NewModal)reference);
            builder.CloseComponent();
            builder.AddMarkupContent(301, "\r\n\r\n ");

            // Luxmeter removal reuses removeNodesTab and RemoveNode; ShowRemoveLux limits allNodes
            // to the group's luxmeter members.
            builder.OpenComponent<NewModal>(302);
            builder.AddAttribute(303, "Size", NewModal.ModalSize.Large);
            builder.AddAttribute(304, "ChildContent", (RenderFragment)(modal => {
                modal.OpenElement(305, "div");
                modal.AddAttribute(306, "class", "_new-modal-heading");
                modal.OpenElement(307, "div");
                modal.AddContent(308, Text(156));
                modal.CloseElement();
                modal.OpenElement(309, "div");
                modal.AddAttribute(310, "class", "storno");
                modal.AddAttribute(311, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { modalRemoveLux.Hide(); }));
                modal.AddMarkupContent(312, "×");
                modal.CloseElement();
                modal.CloseElement();
                modal.AddMarkupContent(313, "\r\n  ");
                modal.OpenComponent<NewTable<Ralrorex.Core.Node>>(314);
                modal.AddAttribute(315, "Items", allNodes);
                modal.AddAttribute(316, "Labels", nodeLabels);
                modal.AddAttribute(317, "Style", "grid-template-columns: 3rem 1fr 4rem 1fr 1fr;");
                modal.AddAttribute(318, "GetItemCellLabel", NodeGetItemCellLabel);
                modal.AddAttribute(319, "SearchFunc", NodeSearchFunc);
                modal.AddAttribute(320, "SearchLine", true);
                modal.AddAttribute(321, "Ordering", true);
                modal.AddAttribute(322, "SelectionColumn", true);
                modal.AddComponentReferenceCapture(323, reference => removeNodesTab = (NewTable<Ralrorex.Core.Node>)reference);
                modal.CloseComponent();
                modal.AddMarkupContent(324, "\r\n  ");
                modal.OpenElement(325, "div");
                modal.AddAttribute(326, "class", "_new-modal-buttons");
                modal.OpenComponent<NewButton>(327);
                modal.AddAttribute(328, "Type", NewButton.Style.Blue);
                modal.AddAttribute(329, "OnClick", RemoveNode);
                modal.AddAttribute(330, "ChildContent", TextContent(331, 50));
                modal.CloseComponent();
                modal.AddMarkupContent(332, "\r\n   ");
                modal.OpenComponent<NewButton>(333);
                modal.AddAttribute(334, "Type", NewButton.Style.Gray);
                modal.AddAttribute(335, "OnClick", () => modalRemoveLux.Hide());
                modal.AddAttribute(336, "ChildContent", TextContent(337, 4));
                modal.CloseComponent();
                modal.CloseElement();
            }));
            builder.AddComponentReferenceCapture(338, reference => modalRemoveLux = (NewModal)reference);
            builder.CloseComponent();
            builder.AddMarkupContent(339, "\r\n\r\n ");

            // Small modal for editing the two lux bounds. Each input is limited to 0 through 2040,
            // and both write only to the buffers until Save.
            builder.OpenComponent<NewModal>(340);
            builder.AddAttribute(341, "Size", NewModal.ModalSize.Small);
            builder.AddAttribute(342, "ChildContent", (RenderFragment)(modal => {
                modal.OpenElement(343, "div");
                modal.AddAttribute(344, "class", "_new-modal-heading");
                modal.OpenElement(345, "div");
                modal.AddContent(346, Text(150));
                modal.CloseElement();
                modal.OpenElement(347, "div");
                modal.AddAttribute(348, "class", "storno");
                modal.AddAttribute(349, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { modalHysteresis.Hide(); }));
                modal.AddMarkupContent(350, "×");
                modal.CloseElement();
                modal.CloseElement();
                modal.AddMarkupContent(351, "\r\n  ");
                modal.OpenElement(352, "div");
                modal.AddAttribute(353, "class", "_new-form-wrapper");
                modal.OpenElement(354, "div");
                modal.AddAttribute(355, "class", "_new-form-label");
                modal.AddContent(356, Text(151));
                modal.CloseElement();
                modal.AddMarkupContent(357, "\r\n   ");
                modal.OpenElement(358, "div");
                modal.AddAttribute(359, "class", "_new-form-text");
                modal.OpenComponent<NewInputNumber>(360);
                modal.AddAttribute(361, "Min", 0);
                modal.AddAttribute(362, "Max", 2040);
                // While the lower bound is being typed, the upper buffer is raised, never lowered,
                // to at least GetAutoHysteresisMax of the typed value. With hysteresisMax at 300,
                // a result of 400 makes it 400, and a result of 200 leaves it at 300.
                modal.AddAttribute(363, "OnInput", EventCallback.Factory.Create<int>(this, value => {
                    hysteresisMax = Math.Max(hysteresisMax, group.GetAutoHysteresisMax(value));
                }));
                modal.AddAttribute(364, "Value", hysteresisMin);
                // ValueChanged commits the lower bound itself; the OnInput handler above only
                // adjusts the upper bound.
                modal.AddAttribute(365, "ValueChanged", EventCallback.Factory.Create<int>(this, value => { hysteresisMin = value; }));
                modal.CloseComponent();
                modal.CloseElement();
                modal.AddMarkupContent(366, "\r\n   ");
                modal.OpenElement(367, "div");
                modal.AddAttribute(368, "class", "_new-form-label");
                modal.AddContent(369, Text(153));
                modal.CloseElement();
                modal.AddMarkupContent(370, "\r\n   ");
                modal.OpenElement(371, "div");
                modal.AddAttribute(372, "class", "_new-form-text");
                modal.OpenComponent<NewInputNumber>(373);
                modal.AddAttribute(374, "Min", 0);
                modal.AddAttribute(375, "Max", 2040);
                // When focus leaves the upper field, the same floor is applied again, computed
                // from the committed lower bound rather than from the typed text.
                modal.AddAttribute(376, "OnFocusOut", (Action<int>)(value => {
                    hysteresisMax = Math.Max(hysteresisMax, group.GetAutoHysteresisMax(hysteresisMin));
                }));
                modal.AddAttribute(377, "Value", hysteresisMax);
                modal.AddAttribute(378, "ValueChanged", EventCallback.Factory.Create<int>(this, value => { hysteresisMax = value; }));
                modal.CloseComponent();
                modal.CloseElement();
                modal.CloseElement();
                modal.AddMarkupContent(379, "\r\n  ");
                modal.OpenElement(380, "div");
                modal.AddAttribute(381, "class", "_new-modal-buttons");
                modal.OpenComponent<NewButton>(382);
                modal.AddAttribute(383, "Type", NewButton.Style.Red);
                // This is the same Save handler the form uses, so it also writes the name,
                // description and SCADA address buffers, and it hides this modal wherever it was
                // triggered from.
                modal.AddAttribute(384, "OnClick", Save);
                modal.AddAttribute(385, "ChildContent", TextContent(386, 329));
                modal.CloseComponent();
                modal.AddMarkupContent(387, "\r\n   ");
                modal.OpenComponent<NewButton>(388);
                modal.AddAttribute(389, "Type", NewButton.Style.Gray);
                modal.AddAttribute(390, "OnClick", () => modalHysteresis.Hide());
                modal.AddAttribute(391, "ChildContent", TextContent(392, 4));
                modal.CloseComponent();
                modal.CloseElement();
            }));
            builder.AddComponentReferenceCapture(393, reference => modalHysteresis = (NewModal)reference);
            builder.CloseComponent();
        }

        /// <summary>
        /// The column headers are built here rather than in a field initializer because injected
        /// services are assigned after construction and before OnInitialized. They are built once,
        /// so they keep the language that was active at that moment.
        /// </summary>
        protected override void OnInitialized() {
            nodeLabels = new() {
                guiTextManager.GetTextFirstUpper(3, controlPanel.Settings.Language),//name
                guiTextManager.GetTextFirstUpper(7, controlPanel.Settings.Language),//address
                guiTextManager.GetTextFirstUpper(6, controlPanel.Settings.Language),//device type
                guiTextManager.GetTextFirstUpper(5, controlPanel.Settings.Language)//gateway
            };
        }

        /// <summary>
        /// Replaces allNodes with a fresh list from ControlPanel.GetNodes, given the group's
        /// current members and a list of node types, so the picker is rebuilt each time it opens;
        /// the filtering itself happens inside GetNodes.
        /// </summary>
        private void ShowAddNode() {
            allNodes = new List<Core.Node>();
            var cnt = new List<NodeType>() {
                NodeType.Ralrorex_PushButton,
                NodeType.UNKNOWN,
                NodeType.Ralrorex_Luxmeter
            };
            allNodes.AddRange(controlPanel.GetNodes(group.Nodes, cnt));
            modalAddNode.Show();
        }

        /// <summary>
        /// Works like ShowAddNode with a different type list, plus a FindAll that keeps only nodes
        /// whose IsCalibrated is true, so uncalibrated candidates never appear in the luxmeter
        /// picker.
        /// </summary>
        private void ShowAddLux() {
            allNodes = new List<Core.Node>();
            var cnt = new List<NodeType>() {
                NodeType.Ralrorex_PushButton,
                NodeType.UNKNOWN,
                NodeType.Ralrorex_DaliBridge,
                NodeType.Microrisc_DaliBridge,
                NodeType.Ralrorex_PowerSwitch
            };
            allNodes.AddRange(controlPanel.GetNodes(group.Nodes, cnt).FindAll(lux => lux.IsCalibrated));
            modalAddLux.Show();
        }

        /// <summary>
        /// Adds each row selected in the table held in addNodesTab with its own
        /// ControlPanel.AddToGroup call. It then hides both add modals, because this one handler
        /// serves both of them; with no selection it only closes them.
        /// </summary>
        private void AddNode() {
            foreach (var node in addNodesTab.SelectedItems()) {
                controlPanel.AddToGroup(group, node);
            }
            modalAddNode.Hide();
            modalAddLux.Hide();
        }

        /// <summary>
        /// Copies the group's members into a new list, so membership changes made while the modal
        /// is open do not change the rows it shows until it is opened again.
        /// </summary>
        private void ShowRemoveNode() {
            allNodes = new List<Core.Node>();
            allNodes.AddRange(group.Nodes);
            modalRemoveNode.Show();
        }

        /// <summary>
        /// Lists only the members whose Type is Ralrorex_Luxmeter.
        /// </summary>
        private void ShowRemoveLux() {
            allNodes = new List<Core.Node>();
            allNodes.AddRange(group.Nodes.FindAll(n => n.Type == NodeType.Ralrorex_Luxmeter));
            modalRemoveLux.Show();
        }

        /// <summary>
        /// Mirrors AddNode: each selected row goes to ControlPanel.RemoveFromGroup, and both
        /// removal modals are hidden.
        /// </summary>
        private void RemoveNode() {
            foreach (var node in removeNodesTab.SelectedItems()) {
                controlPanel.RemoveFromGroup(group, node);
            }
            modalRemoveNode.Hide();
            modalRemoveLux.Hide();
        }

        /// <summary>
        /// Opens the bounds editor with whatever the buffers hold, which can include unsaved edits
        /// made in the form.
        /// </summary>
        private void ShowHysteresis() {
            modalHysteresis.Show();
        }

        /// <summary>
        /// Maps a table column to display text in the same order as nodeLabels: name, number,
        /// connected device, then gateway name. Any other column index yields an empty string.
        /// </summary>
        private string NodeGetItemCellLabel(Ralrorex.Core.Node node, int columnIndex) {
            switch (columnIndex) {
                case 0:
                    return node.Name;
                case 1:
                    return node.Number.ToString();
                case 2:
                    return node.ConnectedDevice.ToString();
                case 3:
                    return node.Gateway.Name;
            }
            return "";
        }

        /// <summary>
        /// Decides whether a node matches the filter text in one column. The text is trimmed and
        /// lower-cased first, and blank text matches every node. For example, " 12 " becomes "12"
        /// and matches a Number of 112 in column 1. Text columns are lower-cased before Contains,
        /// so matching ignores case, and an unknown column never matches.
        /// </summary>
        private bool NodeSearchFunc(Ralrorex.Core.Node node, int columnIndex, string text) {
            text = text.Trim().ToLower();
            if (string.IsNullOrEmpty(text)) {
                return true;
            }
            switch (columnIndex) {
                case 0:
                    return node.Name.ToLower().Contains(text);
                case 1:
                    return node.Number.ToString().Contains(text);
                case 2:
                    return node.ConnectedDevice.ToString().ToLower().Contains(text);
                case 3:
                    return node.Gateway.Name.ToLower().Contains(text);
            }
            return false;
        }

        /// <summary>
        /// Deletes the group through ControlPanel, posts an info notification with 2000 as its
        /// duration argument, then hides the confirmation modal.
        /// </summary>
        private void RemoveGroup() {
            this.controlPanel.RemoveGroup(group);
            notificationState.AddNotification(guiTextManager.GetTextFirstUpper(245, controlPanel.Settings.Language), NotificationStyle.Info, 2000);
            modalRemoveGroup.Hide();
        }

        /// <summary>
        /// Turning regulation on sets Auto to 1, resets DALI groups to a Value of 50 and powers the
        /// group on through ControlPanel; turning it off only sets Auto to 0. In both cases the
        /// group is saved and the card re-rendered.
        /// </summary>
        private void SwitchAutoRegulation(bool value) {
            if (value) {
                group.Auto = 1;
                if (group.ContainsDali) {
                    group.Value = 50;
                }
                controlPanel.SetPowerGroup(group, PowerState.ON);
            }
            else {
                group.Auto = 0;
            }
            controlPanel.SaveGroup(group);
            StateHasChanged();
        }

        /// <summary>
        /// Writes all five buffers to the group, raising the stored upper bound to at least
        /// GetAutoHysteresisMax of the lower one. For example, buffers of 300 and 350 with a floor
        /// of 450 store 450. It then saves once and hides the hysteresis modal.
        /// </summary>
        private void Save() {
            group.Name = name;
            group.Description = description;
            group.ScadaAddress = scadaAddress;
            group.HysteresisMin = hysteresisMin;
            group.HysteresisMax = System.Math.Max(hysteresisMax, group.GetAutoHysteresisMax(hysteresisMin));
            controlPanel.SaveGroup(group);
            modalHysteresis.Hide();
        }

        /// <summary>
        /// Discards edits by reloading every buffer from the group and re-rendering, which hides
        /// Save and Cancel again.
        /// </summary>
        private void Cancel() {
            SetLocals();
            StateHasChanged();
        }

        private void PowerOn() {
            controlPanel.SetPowerGroup(group, PowerState.ON);
        }

        private void PowerOff() {
            controlPanel.SetPowerGroup(group, PowerState.OFF);
        }

        /// <summary>
        /// Returns true when any of the five buffers differs from the group. Strings compare by
        /// value, so retyping the stored name counts as unchanged.
        /// </summary>
        private bool NeedSave() {
            return name != group.Name ||
                description != group.Description ||
                scadaAddress != group.ScadaAddress ||
                hysteresisMin != group.HysteresisMin ||
                hysteresisMax != group.HysteresisMax;
        }

        /// <summary>
        /// Does nothing when the reported value equals the stored one, so no save happens in that
        /// case. Otherwise it stores and saves the value and queues a re-render through
        /// InvokeAsync, which runs it on the component's dispatcher.
        /// </summary>
        private void ValueChanged(int value) {
            if (group.Value != value) {
                group.Value = value;
                controlPanel.SaveGroup(group);
                InvokeAsync(() => { StateHasChanged(); });
            }
        }

        /// <summary>
        /// Starts collapsed and is toggled only by the header click.
        /// </summary>
        private bool collapsed = true;
        private void Collapse() {
            collapsed = !collapsed;
            StateHasChanged();
        }

        /// <summary>
        /// Copies the five editable properties from the group into the buffers; it reads the group
        /// field directly, so a group must be set before it is called.
        /// </summary>
        public void SetLocals() {
            name = group.Name;
            description = group.Description;
            scadaAddress = group.ScadaAddress;
            hysteresisMin = group.HysteresisMin;
            hysteresisMax = group.HysteresisMax;
        }

        /// <summary>
        /// Only re-renders. InvokeAsync queues StateHasChanged onto the component's dispatcher,
        /// which Blazor requires when the call may arrive from another thread.
        /// </summary>
        private void ClientDevice_UserExtensionChanged() {
            InvokeAsync(() => {
                StateHasChanged();
            });
        }

        /// <summary>
        /// Shared handler for every group event; it re-renders on the dispatcher without reloading
        /// the buffers, so outside changes to the group do not overwrite pending edits.
        /// </summary>
        private void Group_Changed(Ralrorex.Core.Group group) {
            InvokeAsync(() => {
                StateHasChanged();
            });
        }

        /// <summary>
        /// Subscribes Group_Changed to each group event that affects what the card shows. This list
        /// must match UnregisterEventMethods exactly, or a replaced or disposed group would keep a
        /// handler pointing at this card.
        /// </summary>
        public void RegisterEventMethods(Ralrorex.Core.Group group) {
            if (group != null) {
                group.ValueChanged += Group_Changed;
                group.NameChanged += Group_Changed;
                group.DescriptionChanged += Group_Changed;
                group.ScadaAddressChanged += Group_Changed;
                group.NodesChanged += Group_Changed;
                group.HysteresisBoundsChanged += Group_Changed;
                group.ActualAutoValueChanged += Group_Changed;
                // The header switches between manual controls and the regulation status.
                group.AutoChanged += Group_Changed;
            }
        }

        /// <summary>
        /// Removes the same handlers. Removing a handler that was never added has no effect on a C#
        /// event, so a second call changes nothing.
        /// </summary>
        public void UnregisterEventMethods(Ralrorex.Core.Group group) {
            if (group != null) {
                group.ValueChanged -= Group_Changed;
                group.NameChanged -= Group_Changed;
                group.DescriptionChanged -= Group_Changed;
                group.ScadaAddressChanged -= Group_Changed;
                group.NodesChanged -= Group_Changed;
                group.HysteresisBoundsChanged -= Group_Changed;
                group.ActualAutoValueChanged -= Group_Changed;
                group.AutoChanged -= Group_Changed;
            }
        }

        /// <summary>
        /// Unsubscribes from the group and the device (which outlives the page), so a disposed card
        /// no longer re-renders on their changes.
        /// </summary>
        void IDisposable.Dispose() {
            // Group handlers come off first; assigning null to ClientDevice then runs its setter,
            // which detaches the device handler and attaches nothing.
            UnregisterEventMethods(group);
            ClientDevice = null;
        }
        /// <summary>
        /// Injected services are set by the framework before OnInitialized. ControlPanel receives
        /// every change this card makes, GuiTextManager supplies all labels and NotificationState
        /// shows the deletion notice.
        /// </summary>
        [Inject]
        NotificationState notificationState { get; set; }
        [Inject]
        GuiTextManager guiTextManager { get; set; }
        [Inject]
        ControlPanel controlPanel { get; set; }

        /// <summary>
        /// Backing field for GroupObj; everything the card renders reads from this field.
        /// </summary>
        Core.Group group;
        Core.ClientDevice clientDevice;
        NewSlider valueSlider;
        /// <summary>
        /// Edit buffers shared by the form and the hysteresis modal; they differ from the group
        /// until Save or Cancel runs.
        /// </summary>
        string name;
        string description;
        int scadaAddress;
        int hysteresisMin;
        int hysteresisMax;
        /// <summary>
        /// Modal and table fields are filled by reference captures during rendering and remain null
        /// until the first render.
        /// </summary>
        NewModal modalAddNode;
        NewModal modalRemoveNode;
        NewModal modalAddLux;
        NewModal modalRemoveLux;
        NewModal modalRemoveGroup;
        NewModal modalHysteresis;
        NewTable<Ralrorex.Core.Node> addNodesTab;
        NewTable<Ralrorex.Core.Node> removeNodesTab;

        /// <summary>
        /// Rows for whichever picker is open. Each Show method assigns a new list before opening
        /// its modal, and all four picker tables bind to it.
        /// </summary>
        List<Core.Node> allNodes = new();
        List<string> nodeLabels = new();
    }
}
