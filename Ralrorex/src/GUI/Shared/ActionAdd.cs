/*
 * Builds a Blazor dialog for composing one Action and handing it to the parent through OnSave.
 * Show clears the chosen target and opens the first modal, where the user sets an optional delay,
 * an action type, a target, and either a state with a percentage or a regulation mode. Clicking
 * the target field fills allNodes or allGroups from controlPanel according to the type and opens
 * the second modal. That list leaves out targets already named in Actions unless the delay switch
 * is on. A row click stores the target and closes the picker, and Save turns the fields into named
 * string parameters and passes the finished Action on.
 */
using JBlazor;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components.Web.Virtualization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Connections;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Configuration.UserSecrets;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

using NLog;

using Ralrorex.Core;

using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Net.Http;

using Action = Ralrorex.Core.Action;

namespace Ralrorex.GUI.Shared
{
    /// <summary>
    /// Renders entirely through BuildRenderTree; the modal references it relies on are captured
    /// during rendering, so Show and the pickers work only after the first render.
    /// </summary>
    public class ActionAdd:ComponentBase
    {
        [Inject]
        private NotificationState notificationState { get; set; }
        [Inject]
        private GuiTextManager guiTextManager { get; set; }

        /// <summary>
        /// Receives the finished Action after the dialog has closed; when no handler is set, Save
        /// still builds the action and then drops it.
        /// </summary>
        [Parameter]
        public Action<Action> OnSave { get; set; }

        [Inject]
        private ControlPanel controlPanel { get; set; }

        /// <summary>
        /// The caller's existing actions, read only to hide targets that an IdNode or IdGroup
        /// parameter already names; it must be set before the target picker opens.
        /// </summary>
        [Parameter]
        public List<Action> Actions { get; set; }

        /// <summary>
        /// Filled by the reference captures in BuildRenderTree; it stays null until the first
        /// render has happened.
        /// </summary>
        private NewModal actionAdd;

        /// <summary>
        /// Rebuilt from scratch on every Save, so it only ever holds the last action that was
        /// built.
        /// </summary>
        private Action newAction;
        private NewModal selectObject;

        /// <summary>
        /// These switches and the time input are read directly from the child components rather
        /// than bound; delayTime exists only while the delay switch is on.
        /// </summary>
        private NewSwitch delaySwitch;
        private NewSwitch stateSwitch;
        private NewInputTime delayTime;


        /// <summary>
        /// The initial type; a later change through ActionType_SelectionChanged clears both
        /// targets.
        /// </summary>
        private ActionType selectedActionType = ActionType.RALROREX_POWERSWITCH_SET;


        /// <summary>
        /// showValue decides whether the percentage list is rendered; selectedValue is written to
        /// the Value parameter only while the state is on, otherwise Value is 0.
        /// </summary>
        private bool showValue = false;
        private int selectedValue = 100;

        /// <summary>
        /// Placeholder headers, replaced with localized texts in OnInitialized; nodeLabels gets
        /// four entries to match the four node table columns.
        /// </summary>
        private List<string> groupLabels = new List<string>() { "" };
        private List<string> nodeLabels = new List<string>() { "" };

        /// <summary>
        /// At most one of these is set: each Select method clears the other, and Show and a type
        /// change clear both.
        /// </summary>
        private Node selectedNode = null;
        private Group selectedGroup = null;
        private bool stateValue = false;
        /// <summary>
        /// Pairs of an Auto code and its label, filled with codes 0 and 1 in OnInitialized;
        /// groupRegulationAuto holds the chosen code.
        /// </summary>
        private List<Tuple<int, string>> groupRegulations = new List<Tuple<int, string>>();

        private int groupRegulationAuto;

