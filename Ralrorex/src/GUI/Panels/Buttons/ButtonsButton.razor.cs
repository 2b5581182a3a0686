/*
 * Renders one group of two stacked push buttons, upper and lower, and turns clicks, taps and
 * horizontal drags on them into actions run through the injected ControlPanel. BuildRenderTree
 * picks one of three layouts: an edit layout with focus, delete, edit, reorder and visibility
 * controls; a live layout when the group is visible; and an empty div otherwise. Every layout is
 * followed by a removal confirmation modal and a ButtonGroupEdit dialog. A button whose Style is
 * "interactive" acts as a slider: a press or touch start records the start point and value, moves
 * update a preview in steps of 10 between 10 and 100, and release stores it with
 * SetButtonActionValue before running the actions, while other buttons run their actions on
 * mousedown or touchstart. The ButtonGroup setter subscribes to ButtonChanged so the labels and
 * rendering follow changes to the group, and Dispose removes that subscription.
 */
using JBlazor;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Ralrorex.Core;
using Ralrorex.GUI.Shared;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Ralrorex.GUI.Panels.Buttons
{
	/// <summary>
	/// OnParametersSet and BuildRenderTree dereference ButtonGroup and both of its buttons without
	/// checks, so a parent must pass a group whose UpperButton and LowerButton are set.
	/// </summary>
	public class ButtonsButton : ComponentBase, IDisposable
	{
		[Inject]
		private NotificationState notificationState { get; set; }
		/// <summary>
		/// Supplies the confirmation modal's texts by numeric id, in the language taken from
		/// controlPanel.Settings.
		/// </summary>
		[Inject]
		private GuiTextManager guiTextManager { get; set; }
		/// <summary>
		/// All persistence and action execution goes through this: saving groups and panels,
		/// deleting a group, storing slider values and running action lists.
		/// </summary>
		[Inject]
		private ControlPanel controlPanel { get; set; }
		
		private string upperId = Guid.NewGuid().ToString();
		/// <summary>
		/// The parts of UpperButton.Name split at '|', filled by SetLocalTexts; these are rendered
		/// instead of the raw name.
		/// </summary>
		private string upperName = "";
		private string upperLabelPrimary = "";
		private string upperLabelSecondary = "";
		private string lowerId = Guid.NewGuid().ToString();
		/// <summary>
		/// Same three parts for LowerButton.Name.
		/// </summary>
		private string lowerName = "";
		private string lowerLabelPrimary = "";
		private string lowerLabelSecondary = "";

		private PushButtonGroup buttonGroup;
		/// <summary>
		/// Assigned by reference capture when the live layout renders; until then they are null.
		/// </summary>
		private ButtonsActionAnimation buttonsActionAnimationUpper;
		private ButtonsActionAnimation buttonsActionAnimationLower;
		
		private System.Drawing.PointF upperLocation = new System.Drawing.PointF();
		private System.Drawing.PointF lowerLocation = new System.Drawing.PointF();
		/// <summary>
		/// False from a touch press until the next mouse press; see UpperButtonClick.
		/// </summary>
		private bool mouseDown = true;
		/// <summary>
		/// True from a touch start on an interactive half until its touch end; the touch move
		/// handler updates the preview only while it is set, and the mouse drag handlers ignore
		/// events while it is set.
		/// </summary>
		private bool isTouch = false;
		/// <summary>
		/// True while a slider drag is in progress; the render then adds a buttons-button-wrapper
		/// overlay and shows changingValue instead of the stored value.
		/// </summary>
		private bool isMoving = false;
		/// <summary>
		/// Set when a touch gesture on an interactive half ends; while it is set, the mouse down
		/// and mouse up drag handlers do nothing, so the mouse events a browser emulates after a
		/// tap do not store the value or run the actions a second time.
		/// </summary>
		private bool isTouchEnded = false;
		/// <summary>
		/// Which half the drag belongs to, true for lower. Both halves share the move handlers, so
		/// the render uses this flag to show changingValue in the dragged half only.
		/// </summary>
		private bool changingLower = false;
		/// <summary>
		/// Preview value during a drag; after any move it is a multiple of 10 between 10 and 100,
		/// and on release it is what SetButtonActionValue stores.
		/// </summary>
		private int changingValue = 0;
		/// <summary>
		/// Starting value parsed from GetFirstValue at press. It stays fixed during the drag, so
		/// each move is measured from it rather than from the last preview; a non-numeric value
		/// parses as 0.
		/// </summary>
		private int value = 0;
		/// <summary>
		/// Screen position where the drag started; only X is used, so vertical movement does not
		/// change the value.
		/// </summary>
		private System.Drawing.PointF mousePoint;

		/// <summary>
		/// The setter moves the ButtonChanged subscription from the old group to the new one.
		/// Setting the same instance again changes nothing, which keeps the repeated parameter sets
		/// Blazor does on each parent render from adding the handler twice.
		/// </summary>
		[Parameter]
		public PushButtonGroup ButtonGroup
		{
			get
			{
				return buttonGroup;
			}
			set
			{
				if (buttonGroup != null && buttonGroup != value)
				{
					buttonGroup.ButtonChanged -= ButtonGroup_ButtonChanged;
				}
				if (buttonGroup != value)
				{
					buttonGroup = value;
					if (buttonGroup != null)
					{
						buttonGroup.ButtonChanged += ButtonGroup_ButtonChanged;
					}
				}
			}
		}

		/// <summary>
		/// Selects the edit layout in BuildRenderTree; otherwise IsVisible decides between the live
		/// layout and an empty div.
		/// </summary>
		[Parameter]
		public bool EditMode { get; set; }
		[Parameter]
		public double WidthRem { get; set; }
		/// <summary>
		/// Invoked with this group after each focus toggle in OnClick.
		/// </summary>
		[Parameter]
		public System.Action<PushButtonGroup> FocusedIn { get; set; }
		/// <summary>
		/// Invoked after a non-empty action list has been passed to ExecuteActions.
		/// </summary>
		[Parameter]
		public System.Action ActionRaised { get; set; }

		/// <summary>
		/// Sequence numbers are literal and unique per call site, across branches too, because
		/// Blazor's diff matches output by them; computing them or reusing one in two places would
		/// make elements be replaced or mismatched. The modal and the ButtonGroupEdit at the end
		/// are emitted in every layout, so their captures, confirmRemove and buttonEdit, exist when
		/// the edit icons use them.
		/// </summary>
		protected override void BuildRenderTree(RenderTreeBuilder builder)
		{
			if (EditMode)
			{
				builder.OpenElement(0, "div");
				builder.AddAttribute(1, "class", "buttons-button-shadow");
				builder.OpenElement(2, "div");
				builder.AddAttribute(3, "class", "buttons-button-edit-wrapper " + (buttonGroup.Focused ? "focused" : ""));
				// The tab order follows the group's Order.
				builder.AddAttribute(4, "tabindex", ButtonGroup.Order);
				builder.AddAttribute(5, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnClick));
				// The tool icons exist only while the group is focused, so a group must be clicked
				// once before it can be deleted, edited, moved or hidden.
				if (buttonGroup.Focused)
				{
					builder.OpenElement(6, "div");
					builder.AddAttribute(7, "class", "ralrorex-icon button-edit-icon del");
					// Opens the confirmation modal rendered below; the group is deleted only from
					// that modal's red button.
					builder.AddAttribute(8, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => confirmRemove.Show()));
					builder.AddEventStopPropagationAttribute(9, "onclick", true);
					builder.AddContent(10, "x");
					builder.CloseElement();
					builder.AddMarkupContent(11, "\r\n    ");
					builder.OpenElement(12, "div");
					builder.AddAttribute(13, "class", "ralrorex-icon button-edit-icon upper-edit");
					// Both edit icons open the same ButtonGroupEdit; the Side argument tells it
					// which button is edited, and its OnSave calls Saved.
					builder.AddAttribute(14, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => buttonEdit.Show(ButtonGroup.UpperButton, ButtonGroupEdit.Side.Upper)));
					builder.AddEventStopPropagationAttribute(15, "onclick", true);
					builder.AddContent(16, "h");
					builder.CloseElement();
					builder.AddMarkupContent(17, "\r\n    ");
					builder.OpenElement(18, "div");
					builder.AddAttribute(19, "class", "ralrorex-icon button-edit-icon lower-edit");
					builder.AddAttribute(20, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => buttonEdit.Show(ButtonGroup.LowerButton, ButtonGroupEdit.Side.Lower)));
					builder.AddEventStopPropagationAttribute(21, "onclick", true);
					builder.AddContent(22, "h");
					builder.CloseElement();
					// The up icon calls OrderUp, which swaps with Order + 1, so it is hidden on
					// the last group; the down icon is hidden on the first group for the same
					// reason.
					if (!buttonGroup.IsLast)
					{
						builder.OpenElement(23, "div");
						builder.AddAttribute(24, "class", "ralrorex-icon button-edit-move-icon up");
						builder.AddAttribute(25, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OrderUp));
						builder.AddEventStopPropagationAttribute(26, "onclick", true);
						builder.AddMarkupContent(27, "<div>6</div>");
						builder.CloseElement();
					}
					if (!buttonGroup.IsFirst)
					{
						builder.OpenElement(28, "div");
						builder.AddAttribute(29, "class", "ralrorex-icon button-edit-move-icon down");
						builder.AddAttribute(30, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OrderDown));
						builder.AddEventStopPropagationAttribute(31, "onclick", true);
						builder.AddMarkupContent(32, "<div>4</div>");
						builder.CloseElement();
					}
					builder.OpenElement(33, "div");
					builder.AddAttribute(34, "class", "button-edit-icon is-visible");
					builder.AddAttribute(35, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SwitchVisibility));
					builder.AddEventStopPropagationAttribute(36, "onclick", true);
					if (buttonGroup.IsVisible)
					{
						builder.AddMarkupContent(37, "<i class=\"far fa-eye\"></i>");
					}
					else
					{
						builder.AddMarkupContent(38, "<i class=\"far fa-eye-slash\"></i>");
					}
					builder.CloseElement();
				}
				builder.CloseElement();

				// In the edit layout an interactive button shows its value with no handlers, while
				// other buttons keep their mousedown and touchstart handlers and so still run
				// actions in edit mode.
				if (buttonGroup.UpperButton.Style == "interactive")
				{
					builder.OpenElement(39, "div");
					// passive marks a button with no actions; a click on it runs nothing.
					builder.AddAttribute(40, "class", "buttons-button-uppper " + (ButtonGroup.UpperButton.Actions.Count == 0 ? "passive" : ""));
					builder.AddMarkupContent(41, "<div class=\"button-light-on\"><div></div></div>\r\n    ");
					builder.OpenElement(42, "div");
					builder.AddAttribute(43, "class", "buttons-button-name");
					builder.AddContent(44, upperName);
					builder.CloseElement();
					builder.AddMarkupContent(45, "\r\n    ");
					builder.OpenElement(46, "div");
					builder.AddAttribute(47, "class", "buttons-button-desc interactive");
					builder.OpenElement(48, "div");
					builder.AddAttribute(49, "class", "interactive");
					builder.AddMarkupContent(50, "<div class=\"ralrorex-icon\">7</div>\r\n      ");
					builder.OpenElement(51, "div");
					builder.AddContent(52, buttonGroup.UpperButton.GetFirstValue());
					builder.CloseElement();
					builder.AddMarkupContent(53, "\r\n      ");
					builder.AddMarkupContent(54, "<div class=\"ralrorex-icon\">9</div>");
					builder.CloseElement();
					builder.AddMarkupContent(55, "\r\n     ");
					builder.AddMarkupContent(56, "<div>%</div>");
					builder.CloseElement();
					builder.CloseElement();
				}
				else
				{
					builder.OpenElement(57, "div");
					builder.AddAttribute(58, "class", "buttons-button-uppper " + (ButtonGroup.UpperButton.Actions.Count == 0 ? "passive" : ""));
					builder.AddAttribute(59, "onmousedown", EventCallback.Factory.Create<MouseEventArgs>(this, () => UpperButtonClick(true)));
					builder.AddAttribute(60, "ontouchstart", EventCallback.Factory.Create<TouchEventArgs>(this, () => UpperButtonClick(false)));
					builder.AddMarkupContent(61, "<div class=\"button-light-on\"><div></div></div>\r\n    ");
					builder.OpenElement(62, "div");
					builder.AddAttribute(63, "class", "buttons-button-name");
					builder.AddContent(64, upperName);
					builder.CloseElement();
					builder.AddMarkupContent(65, "\r\n    ");
					builder.OpenElement(66, "div");
					builder.AddAttribute(67, "class", "buttons-button-desc");
					builder.OpenElement(68, "div");
					builder.AddContent(69, upperLabelPrimary);
					builder.CloseElement();
					builder.AddMarkupContent(70, "\r\n     ");
					builder.OpenElement(71, "div");
					builder.AddContent(72, upperLabelSecondary);
					builder.CloseElement();
					builder.CloseElement();
					builder.CloseElement();
				}

				if (buttonGroup.LowerButton.Style == "interactive")
				{
					builder.OpenElement(73, "div");
					builder.AddAttribute(74, "class", "buttons-button-lower " + (ButtonGroup.LowerButton.Actions.Count == 0 ? "passive" : ""));
					builder.OpenElement(75, "div");
					builder.AddAttribute(76, "class", "buttons-button-name");
					builder.AddContent(77, lowerName);
					builder.CloseElement();
					builder.AddMarkupContent(78, "\r\n    ");
					builder.OpenElement(79, "div");
					builder.AddAttribute(80, "class", "buttons-button-desc interactive");
					builder.OpenElement(81, "div");
					builder.AddAttribute(82, "class", "interactive");
					builder.AddMarkupContent(83, "<div class=\"ralrorex-icon\">7</div>\r\n      ");
					builder.OpenElement(84, "div");
					builder.AddContent(85, buttonGroup.LowerButton.GetFirstValue());
					builder.CloseElement();
					builder.AddMarkupContent(86, "\r\n      ");
					builder.AddMarkupContent(87, "<div class=\"ralrorex-icon\">9</div>");
					builder.CloseElement();
					builder.AddMarkupContent(88, "     \r\n     ");
					builder.AddMarkupContent(89, "<div>%</div>");
					builder.CloseElement();
					builder.AddMarkupContent(90, "\r\n    ");
					builder.AddMarkupContent(91, "<div class=\"button-light-off\"><div></div></div>");
					builder.CloseElement();
				}
				else
				{
					builder.OpenElement(92, "div");
					builder.AddAttribute(93, "class", "buttons-button-lower " + (ButtonGroup.LowerButton.Actions.Count == 0 ? "passive" : ""));
					builder.AddAttribute(94, "onmousedown", EventCallback.Factory.Create<MouseEventArgs>(this, () => LowerButtonClick(true)));
					builder.AddAttribute(95, "ontouchstart", EventCallback.Factory.Create<TouchEventArgs>(this, () => LowerButtonClick(false)));
					builder.OpenElement(96, "div");
					builder.AddAttribute(97, "class", "buttons-button-name");
					builder.AddContent(98, lowerName);
					builder.CloseElement();
					builder.AddMarkupContent(99, "\r\n    ");
					builder.OpenElement(100, "div");
					builder.AddAttribute(101, "class", "buttons-button-desc");
					builder.OpenElement(102, "div");
					builder.AddContent(103, lowerLabelPrimary);
					builder.CloseElement();
					builder.AddMarkupContent(104, "\r\n     ");
					builder.OpenElement(105, "div");
					builder.AddContent(106, lowerLabelSecondary);
					builder.CloseElement();
					builder.CloseElement();
					builder.AddMarkupContent(107, "\r\n    ");
					builder.AddMarkupContent(108, "<div class=\"button-light-off\"><div></div></div>");
					builder.CloseElement();
				}
				builder.CloseElement();
			}
			else if (buttonGroup.IsVisible)
			{
				// Live layout: interactive halves become sliders wired to the Div_* drag handlers,
				// other halves run their actions directly.
				builder.OpenElement(109, "div");
				builder.AddAttribute(110, "class", "buttons-button-shadow");

				if (buttonGroup.UpperButton.Style == "interactive")
				{
					builder.OpenElement(111, "div");
					builder.AddAttribute(112, "class", "buttons-button-uppper " + (ButtonGroup.UpperButton.Actions.Count == 0 ? "passive" : ""));
					builder.AddAttribute(113, "onmousedown", EventCallback.Factory.Create<MouseEventArgs>(this, Div_MouseDownUpper));
					// The mouse handlers stop propagation so these events do not reach outer
					// elements; the touch handlers below do not.
					builder.AddEventStopPropagationAttribute(114, "onmousedown", true);
					builder.AddAttribute(115, "onmouseup", EventCallback.Factory.Create<MouseEventArgs>(this, Div_MouseUpUpper));
					builder.AddEventStopPropagationAttribute(116, "onmouseup", true);
					builder.AddAttribute(117, "onmousemove", EventCallback.Factory.Create<MouseEventArgs>(this, Div_MouseMove));
					builder.AddEventStopPropagationAttribute(118, "onmousemove", true);
					builder.AddAttribute(119, "ontouchstart", EventCallback.Factory.Create<TouchEventArgs>(this, Div_TouchStartUpper));
					builder.AddAttribute(120, "ontouchend", EventCallback.Factory.Create<TouchEventArgs>(this, Div_TouchEndUpper));
					builder.AddAttribute(121, "ontouchmove", EventCallback.Factory.Create<TouchEventArgs>(this, Div_TouchMove));
					// The overlay exists only for the duration of a drag.
					if (isMoving)
					{
						builder.AddMarkupContent(122, "<div class=\"buttons-button-wrapper\"></div>");
					}
					builder.AddMarkupContent(123, "<div class=\"button-light-on\"><div></div></div>\r\n     ");
					builder.OpenElement(124, "div");
					builder.AddAttribute(125, "class", "buttons-button-name");
					builder.AddContent(126, upperName);
					builder.CloseElement();
					builder.AddMarkupContent(127, "\r\n     ");
					builder.OpenElement(128, "div");
					builder.AddAttribute(129, "class", "buttons-button-desc interactive");
					builder.OpenElement(130, "div");
					builder.AddAttribute(131, "class", "interactive");
					builder.AddMarkupContent(132, "<div class=\"ralrorex-icon\">7</div>\r\n       ");
					builder.OpenElement(133, "div");
					// During a drag of this half the preview replaces the stored value;
					// changingLower false means the upper half is the one being dragged.
					builder.AddContent(134, isMoving && !changingLower ? changingValue : buttonGroup.UpperButton.GetFirstValue());
					builder.CloseElement();
					builder.AddMarkupContent(135, "\r\n       ");
					builder.AddMarkupContent(136, "<div class=\"ralrorex-icon\">9</div>");
					builder.CloseElement();
					builder.AddMarkupContent(137, "\r\n      ");
					builder.AddMarkupContent(138, "<div>%</div>");
					builder.CloseElement();
					builder.AddMarkupContent(139, "\r\n     ");
					// Each branch has its own animation component at its own sequence number; the
					// capture replaces the stored reference on each render.
					builder.OpenComponent<ButtonsActionAnimation>(140);
					builder.AddAttribute(141, "Class", "upper");
					builder.AddComponentReferenceCapture(142, reference => buttonsActionAnimationUpper = (ButtonsActionAnimation)reference);
					builder.CloseComponent();
					builder.CloseElement();
				}
				else
				{
					builder.OpenElement(143, "div");
					builder.AddAttribute(144, "class", "buttons-button-uppper " + (ButtonGroup.UpperButton.Actions.Count == 0 ? "passive" : ""));
					builder.AddAttribute(145, "onmousedown", EventCallback.Factory.Create<MouseEventArgs>(this, () => UpperButtonClick(true)));
					builder.AddAttribute(146, "ontouchstart", EventCallback.Factory.Create<TouchEventArgs>(this, () => UpperButtonClick(false)));
					builder.AddMarkupContent(147, "<div class=\"button-light-on\"><div></div></div>\r\n     ");
					builder.OpenElement(148, "div");
					builder.AddAttribute(149, "class", "buttons-button-name");
					builder.AddContent(150, upperName);
					builder.CloseElement();
					builder.AddMarkupContent(151, "\r\n     ");
					builder.OpenElement(152, "div");
					builder.AddAttribute(153, "class", "buttons-button-desc");
					builder.OpenElement(154, "div");
					builder.AddContent(155, upperLabelPrimary);
					builder.CloseElement();
					builder.AddMarkupContent(156, "\r\n      ");
					builder.OpenElement(157, "div");
					builder.AddContent(158, upperLabelSecondary);
					builder.CloseElement();
					builder.CloseElement();
					builder.AddMarkupContent(159, "\r\n     ");
					builder.OpenComponent<ButtonsActionAnimation>(160);
					builder.AddAttribute(161, "Class", "upper");
					builder.AddComponentReferenceCapture(162, reference => buttonsActionAnimationUpper = (ButtonsActionAnimation)reference);
					builder.CloseComponent();
					builder.CloseElement();
				}

				if (buttonGroup.LowerButton.Style == "interactive")
				{
					builder.OpenElement(163, "div");
					builder.AddAttribute(164, "class", "buttons-button-lower " + (ButtonGroup.LowerButton.Actions.Count == 0 ? "passive" : ""));
					builder.AddAttribute(165, "onmousedown", EventCallback.Factory.Create<MouseEventArgs>(this, Div_MouseDownLower));
					builder.AddEventStopPropagationAttribute(166, "onmousedown", true);
					builder.AddAttribute(167, "onmouseup", EventCallback.Factory.Create<MouseEventArgs>(this, Div_MouseUpLower));
					builder.AddEventStopPropagationAttribute(168, "onmouseup", true);
					builder.AddAttribute(169, "onmousemove", EventCallback.Factory.Create<MouseEventArgs>(this, Div_MouseMove));
					builder.AddEventStopPropagationAttribute(170, "onmousemove", true);
					builder.AddAttribute(171, "ontouchstart", EventCallback.Factory.Create<TouchEventArgs>(this, Div_TouchStartLower));
					builder.AddAttribute(172, "ontouchend", EventCallback.Factory.Create<TouchEventArgs>(this, Div_TouchEndLower));
					builder.AddAttribute(173, "ontouchmove", EventCallback.Factory.Create<TouchEventArgs>(this, Div_TouchMove));
					if (isMoving)
					{
						builder.AddMarkupContent(174, "<div class=\"buttons-button-wrapper\"></div>");
					}
					builder.OpenElement(175, "div");
					builder.AddAttribute(176, "class", "buttons-button-name");
					builder.AddContent(177, lowerName);
					builder.CloseElement();
					builder.AddMarkupContent(178, "\r\n     ");
					builder.OpenElement(179, "div");
					builder.AddAttribute(180, "class", "buttons-button-desc interactive");
					builder.OpenElement(181, "div");
					builder.AddAttribute(182, "class", "interactive");
					builder.AddMarkupContent(183, "<div class=\"ralrorex-icon\">7</div>\r\n       ");
					builder.OpenElement(184, "div");
					// Shows the preview only when the lower half is the one being dragged.
					builder.AddContent(185, isMoving && changingLower ? changingValue : buttonGroup.LowerButton.GetFirstValue());
					builder.CloseElement();
					builder.AddMarkupContent(186, "\r\n      ");
					builder.AddMarkupContent(187, "<div class=\"ralrorex-icon\">9</div>");
					builder.CloseElement();
					builder.AddMarkupContent(188, "\r\n      ");
					builder.AddMarkupContent(189, "<div>%</div>");
					builder.CloseElement();
					builder.AddMarkupContent(190, "\r\n     ");
					builder.AddMarkupContent(191, "<div class=\"button-light-off\"><div></div></div>\r\n     ");
					builder.OpenComponent<ButtonsActionAnimation>(192);
					builder.AddAttribute(193, "Class", "lower");
					builder.AddComponentReferenceCapture(194, reference => buttonsActionAnimationLower = (ButtonsActionAnimation)reference);
					builder.CloseComponent();
					builder.CloseElement();
				}
				else
				{
					builder.OpenElement(195, "div");
					builder.AddAttribute(196, "class", "buttons-button-lower " + (ButtonGroup.LowerButton.Actions.Count == 0 ? "passive" : ""));
					builder.AddAttribute(197, "onmousedown", EventCallback.Factory.Create<MouseEventArgs>(this, () => LowerButtonClick(true)));
					builder.AddAttribute(198, "ontouchstart", EventCallback.Factory.Create<TouchEventArgs>(this, () => LowerButtonClick(false)));
					builder.OpenElement(199, "div");
					builder.AddAttribute(200, "class", "buttons-button-name");
					builder.AddContent(201, lowerName);
					builder.CloseElement();
					builder.AddMarkupContent(202, "\r\n     ");
					builder.OpenElement(203, "div");
					builder.AddAttribute(204, "class", "buttons-button-desc");
					builder.OpenElement(205, "div");
					builder.AddContent(206, lowerLabelPrimary);
					builder.CloseElement();
					builder.AddMarkupContent(207, "\r\n      ");
					builder.OpenElement(208, "div");
					builder.AddContent(209, lowerLabelSecondary);
					builder.CloseElement();
					builder.CloseElement();
					builder.AddMarkupContent(210, "\r\n     ");
					builder.AddMarkupContent(211, "<div class=\"button-light-off\"><div></div></div>\r\n     ");
					builder.OpenComponent<ButtonsActionAnimation>(212);
					builder.AddAttribute(213, "Class", "lower");
					builder.AddComponentReferenceCapture(214, reference => buttonsActionAnimationLower = (ButtonsActionAnimation)reference);
					builder.CloseComponent();
					builder.CloseElement();
				}
				builder.CloseElement();
			}
			else
			{
				// Hidden group outside edit mode: an empty placeholder, while the modal and dialog
				// below still render.
				builder.AddMarkupContent(215, "<div></div>");
			}

			// Confirmation modal for delete, opened and closed through the captured confirmRemove;
			// its texts come from guiTextManager ids in the current language.
			builder.OpenComponent<NewModal>(216);
			builder.AddAttribute(217, "ChildContent", (RenderFragment)(modal =>
			{
				modal.OpenElement(218, "div");
				modal.AddAttribute(219, "class", "_new-modal-heading");
				modal.OpenElement(220, "div");
				modal.AddContent(221, guiTextManager.GetTextFirstUpper(27, controlPanel.Settings.Language));
				modal.CloseElement();
				modal.OpenElement(222, "div");
				modal.AddAttribute(223, "class", "storno");
				modal.AddAttribute(224, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => confirmRemove.Hide()));
				modal.AddMarkupContent(225, "×");
				modal.CloseElement();
				modal.CloseElement();
				modal.AddMarkupContent(226, "\r\n ");
				modal.OpenElement(227, "div");
				modal.AddAttribute(228, "class", "_new-form-wrapper");
				modal.OpenElement(229, "div");
				modal.AddContent(230, guiTextManager.GetTextFirstUpper(28, controlPanel.Settings.Language));
				modal.CloseElement();
				modal.CloseElement();
				modal.AddMarkupContent(231, "\r\n ");
				modal.OpenElement(232, "div");
				modal.AddAttribute(233, "class", "_new-modal-buttons");
				modal.OpenComponent<NewButton>(234);
				modal.AddAttribute(235, "Type", NewButton.Style.Red);
				// Delete closes the modal itself before removing the group.
				modal.AddAttribute(236, "OnClick", Delete);
				modal.AddAttribute(237, "ChildContent", (RenderFragment)(content => content.AddContent(238, guiTextManager.GetTextFirstUpper(29, controlPanel.Settings.Language))));
				modal.CloseComponent();
				modal.AddMarkupContent(239, "\r\n  ");
				modal.OpenComponent<NewButton>(240);
				modal.AddAttribute(241, "Type", NewButton.Style.Gray);
				modal.AddAttribute(242, "OnClick", () => confirmRemove.Hide());
				modal.AddAttribute(243, "ChildContent", (RenderFragment)(content => content.AddContent(244, guiTextManager.GetTextFirstUpper(4, controlPanel.Settings.Language))));
				modal.CloseComponent();
				modal.CloseElement();
			}));
			builder.AddComponentReferenceCapture(245, reference => confirmRemove = (NewModal)reference);
			builder.CloseComponent();
			builder.AddMarkupContent(246, "\r\n\r\n");
			// One edit dialog shared by both edit icons; OnSave refreshes the split labels.
			builder.OpenComponent<ButtonGroupEdit>(247);
			builder.AddAttribute(248, "OnSave", Saved);
			builder.AddComponentReferenceCapture(249, reference => buttonEdit = (ButtonGroupEdit)reference);
			builder.CloseComponent();
		}

		/// <summary>
		/// Re-splits both names each time parameters arrive, so a new group or renamed buttons show
		/// without other calls.
		/// </summary>
		protected override void OnParametersSet()
		{
			SetLocalTexts();
		}

		/// <summary>
		/// The flag is flipped and the view re-rendered before the group is saved; RaiseChanged on
		/// the upper button is called last.
		/// </summary>
		private void SwitchVisibility()
		{
			ButtonGroup.IsVisible = !ButtonGroup.IsVisible;
			StateHasChanged();
			controlPanel.SaveButtonGroup(ButtonGroup);
			ButtonGroup.UpperButton.RaiseChanged();
		}

		private void UpperButtonClick(bool mouse)
		{
			// A touch always runs the actions. A mouse press runs them unless a touch came just
			// before it: browsers follow a tap with an emulated mousedown, which must not run them
			// again. A button with no actions does nothing. Actions run sorted by Order. The
			// animation is rendered only outside edit mode, so in edit mode there may be none.
			if ((!mouse | mouseDown) && ButtonGroup.UpperButton.Actions.Count > 0)
			{
				controlPanel.ExecuteActions((ButtonGroup.UpperButton.Actions.OrderBy(a => a.Order).ToList()));
				ActionRaised?.Invoke();
				buttonsActionAnimationUpper?.Show();
			}
			// Set on every call, even when no action ran, so only the most recent press decides
			// whether the next mouse press counts.
			mouseDown = mouse;
		}

		private string GetWrapperStyle(bool isUpper)
		{
			return "";
		}

		/// <summary>
		/// Same rules as UpperButtonClick for the lower button. Both halves share one mouseDown
		/// flag, so a tap on one half also suppresses the next mouse press on the other.
		/// </summary>
		private void LowerButtonClick(bool mouse)
		{
			if ((!mouse | mouseDown) && ButtonGroup.LowerButton.Actions.Count > 0)
			{
				controlPanel.ExecuteActions((ButtonGroup.LowerButton.Actions.OrderBy(a => a.Order).ToList()));
				ActionRaised?.Invoke();
				buttonsActionAnimationLower?.Show();
			}
			mouseDown = mouse;
		}

		/// <summary>
		/// Swaps Order with the group whose Order is one higher: this group at 2 and a neighbour at
		/// 3 become 3 and 2. If no group has Order + 1, nothing changes and nothing is saved; the
		/// whole panel is saved because two groups change.
		/// </summary>
		private void OrderUp()
		{
			PushButtonGroup previous = null;
			previous = ButtonGroup.PushButtonPanel.ButtonGroups.Values.ToList().Find(b => b.Order == ButtonGroup.Order + 1);
			if (previous != null)
			{
				previous.Order--;
				ButtonGroup.Order++;
				ButtonGroup.PushButtonPanel.RaiseOrderChanged();
				controlPanel.SaveButtonPanel(ButtonGroup.PushButtonPanel);
				StateHasChanged();
			}
		}
		/// <summary>
		/// Mirror of OrderUp: swaps with the group at Order - 1, so this group at 2 and a neighbour
		/// at 1 become 1 and 2.
		/// </summary>
		private void OrderDown()
		{
			PushButtonGroup next = null;
			next = ButtonGroup.PushButtonPanel.ButtonGroups.Values.ToList().Find(b => b.Order == ButtonGroup.Order - 1);
			if (next != null)
			{
				next.Order++;
				ButtonGroup.Order--;
				ButtonGroup.PushButtonPanel.RaiseOrderChanged();
				controlPanel.SaveButtonPanel(ButtonGroup.PushButtonPanel);
				StateHasChanged();
			}
		}

		/// <summary>
		/// Each wrapper click toggles focus. The icons' clicks never reach it (stopPropagation), so
		/// after a move the next click on any wrapper is a real one.
		/// </summary>
		private void OnClick()
		{
			ButtonGroup.Focused = !ButtonGroup.Focused;
			FocusedIn?.Invoke(ButtonGroup);
		}

		/// <summary>
		/// Set by reference capture during render and null before the first render; they are used
		/// only from click handlers, which exist only after it.
		/// </summary>
		private NewModal confirmRemove;
		private ButtonGroupEdit buttonEdit;
		
		/// <summary>
		/// Clears focus and re-renders at once; unlike OnClick it does not invoke FocusedIn.
		/// </summary>
		public void FocusOut()
		{
			ButtonGroup.Focused = false;
			StateHasChanged();
		}

		/// <summary>
		/// Groups after this one move down by one, so orders stay contiguous. Deleting order 2 from
		/// 0..4 turns 3 and 4 into 2 and 3. The group is then removed from the panel and deleted
		/// through the control panel, and the panel is saved with the new orders.
		/// </summary>
		private void Delete()
		{
			List<PushButtonGroup> afterThis = ButtonGroup.PushButtonPanel.ButtonGroups.Values.ToList().FindAll(b => b.Order > buttonGroup.Order);
			foreach (PushButtonGroup pushButtonGroup in afterThis)
			{
				pushButtonGroup.Order--;
			}
			confirmRemove.Hide();
			ButtonGroup.PushButtonPanel.RemoveButtonGroup(ButtonGroup);
			controlPanel.DeleteButtonGroup(ButtonGroup);
			controlPanel.SaveButtonPanel(ButtonGroup.PushButtonPanel);
			StateHasChanged();
		}

		/// <summary>
		/// A button name holds up to three '|'-separated parts: name, primary label and secondary
		/// label. "Lamp|On|Off" gives "Lamp", "On" and "Off"; "Lamp" gives "Lamp" and two empty
		/// labels; parts after the third are dropped. Split returns at least one element, so the
		/// first check never falls back. Both Names must be non-null.
		/// </summary>
		private void SetLocalTexts()
		{
			string[] split = ButtonGroup.UpperButton.Name.Split('|');
			upperName = split.Length > 0 ? split[0] : "";
			upperLabelPrimary = split.Length > 1 ? split[1] : "";
			upperLabelSecondary = split.Length > 2 ? split[2] : "";

			split = ButtonGroup.LowerButton.Name.Split('|');
			lowerName = split.Length > 0 ? split[0] : "";
			lowerLabelPrimary = split.Length > 1 ? split[1] : "";
			lowerLabelSecondary = split.Length > 2 ? split[2] : "";
		}

		/// <summary>
		/// OnSave handler of ButtonGroupEdit: the edited names are re-split before re-rendering.
		/// </summary>
		private void Saved()
		{
			SetLocalTexts();
			StateHasChanged();
		}

		/// <summary>
		/// Starts a mouse drag on the upper slider: records the start point and the parsed starting
		/// value, and sets the preview equal to it. Ignored during a touch gesture or once one has
		/// ended.
		/// </summary>
		private void Div_MouseDownUpper(MouseEventArgs e)
		{
			if (!isTouch && !isTouchEnded)
			{
				isMoving = true;
				mousePoint = new System.Drawing.PointF(Convert.ToSingle(e.ScreenX), Convert.ToSingle(e.ScreenY));
				Int32.TryParse(ButtonGroup.UpperButton.GetFirstValue(), out value);
				changingValue = value;
			}
		}

		/// <summary>
		/// Ends a mouse drag: stores the preview through SetButtonActionValue and then runs the
		/// actions, so they run after the new value is stored. A press and release with no move
		/// stores the starting value unchanged.
		/// </summary>
		private void Div_MouseUpUpper()
		{
			if (!isTouch && !isTouchEnded)
			{
				isMoving = false;
				controlPanel.SetButtonActionValue(ButtonGroup.UpperButton, changingValue);
				UpperButtonClick(true);
				StateHasChanged();
			}
		}

		/// <summary>
		/// Shared by both halves. The preview is the start value plus the horizontal pixels moved,
		/// clamped to 10..100, rounded to an int and then cut down to a multiple of 10. Example:
		/// start 50 and 37.4 px to the right gives 87.4, then 87, then 80; 60 px to the left gives
		/// -10, clamped to 10. The /10*10 runs in double arithmetic and leaves the distance
		/// unchanged. It runs on every move over the half, pressed or not, shows only while
		/// isMoving, and re-renders only when the preview changes.
		/// </summary>
		private void Div_MouseMove(MouseEventArgs e)
		{
			int tempChangingValue = changingValue;
			changingValue = Convert.ToInt32(Math.Min(Math.Max(value + ((e.ScreenX - mousePoint.X) / 10 * 10),  10), 100));
			changingValue = changingValue - changingValue % 10;
			if (tempChangingValue != changingValue)
			{
				StateHasChanged();
			}
		}


		/// <summary>
		/// Starts a touch drag from the first touch point. Unlike the mouse version it is not
		/// blocked by isTouchEnded, and it sets isTouch so the mouse drag handlers ignore events
		/// until the touch ends.
		/// </summary>
		private void Div_TouchStartUpper(TouchEventArgs e)
		{
			mousePoint = new System.Drawing.PointF(Convert.ToSingle(e.Touches[0].ScreenX), Convert.ToSingle(e.Touches[0].ScreenY));
			isMoving = true;
			Int32.TryParse(ButtonGroup.UpperButton.GetFirstValue(), out value);
			changingValue = value;
			isTouch = true;
		}
		/// <summary>
		/// The value is stored and the actions run only if a touch start set isTouch; in every case
		/// the flags are cleared, isTouchEnded is set and the view re-renders.
		/// </summary>
		private void Div_TouchEndUpper()
		{
			if(isTouch)
			{
				controlPanel.SetButtonActionValue(ButtonGroup.UpperButton, changingValue);
				UpperButtonClick(false);
			}
			isTouch = false;
			isTouchEnded = true;
			isMoving = false;
			StateHasChanged();
		}
		/// <summary>
		/// Same step rule as Div_MouseMove, taken from the first touch point, and applied only
		/// while a touch drag is active.
		/// </summary>
		private void Div_TouchMove(TouchEventArgs e)
		{
			if (isTouch)
			{
				int tempChangingValue = changingValue;
				changingValue = Convert.ToInt32(Math.Min(Math.Max(value + ((e.Touches[0].ScreenX - mousePoint.X) / 10 * 10), 10), 100));
				changingValue = changingValue - changingValue % 10;
				if (tempChangingValue != changingValue)
				{
					StateHasChanged();
				}
			}
		}


		/// <summary>
		/// Lower counterpart of Div_MouseDownUpper; it also sets changingLower so the render puts
		/// the preview in the lower half.
		/// </summary>
		private void Div_MouseDownLower(MouseEventArgs e)
		{
			if (!isTouch && !isTouchEnded)
			{
				isMoving = true;
				mousePoint = new System.Drawing.PointF(Convert.ToSingle(e.ScreenX), Convert.ToSingle(e.ScreenY));
				changingLower = true;
				Int32.TryParse(ButtonGroup.LowerButton.GetFirstValue(), out value);
				changingValue = value;
			}
		}

		/// <summary>
		/// Lower counterpart of Div_MouseUpUpper; it clears changingLower before storing the value.
		/// </summary>
		private void Div_MouseUpLower()
		{
			if (!isTouch && !isTouchEnded)
			{
				isMoving = false;
				changingLower = false;
				controlPanel.SetButtonActionValue(ButtonGroup.LowerButton, changingValue);
				LowerButtonClick(true);
				StateHasChanged();
			}
		}


		/// <summary>
		/// Lower counterpart of Div_TouchStartUpper, also marking the lower half as the one
		/// dragged.
		/// </summary>
		private void Div_TouchStartLower(TouchEventArgs e)
		{
			mousePoint = new System.Drawing.PointF(Convert.ToSingle(e.Touches[0].ScreenX), Convert.ToSingle(e.Touches[0].ScreenY));
			isMoving = true;
			Int32.TryParse(ButtonGroup.LowerButton.GetFirstValue(), out value);
			changingValue = value;
			changingLower = true;
			isTouch = true;
		}
		/// <summary>
		/// Lower counterpart of Div_TouchEndUpper; it also clears changingLower.
		/// </summary>
		private void Div_TouchEndLower()
		{
			if (isTouch)
			{
				controlPanel.SetButtonActionValue(ButtonGroup.LowerButton, changingValue);
				LowerButtonClick(false);
			}
			isTouch = false;
			isTouchEnded = true;
			isMoving = false;
			changingLower = false;
			StateHasChanged();
		}

		/// <summary>
		/// Handler for the group's ButtonChanged. The texts are refreshed directly, and
		/// StateHasChanged goes through InvokeAsync so it runs on the renderer's dispatcher even
		/// when the event is raised from another context.
		/// </summary>
		private void ButtonGroup_ButtonChanged(PushButton pushButton)
		{
			SetLocalTexts();
			InvokeAsync(() =>
			{
				StateHasChanged();
			});
		}

		/// <summary>
		/// Removes the subscription made by the ButtonGroup setter, so the group's event no longer
		/// references this component after it is disposed.
		/// </summary>
		void IDisposable.Dispose()
		{
			if (buttonGroup != null)
			{
				buttonGroup.ButtonChanged -= ButtonGroup_ButtonChanged;
			}
		}
		
	}
}