        /// <summary>
        /// Cleared and refilled by the Show methods each time the picker opens, so the tables list
        /// only targets valid for the current type.
        /// </summary>
        private List<Group> allGroups = new List<Group>();
        private List<Node> allNodes = new List<Node>();
        /// <summary>
        /// Percentages offered in the value list, 10 to 100 in steps of 10; the default selection
        /// is 100.
        /// </summary>
        private List<int> values = new List<int>() { 10, 20, 30, 40, 50, 60, 70, 80, 90, 100 };

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // Sequence numbers are fixed per call site, so Blazor's diff can match the two modals
            // across renders; they differ only in size and content.
            builder.OpenComponent<NewModal>(0);
            builder.AddAttribute(1, "Size", NewModal.ModalSize.Medium);
            // Passing the method as a fragment makes the form rebuild from the current fields
            // whenever the modal renders.
            builder.AddAttribute(2, "ChildContent", new RenderFragment(BuildActionAddContent));
            builder.AddComponentReferenceCapture(3, value => actionAdd = (NewModal)value);
            builder.CloseComponent();

            builder.OpenComponent<NewModal>(4);
            builder.AddAttribute(5, "Size", NewModal.ModalSize.Large);
            builder.AddAttribute(6, "ChildContent", new RenderFragment(BuildSelectObjectContent));
            builder.AddComponentReferenceCapture(7, value => selectObject = (NewModal)value);
            builder.CloseComponent();
        }

        /// <summary>
        /// Looks up a localized text by id in the control panel's current language.
        /// </summary>
        private string GuiText(int id)
        {
            return guiTextManager.GetTextFirstUpper(id, controlPanel.Settings.Language);
        }

        /// <summary>
        /// Lays out the form in order: a heading with a close mark, the delay switch and time, the
        /// action type select and target field, then either the regulation select or the state
        /// switch with its value list, and finally the two buttons.
        /// </summary>
        private void BuildActionAddContent(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "_new-modal-heading");
            builder.OpenElement(2, "div");
            builder.AddContent(3, GuiText(14));
            builder.CloseElement();
            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "storno");
            builder.AddAttribute(6, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => actionAdd.Hide()));
            builder.AddContent(7, "×");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(8, "div");
            builder.AddAttribute(9, "class", "time-delay-wrapper");
            builder.OpenElement(10, "div");
            builder.AddAttribute(11, "class", "_new-form-wrapper");
            builder.OpenElement(12, "div");
            builder.AddAttribute(13, "class", "_new-form-label");
            builder.AddContent(14, GuiText(320));
            builder.CloseElement();
            builder.OpenComponent<NewSwitch>(15);
            // No Value is bound to the delay switch; its change only triggers a render, so the
            // time input below appears or disappears.
            builder.AddAttribute(16, "ValueChanged", new Action<bool>(value => StateHasChanged()));
            builder.AddComponentReferenceCapture(17, value => delaySwitch = (NewSwitch)value);
            builder.CloseComponent();
            builder.CloseElement();
            // The reference is null on the first render, so the time input stays hidden until the
            // switch exists and is on.
            if ((delaySwitch != null) && delaySwitch.Value)
            {
                builder.OpenElement(18, "div");
                builder.AddAttribute(19, "class", "_new-form-wrapper");
                builder.AddMarkupContent(20, "<div></div>");
                builder.OpenComponent<NewInputTime>(21);
                builder.AddComponentReferenceCapture(22, value => delayTime = (NewInputTime)value);
                builder.CloseComponent();
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.OpenElement(23, "div");
            builder.AddAttribute(24, "class", "_new-form-wrapper");
            builder.OpenElement(25, "div");
            builder.AddAttribute(26, "class", "_new-form-label");
            builder.AddContent(27, GuiText(17));
            builder.CloseElement();
            builder.OpenComponent<NewSelect<ActionType>>(28);
            builder.AddAttribute(29, "Style", "z-index:5;");
            // Every ActionType value is offered, labelled by ActionTypeString.
            builder.AddAttribute(30, "Items", Enum.GetValues(typeof(ActionType)).Cast<ActionType>().ToList());
            builder.AddAttribute(31, "GetItemLabel", new Func<ActionType, string>(ActionTypeString));
            builder.AddAttribute(32, "SelectedItem", selectedActionType);
            builder.AddAttribute(33, "SelectionChanged", new Action<ActionType>(ActionType_SelectionChanged));
            builder.CloseComponent();
            builder.OpenElement(34, "div");
            builder.AddAttribute(35, "class", "_new-form-label");
            builder.AddContent(36, GuiText(13));
            builder.CloseElement();
            builder.OpenElement(37, "div");
            builder.AddAttribute(38, "class", "_new-form-object-selector");
            // Clicking the field opens the picker filled for the current type; the field shows the
            // name of whichever target is set.
            builder.AddAttribute(39, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ShowObjectSelection()));
            if (selectedGroup != null)
            {
                builder.OpenElement(40, "div");
                builder.AddContent(41, selectedGroup.Name);
                builder.CloseElement();
            }
            if (selectedNode != null)
            {
                builder.OpenElement(42, "div");
                builder.AddContent(43, selectedNode.Name);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();

            // Group regulation replaces the state controls with the Auto mode select; every other
            // type shows the on/off switch.
            if (selectedActionType == ActionType.GROUP_REGULATION_SET)
            {
                builder.OpenElement(44, "div");
                builder.AddAttribute(45, "class", "_new-form-wrapper");
                builder.OpenElement(46, "div");
                builder.AddAttribute(47, "class", "_new-form-label");
                builder.AddContent(48, GuiText(17));
                builder.CloseElement();
                builder.OpenComponent<NewSelect<Tuple<int, string>>>(49);
                builder.AddAttribute(50, "Style", "z-index:4;");
                builder.AddAttribute(51, "Items", groupRegulations);
                builder.AddAttribute(52, "GetItemLabel", new Func<Tuple<int, string>, string>(regulation => regulation.Item2));
                // Find matches the stored code against the pairs; with codes 0 and 1 loaded, the
                // default code 0 selects the first pair.
                builder.AddAttribute(53, "SelectedItem", groupRegulations.Find(regulation => regulation.Item1 == groupRegulationAuto));
                builder.AddAttribute(54, "SelectionChanged", new Action<Tuple<int, string>>(regulation => groupRegulationAuto = regulation.Item1));
                builder.CloseComponent();
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(55, "div");
                builder.AddAttribute(56, "class", "action-state-wrapper");
                builder.OpenElement(57, "div");
                builder.AddAttribute(58, "class", "_new-form-wrapper");
                builder.OpenElement(59, "div");
                builder.AddAttribute(60, "class", "_new-form-label");
                builder.AddContent(61, GuiText(11));
                builder.CloseElement();
                builder.OpenComponent<NewSwitch>(62);
                builder.AddAttribute(63, "Style", NewSwitch.SwitchStyle.OnOff);
                // Value comes from stateValue, so the switch keeps its state across re-renders and
                // type changes.
                builder.AddAttribute(64, "Value", stateValue);
                builder.AddAttribute(65, "ValueChanged", new Action<bool>(StateSwitchChanged));
                builder.AddComponentReferenceCapture(66, value => stateSwitch = (NewSwitch)value);
                builder.CloseComponent();
                builder.CloseElement();
                // The percentage list appears only while showValue is set, which the handlers tie
                // to the on state for DALI targets.
                if (showValue)
                {
                    builder.OpenElement(67, "div");
                    builder.AddAttribute(68, "class", "_new-form-wrapper");
                    builder.OpenElement(69, "div");
                    builder.AddAttribute(70, "class", "_new-form-label");
                    builder.AddContent(71, GuiText(12));
                    builder.CloseElement();
                    builder.OpenComponent<NewSelect<int>>(72);
                    builder.AddAttribute(73, "Items", values);
                    builder.AddAttribute(74, "GetItemLabel", new Func<int, string>(ValueString));
                    builder.AddAttribute(75, "SelectedItem", selectedValue);
                    builder.AddAttribute(76, "Style", "min-width: 7rem;z-index:1;");
                    builder.AddAttribute(77, "SelectionChanged", new Action<int>(value => selectedValue = value));
                    builder.CloseComponent();
                    builder.CloseElement();
                }
                builder.CloseElement();
            }

            builder.OpenElement(78, "div");
            builder.AddAttribute(79, "class", "_new-modal-buttons");
            builder.OpenComponent<NewButton>(80);
            builder.AddAttribute(81, "Type", NewButton.Style.Red);
            // Save closes the dialog only after the action is built; the gray button closes
            // without saving and keeps every field value.
            builder.AddAttribute(82, "OnClick", new System.Action(Save));
            builder.AddAttribute(83, "ChildContent", new RenderFragment(content => content.AddContent(0, GuiText(8))));
            builder.CloseComponent();
            builder.OpenComponent<NewButton>(84);
            builder.AddAttribute(85, "Type", NewButton.Style.Gray);
            builder.AddAttribute(86, "OnClick", new System.Action(() => actionAdd.Hide()));
            builder.AddAttribute(87, "ChildContent", new RenderFragment(content => content.AddContent(0, GuiText(4))));
            builder.CloseComponent();
            builder.CloseElement();
        }

        /// <summary>
        /// Fills the picker modal with one table: groups for both group types and nodes otherwise.
        /// Each table has a search line and ordering, and a row click picks the target.
        /// </summary>
        private void BuildSelectObjectContent(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "_new-modal-heading");
            builder.OpenElement(2, "div");
            builder.AddContent(3, GetObjectHeading());
            builder.CloseElement();
            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "storno");
            builder.AddAttribute(6, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => selectObject.Hide()));
            builder.AddContent(7, "×");
            builder.CloseElement();
            builder.CloseElement();

            if ((selectedActionType == ActionType.GROUP_REGULATION_SET) || (selectedActionType == ActionType.GROUP_SET))
            {
                builder.OpenComponent<NewTable<Group>>(8);
                builder.AddAttribute(9, "Items", allGroups);
                builder.AddAttribute(10, "Labels", groupLabels);
                builder.AddAttribute(11, "Style", "grid-template-columns:1fr;");
                builder.AddAttribute(12, "GetItemCellLabel", new Func<Group, int, string>((group, columnIndex) => group.Name));
                // Group search ignores the case and surrounding spaces of the typed text; an empty
                // text matches every group.
                builder.AddAttribute(13, "SearchFunc", new Func<Group, int, string, bool>((group, columnIndex, text) => group.Name.ToLower().Contains(text.Trim().ToLower())));
                builder.AddAttribute(14, "SearchLine", true);
                builder.AddAttribute(15, "Ordering", true);
                builder.AddAttribute(16, "SelectionColumn", false);
                builder.AddAttribute(17, "OnClick", new Action<Group>(SelectGroup));
                builder.CloseComponent();
            }
            else
            {
                builder.OpenComponent<NewTable<Node>>(18);
                builder.AddAttribute(19, "Items", allNodes);
                builder.AddAttribute(20, "Labels", nodeLabels);
                builder.AddAttribute(21, "Style", "grid-template-columns:1fr 4rem 1fr 1fr;");
                builder.AddAttribute(22, "GetItemCellLabel", new Func<Node, int, string>(NodeGetItemCellLabel));
                builder.AddAttribute(23, "SearchFunc", new Func<Node, int, string, bool>(NodeSearchFunc));
                builder.AddAttribute(24, "SearchLine", true);
                builder.AddAttribute(25, "Ordering", true);
                builder.AddAttribute(26, "SelectionColumn", false);
                builder.AddAttribute(27, "OnClick", new Action<Node>(SelectNode));
                builder.CloseComponent();
            }
        }

        /// <summary>
        /// Runs once per component instance, so the regulation pairs are added a single time and
        /// the labels use the language current at that moment.
        /// </summary>
        protected override void OnInitialized()
        {
            groupLabels = new List<string>() { guiTextManager.GetTextFirstUpper(3, controlPanel.Settings.Language) };
            nodeLabels = new List<string>() { guiTextManager.GetTextFirstUpper(3, controlPanel.Settings.Language), guiTextManager.GetTextFirstUpper(7, controlPanel.Settings.Language), guiTextManager.GetTextFirstUpper(6, controlPanel.Settings.Language), guiTextManager.GetTextFirstUpper(5, controlPanel.Settings.Language) };
            groupRegulations.Add(new Tuple<int, string>(0, guiTextManager.GetTextFirstUpper(323, controlPanel.Settings.Language)));
            groupRegulations.Add(new Tuple<int, string>(1, guiTextManager.GetTextFirstUpper(324, controlPanel.Settings.Language)));
        }

        /// <summary>
        /// The value list follows the on/off state only for DALI bridges, and for GROUP_SET with a
        /// group that contains DALI. For other types showValue is left as it is.
        /// </summary>
        private void StateSwitchChanged(bool value)
        {
            // The state is stored for every type; only the value list visibility depends on the
            // type and target.
            stateValue = value;
            if ((selectedActionType == ActionType.RALROREX_DALIBRIDGE_SET) || (selectedActionType == ActionType.MICRO_DALIBRIDGE_SET))
            {
                showValue = value; StateHasChanged();
            }
            else
                if ((selectedActionType == ActionType.GROUP_SET) && (selectedGroup!=null) && selectedGroup.ContainsDali)
            {
                showValue = value;
                StateHasChanged();
            }
        }

        /// <summary>
        /// Does nothing when no target is chosen, so the dialog stays open. Otherwise each type
        /// writes its own string parameters. For example, a DALI bridge with Id 7, state on and 40
        /// selected gives IdNode 7, PowerState 1 and Value 40; with the state off it gives Value 0.
        /// </summary>
        private void Save()
        {
            if ((selectedNode != null) || (selectedGroup != null))
            {
                try
                {
                    newAction = new Action(selectedActionType);
                    switch (newAction.ActionType)
                    {
                        case ActionType.RALROREX_POWERSWITCH_SET:
                            {
                                newAction.Parameters.Add(new ActionParameter("IdNode", selectedNode.Id.ToString(), newAction));
                                newAction.Parameters.Add(new ActionParameter("PowerState", stateValue ? "1" : "0", newAction));
                                break;
                            }
                        case ActionType.MICRO_DALIBRIDGE_SET:
                        case ActionType.RALROREX_DALIBRIDGE_SET:
                            {
                                newAction.Parameters.Add(new ActionParameter("IdNode", selectedNode.Id.ToString(), newAction));
                                // PowerState is read from the switch component itself here, while
                                // Value follows stateValue, which StateSwitchChanged sets from
                                // that same switch.
                                newAction.Parameters.Add(new ActionParameter("PowerState", stateSwitch.Value ? "1" : "0", newAction));
                                newAction.Parameters.Add(new ActionParameter("Value", stateValue ? selectedValue.ToString() : "0", newAction));
                                break;
                            }
                        case ActionType.GROUP_SET:
                            {
                                newAction.Parameters.Add(new ActionParameter("IdGroup", selectedGroup.Id.ToString(), newAction));
                                newAction.Parameters.Add(new ActionParameter("PowerState", stateValue ? "1" : "0", newAction));
                                // Only groups that contain DALI get a Value parameter, using the
                                // same on/off rule as the bridges.
                                if (selectedGroup.ContainsDali)
                                {
                                    newAction.Parameters.Add(new ActionParameter("Value", stateValue ? selectedValue.ToString() : "0", newAction));
                                }
                                break;
                            }
                        case ActionType.GROUP_REGULATION_SET:
                            {
                                newAction.Parameters.Add(new ActionParameter("IdGroup", selectedGroup.Id.ToString(), newAction));
                                // Auto is the code of the chosen regulation pair, 0 or 1.
                                newAction.Parameters.Add(new ActionParameter("Auto", groupRegulationAuto.ToString(),newAction));
                                break;
                            }
                    }

                    // The delay is appended after the type's parameters, as the text form of the
                    // time input's value.
                    if (delaySwitch.Value)
                    {
                        newAction.Parameters.Add(new ActionParameter("Delay", delayTime.Value.ToString(), newAction));
                    }

                    // The dialog is hidden before OnSave runs, and only when building succeeded.
                    actionAdd.Hide();
                    OnSave?.Invoke(newAction);
                }
                catch (Exception ex)
                {
                    // Any exception while building ends here. The dialog stays open, an error
                    // notification is shown and the message is logged, and OnSave is not called.
                    notificationState.AddNotification("Uložení akce selhalo", NotificationStyle.Error, 2000);
                    NLog.LogManager.GetCurrentClassLogger().Error("ActionAdd.Save(): " + ex.Message + ";");
                }
            }
        }

        /// <summary>
        /// Resets only the target and the regulation code; action type, state, value, delay and
        /// showValue keep whatever the previous use left.
        /// </summary>
        public void Show()
        {
            selectedNode = null;
            selectedGroup = null;
            groupRegulationAuto = 0;
            actionAdd.Show();
        }

        /// <summary>
        /// Picking a group drops any node, so Save never sees both targets.
        /// </summary>
        private void SelectGroup(Group group)
        {
            selectedGroup = group;
            selectedNode = null;
            selectObject.Hide();

            // For GROUP_SET with DALI, the value list catches up with a state that was set
            // before the group was picked.
            if ((selectedActionType == ActionType.GROUP_SET) && group.ContainsDali)
            {
                showValue = stateValue;
            }

            StateHasChanged();
        }

        /// <summary>
        /// For DALI bridges, the value list is synced to the current state once a node is picked.
        /// </summary>
        private void SelectNode(Node node)
        {
            selectedNode = node;
            selectedGroup = null;
            selectObject.Hide();

            if ((selectedActionType == ActionType.RALROREX_DALIBRIDGE_SET) || (selectedActionType == ActionType.MICRO_DALIBRIDGE_SET))
            {
                showValue = stateValue;
            }
            StateHasChanged();
        }

        /// <summary>
        /// Column order matches nodeLabels: name, number, connected device and gateway name; any
        /// other index gives an empty cell.
        /// </summary>
        private string NodeGetItemCellLabel(Node node, int columnIndex)
        {
            switch (columnIndex)
            {
                case 0: return node.Name;
                case 1: return node.Number.ToString();
                case 2: return node.ConnectedDevice.ToString();
                case 3: return node.Gateway.Name;
                default: return "";
            }
        }

        /// <summary>
        /// Trims and lowercases the typed text first, and an empty text matches every node. The
        /// number column is compared as digits without a case change, so typing 12 matches nodes
        /// numbered 12 and 112.
        /// </summary>
        private bool NodeSearchFunc(Node node, int columnIndex, string text)
        {
            text = text.Trim().ToLower();

            if (String.IsNullOrEmpty(text))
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

        /// <summary>
        /// Labels action types with their raw enum names.
        /// </summary>
        private string ActionTypeString(ActionType actionType)
        {
            return actionType.ToString();
        }

        private void ActionType_SelectionChanged(ActionType actionType)
        {
            // Reselecting the same type leaves the targets and the value list untouched.
            if (selectedActionType != actionType)
            {
                selectedActionType = actionType;
                selectedGroup = null;
                selectedNode = null;

                // Only DALI bridges keep the value list tied to the state. A GROUP_SET target is
                // cleared here, so its DALI check waits for SelectGroup.
                if ((actionType == ActionType.MICRO_DALIBRIDGE_SET) || (actionType == ActionType.RALROREX_DALIBRIDGE_SET))
                {
                    showValue = stateValue;
                }
                else
                {
                    showValue = false;
                }
                StateHasChanged();
            }
        }

        /// <summary>
        /// Dispatches to the list builder for the current type; a type with no builder only hides
        /// the value list and opens no picker.
        /// </summary>
        private void ShowObjectSelection()
        {
            switch (selectedActionType)
            {
                case ActionType.MICRO_DALIBRIDGE_SET: { ShowDaliBridge(false); break; }
                case ActionType.RALROREX_DALIBRIDGE_SET: { ShowDaliBridge(true); break; }
                case ActionType.RALROREX_POWERSWITCH_SET: { ShowPowerSwitch(); break; }
                case ActionType.GROUP_REGULATION_SET: { ShowRalrorexGroup(true); break; }
                case ActionType.GROUP_SET: { ShowRalrorexGroup(false); break; }
                default: { showValue = false; break; }
            }
        }

        /// <summary>
        /// Builds the picker heading from the localized label plus a fixed suffix naming the target
        /// kind; types without a case get the bare label.
        /// </summary>
        private string GetObjectHeading()
        {
            string heading = guiTextManager.GetTextFirstUpper(13, controlPanel.Settings.Language);
            switch (selectedActionType)
            {
                case ActionType.MICRO_DALIBRIDGE_SET: { heading += " Micro_DaliBridge"; break; }
                case ActionType.RALROREX_DALIBRIDGE_SET: { heading += " Ralrorex_DaliBridge"; break; }
                case ActionType.RALROREX_POWERSWITCH_SET: { heading += " Ralrorex_PowerSwitch"; break; }
                case ActionType.GROUP_REGULATION_SET:
                case ActionType.GROUP_SET: { heading += " Group"; break; }
            }
            return heading;
        }

        /// <summary>
        /// Lists power switch nodes across all gateways. A node is left out when any existing
        /// action has an IdNode parameter equal to its Id, unless the delay switch is on. For
        /// example, with an action holding IdNode 5, node 5 is offered only for a delayed action.
        /// </summary>
        private void ShowPowerSwitch()
        {
            allNodes.Clear();
            foreach (Gateway gateway in controlPanel.Gateways)
            {
                foreach (Node node in gateway.Nodes)
                {
                    if (node.Type == NodeType.Ralrorex_PowerSwitch)
                    {
                        if ((Actions.FindIndex(a => a.Parameters.FindIndex(p => p.Name == "IdNode" &&
                        p.Value == node.Id.ToString()) >= 0) < 0) || delaySwitch.Value)
                        {
                            allNodes.Add(node);
                        }
                    }
                }
            }
            selectObject.Show(1100);
        }
        /// <summary>
        /// Applies the same exclusion to groups through IdGroup; with onlyWithLuxmeters, used for
        /// regulation, groups without luxmeters are dropped as well.
        /// </summary>
        private void ShowRalrorexGroup(bool onlyWithLuxmeters)
        {
            allGroups.Clear();
            foreach (Group group in controlPanel.Groups)
            {
                if ((Actions.FindIndex(a => a.Parameters.FindIndex(p => p.Name == "IdGroup" &&
                p.Value == group.Id.ToString()) >= 0) < 0) || delaySwitch.Value)
                {
                    if (onlyWithLuxmeters)
                    {
                        if (group.HasLuxmeters()) allGroups.Add(group);
                    }
                    else
                    {
                        allGroups.Add(group);
                    }
                }

            }

            selectObject.Show(1100);
        }
        /// <summary>
        /// isRalrorex picks Ralrorex_DaliBridge nodes when true and Microrisc_DaliBridge nodes when
        /// false.
        /// </summary>
        private void ShowDaliBridge(bool isRalrorex)
        {
            // Both branches apply the same IdNode exclusion as ShowPowerSwitch; a node can match
            // at most one branch because it has a single type.
            allNodes.Clear();

            foreach (Gateway gateway in controlPanel.Gateways)
            {
                foreach (Node node in gateway.Nodes)
                {
                    if ((node.Type == NodeType.Microrisc_DaliBridge) && (isRalrorex == false))
                    {
                        if ((Actions.FindIndex(a => a.Parameters.FindIndex(p => p.Name == "IdNode" &&
                                p.Value == node.Id.ToString()) >= 0) < 0) || delaySwitch.Value)
                        { allNodes.Add(node); }
                    }
                    if ((node.Type == NodeType.Ralrorex_DaliBridge) && (isRalrorex == true))
                    {
                        if ((Actions.FindIndex(a => a.Parameters.FindIndex(p => p.Name == "IdNode" &&
                                p.Value == node.Id.ToString()) >= 0) < 0) || delaySwitch.Value)
                        { allNodes.Add(node); }

                    }
                }
            }

            selectObject.Show(1100);
        }

        /// <summary>
        /// Formats a percentage for the value list; for example, 30 becomes "30 %".
        /// </summary>
        private string ValueString(int value)
        {
            return String.Format("{0} %", value);
        }

    }
}
