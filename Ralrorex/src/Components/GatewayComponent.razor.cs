/*
 * Renders one gateway as a collapsible card. The card holds a status header, a settings form,
 * action buttons, the gateway's node list and a loading overlay, plus six modal dialogs. The form
 * edits private copies of the gateway's values. OnParametersSet and Gateway_PropertyChanged fill
 * those copies, NeedSave compares them with the gateway to decide whether to show the save and
 * cancel buttons, and Save writes them back through the injected ControlPanel. Long-running
 * actions set showLoader and call ControlPanel; the handlers for the gateway events hooked in
 * OnInitialized clear the overlay again and re-render through InvokeAsync. Dispose removes those
 * same handlers.
 */
using Blazorise;
using JBlazor;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Ralrorex.Core;
using System;
using System.Linq.Expressions;
using System.Threading.Tasks;

namespace Ralrorex.Components
{
	/// <summary>
	/// Implements IDisposable so that Blazor calls Dispose when the component leaves the render
	/// tree. Without that, the gateway and settings events would keep this instance alive and keep
	/// calling it.
	/// </summary>
	public class GatewayComponent : ComponentBase, IDisposable
	{
		/// <summary>
		/// Must be non-null by OnInitialized, because it is dereferenced there without a check. Its
		/// events are hooked once per component instance.
		/// </summary>
		[Parameter] public Gateway GatewayObject { get; set; }
		/// <summary>
		/// Called with the gateway and the new visibility each time Visibility actually changes
		/// value. Setting the same value again does not call it.
		/// </summary>
		[Parameter] public Action<Gateway, bool> OnShow { get; set; }
		/// <summary>
		/// Shared service that carries out every gateway operation and persists changes. This
		/// component only calls it and then waits for gateway events to learn the outcome.
		/// </summary>
		[Inject] private ControlPanel controlPanel { get; set; }
		[Inject] private NotificationState notificationState { get; set; }

		#region [ Parameters ]
		/// <summary>
		/// The expanded state of the card. The setter compares with the stored value first, so a
		/// parent that re-sends the same value through the parameter does not trigger OnShow again.
		/// </summary>
		[Parameter] public bool Visibility
		{
			get => visibility;
			set
			{
				if (visibility != value)
				{
					visibility = value;
					// Passes Visibility, which by now returns the new value.
					OnShow?.Invoke(GatewayObject, Visibility);
				}
			}
		}

		#endregion [ Parameters ]

		#region [ Init ]

		/// <summary>
		/// Hooks the 15 gateway events and the settings event that drive notifications, clear the
		/// loader and trigger re-renders. Dispose must remove the same set, so any handler added
		/// here needs its matching removal there.
		/// </summary>
		protected override void OnInitialized()
		{
			GatewayObject.BondedNodesLoaded += BondedNodesLoaded;
			GatewayObject.ConnectedChanged += Gateway_ConnectedChanged;
			GatewayObject.GatewaySavedToDB += Gateway_GatewaySavedToDB;
			GatewayObject.PropertyChanged += Gateway_PropertyChanged;
			GatewayObject.NodeAdded += Gateway_NodeAdded;
			GatewayObject.NodeRemoved += Gateway_NodeRemoved;
			GatewayObject.NodeBonded += Gateway_NodeBonded;
			GatewayObject.NodeUnbonded += Gateway_NodeUnbonded;
			GatewayObject.AddressUnbonded += Gateway_AddressUnbonded;
			GatewayObject.PingFinished += Gateway_PingFinished;
			GatewayObject.BackupSavedToDB += Gateway_BackupSavedToDB;
			GatewayObject.BackupSavedToDevice += Gateway_BackupSavedToDevice;
			GatewayObject.RestoreFailed += Gateway_RestoreFailed;
			GatewayObject.DiscoveryFinished += Gateway_DiscoveryFinished;
			GatewayObject.ChannelChanged += Gateway_ChannelChanged;
			// Repaints so that the buttons whose Disabled state reads BlockGatewaysCommunication
			// pick up the new value.
			controlPanel.Settings.BlockGatewaysCommunicationChanged += Settings_BlockGatewaysCommunicationChanged;
		}

		/// <summary>
		/// Copies the gateway's current values into the edit buffers. This runs every time the
		/// parent supplies parameters, not just the first time. Any unsaved edit in the form is
		/// therefore replaced by the gateway's values whenever the parent re-renders this
		/// component.
		/// </summary>
		protected override void OnParametersSet()
		{
			name = GatewayObject.Name;
			// IPAddress must be non-null here. The same ToString form is compared with the ip
			// buffer in NeedSave and in the change handlers.
			ip = GatewayObject.IPAddress.ToString();
			type = (int)GatewayObject.Type;
			connectionTimeout = GatewayObject.ConnectionTimeout;
			refreshtimeout = GatewayObject.RefreshTimeout;
			channel = GatewayObject.Channel;
			errorDelay = GatewayObject.ErrorTimeout;
		}

		#endregion [ Init ]

		#region [ Layout ]

		/// <summary>
		/// Builds the card, then the delete, bulk-rename, bond and unbond modals, then the
		/// gateway-only unbond modal inside an SA AuthorizeView, then the address-overview modal.
		/// Each sequence number marks one fixed source position so the renderer can diff successive
		/// renders, so the numbers must stay constant and unique per position. Inside loops the
		/// same number repeats for each iteration.
		/// </summary>
		protected override void BuildRenderTree(RenderTreeBuilder builder)
		{
			// The accordion wraps one Collapse whose Visible flag follows the visibility field. A
			// header click flips it through the Visibility setter.
			builder.OpenComponent<Accordion>(0);
			builder.AddAttribute(1, "Class", "card-spacing");
			builder.AddAttribute(2, "ChildContent", (RenderFragment)(accordionContent =>
			{
				accordionContent.OpenComponent<Collapse>(3);
				accordionContent.AddAttribute(4, "Visible", visibility);
				// The card's CSS class follows the live Connected flag, and the header and status
				// text below do the same. A ConnectedChanged event re-renders all three together.
				accordionContent.AddAttribute(5, "Class", GatewayObject.Connected ? "card-connected" : "card-disconnected");
				accordionContent.AddAttribute(6, "ChildContent", (RenderFragment)(collapseContent =>
				{
					collapseContent.OpenComponent<CollapseHeader>(7);
					// Assigns through the Visibility property rather than the field, so OnShow
					// fires. Because the callback targets this, the component re-renders
					// afterwards and the Collapse opens or closes.
					collapseContent.AddAttribute(8, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Visibility = !Visibility));
					collapseContent.AddAttribute(9, "Class", GatewayObject.Connected ? "gateway-connected" : "gateway-disconnected");
					collapseContent.AddAttribute(10, "ChildContent", (RenderFragment)(headerContent =>
					{
						headerContent.OpenComponent<Row>(11);
						headerContent.AddAttribute(12, "ChildContent", (RenderFragment)(rowContent =>
						{
							rowContent.OpenComponent<Column>(13);
							rowContent.AddAttribute(14, "ColumnSize", ColumnSize.Is8);
							rowContent.AddAttribute(15, "ChildContent", (RenderFragment)(columnContent =>
							{
								columnContent.OpenComponent<Text>(16);
								columnContent.AddAttribute(17, "Weight", TextWeight.Bold);
								columnContent.AddAttribute(18, "ChildContent", (RenderFragment)(textContent =>
								{
									textContent.AddContent(19, GatewayObject.Name);
								}));
								columnContent.CloseComponent();
								columnContent.AddMarkupContent(20, "\r\n     ");
								columnContent.OpenComponent<Text>(21);
								columnContent.AddAttribute(22, "ChildContent", (RenderFragment)(textContent =>
								{
									textContent.AddMarkupContent(23, "<b>IP:</b> ");
									textContent.AddContent(24, GatewayObject.IPAddress.ToString());
									textContent.AddContent(25, " ");
									textContent.AddMarkupContent(26, "<b>Kanál:</b> ");
									// Shows the gateway's stored channel, not the channel edit
									// buffer. An unsaved channel edit does not change the header.
									textContent.AddContent(27, GatewayObject.Channel);
								}));
								columnContent.CloseComponent();
							}));
							rowContent.CloseComponent();
							rowContent.AddMarkupContent(28, "\r\n    ");
							rowContent.OpenComponent<Column>(29);
							rowContent.AddAttribute(30, "ColumnSize", ColumnSize.Is4);
							rowContent.AddAttribute(31, "ChildContent", (RenderFragment)(columnContent =>
							{
								columnContent.OpenComponent<Text>(32);
								columnContent.AddAttribute(33, "Weight", TextWeight.Bold);
								columnContent.AddAttribute(34, "Alignment", TextAlignment.Right);
								columnContent.AddAttribute(35, "Style", "font-size:1.5rem;");
								columnContent.AddAttribute(36, "Color", GatewayObject.Connected ? TextColor.Success : TextColor.Danger);
								columnContent.AddAttribute(37, "ChildContent", (RenderFragment)(textContent =>
								{
									// The status word and its colour both come from Connected:
									// green text when connected, red when not.
									textContent.AddContent(38, GatewayObject.Connected ? "PŘIPOJENO" : "NEPŘIPOJENO");
								}));
								columnContent.CloseComponent();
							}));
							rowContent.CloseComponent();
						}));
						headerContent.CloseComponent();
					}));
					collapseContent.CloseComponent();
					collapseContent.AddMarkupContent(39, "\r\n  ");
					collapseContent.OpenComponent<CollapseBody>(40);
					collapseContent.AddAttribute(41, "ChildContent", (RenderFragment)(body =>
					{
						// The name row. Its TextEdit is two-way bound to the name buffer, and its
						// key handlers decide whether the save and cancel buttons appear.
						body.OpenComponent<Field>(42);
						body.AddAttribute(43, "Horizontal", true);
						body.AddAttribute(44, "Padding", Padding.Is3.FromLeft);
						body.AddAttribute(45, "Margin", Margin.Is1.FromBottom);
						body.AddAttribute(46, "ChildContent", (RenderFragment)(fieldContent =>
						{
							fieldContent.OpenComponent<FieldLabel>(47);
							fieldContent.AddAttribute(48, "Class", "gateway-label");
							fieldContent.AddAttribute(49, "ChildContent", (RenderFragment)(labelContent =>
							{
								labelContent.AddMarkupContent(50, "Název:");
							}));
							fieldContent.CloseComponent();
							fieldContent.AddMarkupContent(51, "\r\n    ");
							fieldContent.OpenComponent<FieldBody>(52);
							fieldContent.AddAttribute(53, "Padding", Padding.Is2.FromRight);
							fieldContent.AddAttribute(54, "ChildContent", (RenderFragment)(fieldBody =>
							{
								fieldBody.OpenComponent<TextEdit>(55);
								fieldBody.AddAttribute(56, "Class", "gateway-input");
								fieldBody.AddAttribute(57, "Placeholder", "Název brány...");
								// Both change and keyup call NameChanged, so the save buttons show
								// up while typing and not only when the field loses focus.
								fieldBody.AddAttribute(58, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, NameChanged));
								fieldBody.AddAttribute(59, "onkeyup", EventCallback.Factory.Create<KeyboardEventArgs>(this, NameChanged));
								// Focusing the field may blank a default name. See NameFocused.
								fieldBody.AddAttribute(60, "onfocus", EventCallback.Factory.Create<FocusEventArgs>(this, NameFocused));
								fieldBody.AddAttribute(61, "Text", name);
								// TextChanged writes the typed text into the name buffer.
								// TextExpression gives Blazorise the bound member for validation.
								fieldBody.AddAttribute(62, "TextChanged", EventCallback.Factory.Create<string>(this, value => name = value));
								fieldBody.AddAttribute(63, "TextExpression", (Expression<Func<string>>)(() => name));
								fieldBody.CloseComponent();
							}));
							fieldContent.CloseComponent();
							// The buttons exist only while some edit buffer differs from the
							// gateway. Save commits every buffer, and Cancel restores them from
							// the gateway.
							if (NeedSave())
							{
								fieldContent.OpenComponent<Button>(64);
								fieldContent.AddAttribute(65, "Color", Color.Success);
								fieldContent.AddAttribute(66, "Clicked", EventCallback.Factory.Create(this, Save));
								fieldContent.AddAttribute(67, "Margin", Margin.Is2.FromRight);
								fieldContent.AddAttribute(68, "ChildContent", (RenderFragment)(buttonContent =>
								{
									buttonContent.AddMarkupContent(69, "Uložit");
								}));
								fieldContent.CloseComponent();
								fieldContent.AddMarkupContent(70, "\r\n     ");
								fieldContent.OpenComponent<Button>(71);
								fieldContent.AddAttribute(72, "Color", Color.Secondary);
								fieldContent.AddAttribute(73, "Clicked", EventCallback.Factory.Create(this, Cancel));
								fieldContent.AddAttribute(74, "ChildContent", (RenderFragment)(buttonContent =>
								{
									buttonContent.AddContent(75, "Storno");
								}));
								fieldContent.CloseComponent();
							}
						}));
						body.CloseComponent();
						body.AddMarkupContent(76, "\r\n   ");

						body.OpenComponent<Field>(77);
						body.AddAttribute(78, "Horizontal", true);
						body.AddAttribute(79, "Padding", Padding.Is3.FromLeft);
						body.AddAttribute(80, "Margin", Margin.Is1.FromBottom);
						body.AddAttribute(81, "ChildContent", (RenderFragment)(fieldContent =>
						{
							fieldContent.OpenComponent<FieldLabel>(82);
							fieldContent.AddAttribute(83, "Class", "gateway-label");
							fieldContent.AddAttribute(84, "ChildContent", (RenderFragment)(labelContent =>
							{
								labelContent.AddContent(85, " IP adresa:");
							}));
							fieldContent.CloseComponent();
							fieldContent.AddMarkupContent(86, "\r\n    ");
							fieldContent.OpenComponent<FieldBody>(87);
							fieldContent.AddAttribute(88, "Padding", Padding.Is2.FromRight);
							fieldContent.AddAttribute(89, "ChildContent", (RenderFragment)(fieldBody =>
							{
								fieldBody.OpenComponent<TextEdit>(90);
								fieldBody.AddAttribute(91, "Class", "gateway-input");
								fieldBody.AddAttribute(92, "Placeholder", "Validní IP...");
								// The IP is edited as free text and only parsed in Save. A value
								// that fails to parse is rejected there and the old address is put
								// back.
								fieldBody.AddAttribute(93, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, IpChanged));
								fieldBody.AddAttribute(94, "onkeyup", EventCallback.Factory.Create<KeyboardEventArgs>(this, IpChanged));
								fieldBody.AddAttribute(95, "Text", ip);
								fieldBody.AddAttribute(96, "TextChanged", EventCallback.Factory.Create<string>(this, value => ip = value));
								fieldBody.AddAttribute(97, "TextExpression", (Expression<Func<string>>)(() => ip));
								fieldBody.CloseComponent();
							}));
							fieldContent.CloseComponent();
						}));
						body.CloseComponent();
						body.AddMarkupContent(98, "\r\n   ");

						body.OpenComponent<Field>(99);
						body.AddAttribute(100, "Horizontal", true);
						body.AddAttribute(101, "Padding", Padding.Is3.FromLeft);
						body.AddAttribute(102, "Margin", Margin.Is1.FromBottom);
						body.AddAttribute(103, "ChildContent", (RenderFragment)(fieldContent =>
						{
							fieldContent.OpenComponent<FieldLabel>(104);
							fieldContent.AddAttribute(105, "Class", "gateway-label");
							fieldContent.AddAttribute(106, "ChildContent", (RenderFragment)(labelContent =>
							{
								labelContent.AddMarkupContent(107, " Kanál:");
							}));
							fieldContent.CloseComponent();
							fieldContent.AddMarkupContent(108, "\r\n    ");
							fieldContent.OpenComponent<FieldBody>(109);
							fieldContent.AddAttribute(110, "Padding", Padding.Is2.FromRight);
							fieldContent.AddAttribute(111, "ChildContent", (RenderFragment)(fieldBody =>
							{
								// The channel input allows 1 to 50. It is disabled as soon as the
								// gateway has any node, so the channel can only change on an empty
								// gateway.
								fieldBody.OpenComponent<NumericEdit<int>>(112);
								fieldBody.AddAttribute(113, "Class", "gateway-input");
								fieldBody.AddAttribute(114, "Min", 1);
								fieldBody.AddAttribute(115, "Max", 50);
								fieldBody.AddAttribute(116, "Value", channel);
								fieldBody.AddAttribute(117, "ValueChanged", EventCallback.Factory.Create<int>(this, value =>
								{
									// Clamps a typed value to 0 through 50. For example, 75
									// becomes 50 and -3 becomes 0. StateHasChanged repaints so
									// that NeedSave sees the new channel.
									channel = Math.Max(0, Math.Min(50, value));
									StateHasChanged();
								}));
								// Reads Nodes.Count here, while the type select below reads
								// HasNodes. Both lock the field once nodes exist.
								fieldBody.AddAttribute(118, "Disabled", GatewayObject.Nodes.Count > 0);
								fieldBody.CloseComponent();
							}));
							fieldContent.CloseComponent();
						}));
						body.CloseComponent();
						body.AddMarkupContent(119, "\r\n   ");

						body.OpenComponent<Field>(120);
						body.AddAttribute(121, "Horizontal", true);
						body.AddAttribute(122, "Padding", Padding.Is3.FromLeft);
						body.AddAttribute(123, "Margin", Margin.Is1.FromBottom);
						body.AddAttribute(124, "ChildContent", (RenderFragment)(fieldContent =>
						{
							fieldContent.OpenComponent<FieldLabel>(125);
							fieldContent.AddAttribute(126, "Class", "gateway-label");
							fieldContent.AddAttribute(127, "ChildContent", (RenderFragment)(labelContent =>
							{
								labelContent.AddMarkupContent(128, " Typ brány:");
							}));
							fieldContent.CloseComponent();
							fieldContent.AddMarkupContent(129, "\r\n    ");
							fieldContent.OpenComponent<FieldBody>(130);
							fieldContent.AddAttribute(131, "Padding", Padding.Is2.FromRight);
							fieldContent.AddAttribute(132, "ChildContent", (RenderFragment)(fieldBody =>
							{
								// Item values 0 to 4 go straight into the type buffer. Save casts
								// that number to GatewayType, so each item value must equal the
								// numeric value of the gateway type it stands for.
								fieldBody.OpenComponent<Select<int>>(133);
								fieldBody.AddAttribute(134, "Class", "gateway-input");
								fieldBody.AddAttribute(135, "SelectedValue", type);
								fieldBody.AddAttribute(136, "SelectedValueChanged", EventCallback.Factory.Create<int>(this, TypeChanged));
								// The gateway type cannot change while the gateway has nodes.
								fieldBody.AddAttribute(137, "Disabled", GatewayObject.HasNodes);
								fieldBody.AddAttribute(138, "ChildContent", (RenderFragment)(selectContent =>
								{
									selectContent.OpenComponent<SelectItem<int>>(139);
									selectContent.AddAttribute(140, "Value", 0);
									selectContent.AddAttribute(141, "ChildContent", (RenderFragment)(itemContent =>
									{
										itemContent.AddMarkupContent(142, "Smíšený");
									}));
									selectContent.CloseComponent();
									selectContent.AddMarkupContent(143, "\r\n      ");
									selectContent.OpenComponent<SelectItem<int>>(144);
									selectContent.AddAttribute(145, "Value", 1);
									selectContent.AddAttribute(146, "ChildContent", (RenderFragment)(itemContent =>
									{
										itemContent.AddContent(147, "Luxmetr");
									}));
									selectContent.CloseComponent();
									selectContent.AddMarkupContent(148, "\r\n      ");
									selectContent.OpenComponent<SelectItem<int>>(149);
									selectContent.AddAttribute(150, "Value", 2);
									selectContent.AddAttribute(151, "ChildContent", (RenderFragment)(itemContent =>
									{
										itemContent.AddContent(152, "PowerSwitch");
									}));
									selectContent.CloseComponent();
									selectContent.AddMarkupContent(153, "\r\n      ");
									selectContent.OpenComponent<SelectItem<int>>(154);
									selectContent.AddAttribute(155, "Value", 3);
									selectContent.AddAttribute(156, "ChildContent", (RenderFragment)(itemContent =>
									{
										itemContent.AddContent(157, "DaliBridge");
									}));
									selectContent.CloseComponent();
									selectContent.AddMarkupContent(158, "\r\n      ");
									selectContent.OpenComponent<SelectItem<int>>(159);
									selectContent.AddAttribute(160, "Value", 4);
									selectContent.AddAttribute(161, "ChildContent", (RenderFragment)(itemContent =>
									{
										itemContent.AddContent(162, "PushButton");
									}));
									selectContent.CloseComponent();
								}));
								fieldBody.CloseComponent();
							}));
							fieldContent.CloseComponent();
						}));
						body.CloseComponent();
						body.AddMarkupContent(163, "\r\n   ");

						body.OpenComponent<Field>(164);
						body.AddAttribute(165, "Horizontal", true);
						body.AddAttribute(166, "Padding", Padding.Is3.FromLeft);
						body.AddAttribute(167, "Margin", Margin.Is1.FromBottom);
						body.AddAttribute(168, "ChildContent", (RenderFragment)(fieldContent =>
						{
							fieldContent.OpenComponent<FieldLabel>(169);
							fieldContent.AddAttribute(170, "Style", "width: 12rem;");
							fieldContent.AddAttribute(171, "ChildContent", (RenderFragment)(labelContent =>
							{
								labelContent.AddContent(172, "Timeout autorefresh (s):");
							}));
							fieldContent.CloseComponent();
							fieldContent.AddMarkupContent(173, "\r\n    ");
							fieldContent.OpenComponent<FieldBody>(174);
							fieldContent.AddAttribute(175, "Padding", Padding.Is2.FromRight);
							fieldContent.AddAttribute(176, "ChildContent", (RenderFragment)(fieldBody =>
							{
								// The range depends on the saved GatewayObject.Type, not on the
								// edited type buffer. PushButton gateways allow 0 to 300; every
								// other type allows 20 to 300. The two inputs use different
								// sequence numbers, so switching type swaps the component instead
								// of reusing it.
								if (GatewayObject.Type == GatewayType.PushButton)
								{
									fieldBody.OpenComponent<NumericEdit<int>>(177);
									fieldBody.AddAttribute(178, "Style", "width: 8rem;");
									fieldBody.AddAttribute(179, "Min", 0);
									fieldBody.AddAttribute(180, "Max", 300);
									fieldBody.AddAttribute(181, "Value", refreshtimeout);
									fieldBody.AddAttribute(182, "ValueChanged", EventCallback.Factory.Create<int>(this, value =>
									{
										refreshtimeout = value;
										StateHasChanged();
									}));
									fieldBody.CloseComponent();
								}
								else
								{
									fieldBody.OpenComponent<NumericEdit<int>>(183);
									fieldBody.AddAttribute(184, "Style", "width: 8rem;");
									fieldBody.AddAttribute(185, "Min", 20);
									fieldBody.AddAttribute(186, "Max", 300);
									fieldBody.AddAttribute(187, "Value", refreshtimeout);
									fieldBody.AddAttribute(188, "ValueChanged", EventCallback.Factory.Create<int>(this, value =>
									{
										refreshtimeout = value;
										StateHasChanged();
									}));
									fieldBody.CloseComponent();
								}
							}));
							fieldContent.CloseComponent();
						}));
						body.CloseComponent();
						body.AddMarkupContent(189, "\r\n   ");

						body.OpenComponent<Field>(190);
						body.AddAttribute(191, "Horizontal", true);
						body.AddAttribute(192, "Padding", Padding.Is3.FromLeft);
						body.AddAttribute(193, "Margin", Margin.Is1.FromBottom);
						body.AddAttribute(194, "ChildContent", (RenderFragment)(fieldContent =>
						{
							fieldContent.OpenComponent<FieldLabel>(195);
							fieldContent.AddAttribute(196, "Style", "width: 12rem;");
							fieldContent.AddAttribute(197, "ChildContent", (RenderFragment)(labelContent =>
							{
								labelContent.AddContent(198, "Error delay:");
							}));
							fieldContent.CloseComponent();
							fieldContent.AddMarkupContent(199, "\r\n    ");
							fieldContent.OpenComponent<FieldBody>(200);
							fieldContent.AddAttribute(201, "Padding", Padding.Is2.FromRight);
							fieldContent.AddAttribute(202, "ChildContent", (RenderFragment)(fieldBody =>
							{
								// The error delay has a lower bound of 1 and no practical upper
								// bound. It is saved into ErrorTimeout.
								fieldBody.OpenComponent<NumericEdit<int>>(203);
								fieldBody.AddAttribute(204, "Style", "width: 8rem;");
								fieldBody.AddAttribute(205, "Min", 1);
								fieldBody.AddAttribute(206, "Max", int.MaxValue);
								fieldBody.AddAttribute(207, "Value", errorDelay);
								fieldBody.AddAttribute(208, "ValueChanged", EventCallback.Factory.Create<int>(this, value =>
								{
									errorDelay = value;
									StateHasChanged();
								}));
								fieldBody.CloseComponent();
							}));
							fieldContent.CloseComponent();
						}));
						body.CloseComponent();

						// Bonding, discovery, the address overview, bonded-node and HWPID loading
						// and unbonding appear only while the shared settings have ServiceMode on.
						if (controlPanel.Settings.ServiceMode)
						{
							body.OpenComponent<Divider>(209);
							body.CloseComponent();
							body.AddMarkupContent(210, "\r\n    ");
							body.OpenComponent<Button>(211);
							// The button is disabled once the node count reaches the per-type
							// limit in CanBond. For example, a PushButton gateway with 10 nodes
							// cannot bond more.
							body.AddAttribute(212, "Disabled", !CanBond());
							body.AddAttribute(213, "Margin", Margin.Is1.FromRight.Is1.FromBottom);
							body.AddAttribute(214, "Padding", Padding.Is2.FromLeft.Is2.FromRight);
							body.AddAttribute(215, "Color", Color.Primary);
							body.AddAttribute(216, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ShowBondNodeModal));
							body.AddAttribute(217, "ChildContent", (RenderFragment)(buttonContent =>
							{
								buttonContent.AddMarkupContent(218, "Nabondovat prvek tlačítkem");
							}));
							body.CloseComponent();
							body.AddMarkupContent(219, "\r\n    ");
							body.OpenComponent<Button>(220);
							body.AddAttribute(221, "Disabled", true);
							body.AddAttribute(222, "Margin", Margin.Is1.FromRight.Is1.FromBottom);
							body.AddAttribute(223, "Padding", Padding.Is2.FromLeft.Is2.FromRight);
							body.AddAttribute(224, "Color", Color.Primary);
							body.AddAttribute(225, "ChildContent", (RenderFragment)(buttonContent =>
							{
								buttonContent.AddMarkupContent(226, "Nabondovat prvek klíčem");
							}));
							body.CloseComponent();
							body.AddMarkupContent(227, "\r\n    ");
							body.OpenComponent<Button>(228);
							body.AddAttribute(229, "Margin", Margin.Is1.FromRight.Is1.FromBottom);
							body.AddAttribute(230, "Padding", Padding.Is2.FromLeft.Is2.FromRight);
							body.AddAttribute(231, "Color", Color.Primary);
							// Starts discovery and shows the loader. It is not disabled by
							// BlockGatewaysCommunication, unlike the buttons in the lower section.
							body.AddAttribute(232, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DiscoveryNetwork));
							body.AddAttribute(233, "ChildContent", (RenderFragment)(buttonContent =>
							{
								buttonContent.AddMarkupContent(234, "Vytvoření mesh sítě");
							}));
							body.CloseComponent();
							body.AddMarkupContent(235, "\r\n    ");
							body.OpenComponent<Divider>(236);
							body.CloseComponent();
							body.AddMarkupContent(237, "\r\n    ");
							body.OpenComponent<Button>(238);
							body.AddAttribute(239, "Color", Color.Primary);
							// modalAddresses is set by the reference capture when the modal
							// renders, so this click works once the component has rendered at
							// least once.
							body.AddAttribute(240, "Clicked", EventCallback.Factory.Create(this, () => modalAddresses.Show()));
							body.AddAttribute(241, "ChildContent", (RenderFragment)(buttonContent =>
							{
								buttonContent.AddMarkupContent(242, "Přehled adres");
							}));
							body.CloseComponent();
							// Reading the bonded nodes and their HWPIDs from the gateway.
							body.OpenComponent<Button>(1100);
							body.AddAttribute(1101, "Color", Color.Primary);
							body.AddAttribute(1102, "Clicked", EventCallback.Factory.Create(this, LoadBondedNodes));
							body.AddAttribute(1103, "ChildContent", (RenderFragment)(buttonContent => buttonContent.AddContent(1104, "Načíst nabondované prvky")));
							body.CloseComponent();
							body.OpenComponent<Button>(1105);
							body.AddAttribute(1106, "Color", Color.Primary);
							body.AddAttribute(1107, "Clicked", EventCallback.Factory.Create(this, LoadHWPIDNodes));
							body.AddAttribute(1108, "ChildContent", (RenderFragment)(buttonContent => buttonContent.AddContent(1109, "Načíst HWPID")));
							body.CloseComponent();
							body.AddMarkupContent(243, "\r\n    ");
							body.OpenComponent<Button>(244);
							body.AddAttribute(245, "Color", Color.Danger);
							body.AddAttribute(246, "Clicked", EventCallback.Factory.Create(this, () =>
							{
								// Resets the shared address field to 1 before opening, so the
								// unbond modal never opens on an address left over from another
								// modal.
								modalNumber = 1;
								modalUnbondNode.Show();
							}));
							body.AddAttribute(247, "ChildContent", (RenderFragment)(buttonContent =>
							{
								buttonContent.AddContent(248, "Odbondovat prvek");
							}));
							body.CloseComponent();
							body.AddMarkupContent(249, "\r\n    ");
							// Only users in the SA role see the gateway-only unbond button. The
							// modal it opens is wrapped in the same role check further down, so
							// its reference exists whenever this button can be clicked.
							body.OpenComponent<AuthorizeView>(250);
							body.AddAttribute(251, "Roles", "SA");
							body.AddAttribute(252, "Authorized", (RenderFragment<AuthenticationState>)(context => viewContent =>
							{
								viewContent.OpenComponent<Button>(253);
								viewContent.AddAttribute(254, "Color", Color.Danger);
								viewContent.AddAttribute(255, "Clicked", EventCallback.Factory.Create(this, () =>
								{
									modalNumber = 1;
									modalUnbondNodeGW.Show();
								}));
								viewContent.AddAttribute(256, "ChildContent", (RenderFragment)(buttonContent =>
								{
									buttonContent.AddMarkupContent(257, "Odbondovat prvek jen z brány");
								}));
								viewContent.CloseComponent();
							}));
							body.CloseComponent();
						}

						body.OpenComponent<Divider>(258);
						body.CloseComponent();
						// The lux-reading button exists only on Luxmeter gateways and is disabled
						// while gateway communication is blocked.
						if (GatewayObject.Type == GatewayType.Luxmeter)
						{
							body.OpenComponent<Button>(259);
							body.AddAttribute(260, "Disabled", controlPanel.Settings.BlockGatewaysCommunication);
							body.AddAttribute(261, "Margin", Margin.Is1.FromRight.Is1.FromBottom);
							body.AddAttribute(262, "Color", Color.Warning);
							body.AddAttribute(263, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GetLuxValues));
							body.AddAttribute(264, "ChildContent", (RenderFragment)(buttonContent =>
							{
								buttonContent.AddMarkupContent(265, "Načti hodnoty luxmetrů");
							}));
							body.CloseComponent();
						}
						body.OpenComponent<Button>(266);
						body.AddAttribute(267, "Disabled", controlPanel.Settings.BlockGatewaysCommunication);
						body.AddAttribute(268, "Margin", Margin.Is1.FromRight.Is1.FromBottom);
						body.AddAttribute(269, "Color", Color.Danger);
						body.AddAttribute(270, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => modalDeleteGateway.Show()));
						body.AddAttribute(271, "ChildContent", (RenderFragment)(buttonContent =>
						{
							buttonContent.AddMarkupContent(272, "Odstranit bránu");
						}));
						body.CloseComponent();
						body.AddMarkupContent(273, "\r\n   ");
						// Bulk rename only renames nodes in memory and saves them. Unlike its
						// neighbours, it is not disabled by BlockGatewaysCommunication.
						body.OpenComponent<Button>(274);
						body.AddAttribute(275, "Margin", Margin.Is1.FromRight.Is1.FromBottom);
						body.AddAttribute(276, "Color", Color.Primary);
						body.AddAttribute(277, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => modalBulkRename.Show()));
						body.AddAttribute(278, "ChildContent", (RenderFragment)(buttonContent =>
						{
							buttonContent.AddMarkupContent(279, "Hromadné přejmenování prvků");
						}));
						body.CloseComponent();
						body.AddMarkupContent(280, "\r\n   ");
						body.OpenComponent<Button>(281);
						body.AddAttribute(282, "Disabled", controlPanel.Settings.BlockGatewaysCommunication);
						body.AddAttribute(283, "Margin", Margin.Is1.FromRight.Is1.FromBottom);
						body.AddAttribute(284, "Color", Color.Primary);
						body.AddAttribute(285, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Backup));
						body.AddAttribute(286, "ChildContent", (RenderFragment)(buttonContent =>
						{
							buttonContent.AddMarkupContent(287, "Zálohovat");
						}));
						body.CloseComponent();
						body.AddMarkupContent(288, "\r\n   ");
						body.OpenComponent<Button>(289);
						body.AddAttribute(290, "Disabled", controlPanel.Settings.BlockGatewaysCommunication);
						body.AddAttribute(291, "Margin", Margin.Is1.FromRight.Is1.FromBottom);
						body.AddAttribute(292, "Color", Color.Warning);
						body.AddAttribute(293, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Restore));
						body.AddAttribute(294, "ChildContent", (RenderFragment)(buttonContent =>
						{
							buttonContent.AddContent(295, "Obnovit");
						}));
						body.CloseComponent();
						body.AddMarkupContent(296, "\r\n   ");
						body.OpenComponent<Divider>(297);
						body.CloseComponent();
						body.AddMarkupContent(298, "\r\n   ");
						body.OpenComponent<Heading>(299);
						body.AddAttribute(300, "Size", HeadingSize.Is4);
						body.AddAttribute(301, "ChildContent", (RenderFragment)(headingContent =>
						{
							headingContent.AddMarkupContent(302, "\r\n    Ověření stavu\r\n   ");
						}));
						body.CloseComponent();
						body.AddMarkupContent(303, "\r\n   ");
						body.OpenComponent<Button>(304);
						body.AddAttribute(305, "Disabled", controlPanel.Settings.BlockGatewaysCommunication);
						body.AddAttribute(306, "Margin", Margin.Is1.FromRight.Is1.FromBottom);
						body.AddAttribute(307, "Padding", Padding.Is2.FromLeft.Is2.FromRight);
						body.AddAttribute(308, "Color", Color.Success);
						body.AddAttribute(309, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, PingGateway));
						body.AddAttribute(310, "ChildContent", (RenderFragment)(buttonContent =>
						{
							buttonContent.AddMarkupContent(311, "Brány");
						}));
						body.CloseComponent();
						body.AddMarkupContent(312, "\r\n   ");
						body.OpenComponent<Button>(313);
						body.AddAttribute(314, "Disabled", controlPanel.Settings.BlockGatewaysCommunication);
						body.AddAttribute(315, "Margin", Margin.Is1.FromRight.Is1.FromBottom);
						body.AddAttribute(316, "Padding", Padding.Is2.FromLeft.Is2.FromRight);
						body.AddAttribute(317, "Color", Color.Success);
						body.AddAttribute(318, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, PingNodes));
						body.AddAttribute(319, "ChildContent", (RenderFragment)(buttonContent =>
						{
							buttonContent.AddMarkupContent(320, "Prvků");
						}));
						body.CloseComponent();
						body.AddMarkupContent(321, "\r\n   ");
						body.OpenComponent<Divider>(322);
						body.CloseComponent();
						body.AddMarkupContent(323, "\r\n   ");
						body.OpenComponent<Heading>(324);
						body.AddAttribute(325, "Size", HeadingSize.Is4);
						body.AddAttribute(326, "ChildContent", (RenderFragment)(headingContent =>
						{
							headingContent.AddMarkupContent(327, "\r\n    Prvky\r\n   ");
						}));
						body.CloseComponent();
						body.AddMarkupContent(328, "\r\n   ");
						// Hands the gateway's live Nodes list to NodeList. Adding or removing
						// nodes shows up when this component re-renders on NodeAdded or
						// NodeRemoved.
						body.OpenComponent<Ralrorex.GUI.Panels.Nodes.NodeList>(329);
						body.AddAttribute(330, "Context", Ralrorex.GUI.Panels.Nodes.NodeContext.Gateway);
						body.AddAttribute(331, "Nodes", GatewayObject.Nodes);
						body.CloseComponent();
						// A grey overlay over the card body with a spinner and loaderText. It
						// stays until one of the gateway event handlers sets showLoader to false;
						// nothing else in this component clears it.
						if (showLoader)
						{
							body.OpenElement(332, "div");
							body.AddAttribute(333, "style", "position:absolute; display:flex; justify-content:center; top:0px; bottom:0px; left:0px; right:0px; background-color:lightgray; opacity:80%;");
							body.OpenElement(334, "div");
							body.AddAttribute(335, "style", "display:flex; flex-wrap:wrap; justify-content:center; align-self:flex-start; margin-top:150px;");
							body.AddMarkupContent(336, "<div class=\"loader-gateway\"></div>\r\n      <div style=\"flex-basis:100%;\"></div>\r\n      ");
							body.OpenElement(337, "div");
							body.AddAttribute(338, "style", "color:black;");
							body.AddContent(339, loaderText);
							body.CloseElement();
							body.CloseElement();
							body.CloseElement();
						}
					}));
					collapseContent.CloseComponent();
				}));
				accordionContent.CloseComponent();
			}));
			builder.CloseComponent();
			builder.AddMarkupContent(340, "\r\n\r\n");

			// Delete confirmation. Its confirm button calls DeleteGateway, and its cancel button
			// only hides it.
			builder.OpenComponent<Modal>(341);
			builder.AddAttribute(342, "ChildContent", (RenderFragment)(modal =>
			{
				modal.OpenComponent<ModalBackdrop>(343);
				modal.CloseComponent();
				modal.AddMarkupContent(344, "\r\n ");
				modal.OpenComponent<ModalContent>(345);
				modal.AddAttribute(346, "IsCentered", true);
				modal.AddAttribute(347, "ChildContent", (RenderFragment)(content =>
				{
					content.OpenComponent<ModalHeader>(348);
					content.AddAttribute(349, "ChildContent", (RenderFragment)(header =>
					{
						header.OpenComponent<ModalTitle>(350);
						header.AddAttribute(351, "Style", "color:red;");
						header.AddAttribute(352, "ChildContent", (RenderFragment)(title =>
						{
							title.AddMarkupContent(353, "Odstranění brány");
						}));
						header.CloseComponent();
					}));
					content.CloseComponent();
					content.AddMarkupContent(354, "\r\n  ");
					content.OpenComponent<ModalBody>(355);
					content.AddAttribute(356, "ChildContent", (RenderFragment)(modalBody =>
					{
						modalBody.OpenComponent<Text>(357);
						modalBody.AddAttribute(358, "Color", TextColor.Danger);
						modalBody.AddAttribute(359, "ChildContent", (RenderFragment)(textContent =>
						{
							textContent.AddMarkupContent(360, "Opravdu chcete odstranit tuto bránu?");
						}));
						modalBody.CloseComponent();
						modalBody.AddMarkupContent(361, "\r\n   ");
						modalBody.OpenComponent<Text>(362);
						modalBody.AddAttribute(363, "Color", TextColor.Danger);
						modalBody.AddAttribute(364, "Weight", TextWeight.Bold);
						modalBody.AddAttribute(365, "ChildContent", (RenderFragment)(textContent =>
						{
							textContent.AddMarkupContent(366, "Automaticky dojde i k odstranění všech prvků této brány!!!");
						}));
						modalBody.CloseComponent();
						modalBody.AddMarkupContent(367, "\r\n   ");
						modalBody.OpenComponent<Text>(368);
						modalBody.AddAttribute(369, "Color", TextColor.Danger);
						modalBody.AddAttribute(370, "Weight", TextWeight.Bold);
						modalBody.AddAttribute(371, "ChildContent", (RenderFragment)(textContent =>
						{
							textContent.AddMarkupContent(372, "Prvky budou odstraněny i ze všech skupin a rozložení!!!");
						}));
						modalBody.CloseComponent();
					}));
					content.CloseComponent();
					content.AddMarkupContent(373, "\r\n  ");
					content.OpenComponent<ModalFooter>(374);
					content.AddAttribute(375, "ChildContent", (RenderFragment)(footer =>
					{
						footer.OpenComponent<Button>(376);
						footer.AddAttribute(377, "Color", Color.Danger);
						footer.AddAttribute(378, "Clicked", EventCallback.Factory.Create(this, DeleteGateway));
						footer.AddAttribute(379, "ChildContent", (RenderFragment)(buttonContent =>
						{
							buttonContent.AddContent(380, "Odstranit");
						}));
						footer.CloseComponent();
						footer.AddMarkupContent(381, "\r\n   ");
						footer.OpenComponent<Button>(382);
						footer.AddAttribute(383, "Color", Color.Secondary);
						footer.AddAttribute(384, "Clicked", EventCallback.Factory.Create(this, () => modalDeleteGateway.Hide()));
						footer.AddAttribute(385, "ChildContent", (RenderFragment)(buttonContent =>
						{
							buttonContent.AddContent(386, "Storno");
						}));
						footer.CloseComponent();
					}));
					content.CloseComponent();
				}));
				modal.CloseComponent();
			}));
			// Stores the rendered Modal in the field so that button handlers can call Show and
			// Hide. The field stays null until the first render.
			builder.AddComponentReferenceCapture(387, value => modalDeleteGateway = (Modal)value);
			builder.CloseComponent();
			builder.AddMarkupContent(388, "\r\n\r\n");

			builder.OpenComponent<Modal>(389);
			builder.AddAttribute(390, "Style", "color:black;");
			builder.AddAttribute(391, "ChildContent", (RenderFragment)(modal =>
			{
				modal.OpenComponent<ModalBackdrop>(392);
				modal.CloseComponent();
				modal.AddMarkupContent(393, "\r\n ");
				modal.OpenComponent<ModalContent>(394);
				modal.AddAttribute(395, "IsCentered", true);
				modal.AddAttribute(396, "ChildContent", (RenderFragment)(content =>
				{
					content.OpenComponent<ModalHeader>(397);
					content.AddAttribute(398, "ChildContent", (RenderFragment)(header =>
					{
						header.OpenComponent<ModalTitle>(399);
						header.AddAttribute(400, "ChildContent", (RenderFragment)(title =>
						{
							title.AddMarkupContent(401, "Hromadné přejmenování prvků");
						}));
						header.CloseComponent();
					}));
					content.CloseComponent();
					content.AddMarkupContent(402, "\r\n  ");
					content.OpenComponent<ModalBody>(403);
					content.AddAttribute(404, "ChildContent", (RenderFragment)(modalBody =>
					{
						modalBody.OpenComponent<Text>(405);
						modalBody.AddAttribute(406, "ChildContent", (RenderFragment)(textContent =>
						{
							textContent.AddMarkupContent(407, "Maska názvu");
						}));
						modalBody.CloseComponent();
						modalBody.AddMarkupContent(408, "\r\n   ");
						modalBody.OpenComponent<TextEdit>(409);
						modalBody.AddAttribute(410, "Style", "width:100%;");
						modalBody.AddAttribute(411, "Class", "gateway-input");
						modalBody.AddAttribute(412, "Placeholder", "Zadej masku");
						// The mask text is bound only through Text and TextChanged.
						// BulkRenameNodes reads bulkName when the rename button is clicked.
						modalBody.AddAttribute(413, "Text", bulkName);
						modalBody.AddAttribute(414, "TextChanged", EventCallback.Factory.Create<string>(this, value => bulkName = value));
						modalBody.CloseComponent();
						modalBody.AddMarkupContent(415, "\r\n   ");
						modalBody.OpenComponent<Text>(416);
						modalBody.AddAttribute(417, "ChildContent", (RenderFragment)(textContent =>
						{
							textContent.AddMarkupContent(418, "Možnosti masky:");
						}));
						modalBody.CloseComponent();
						modalBody.AddMarkupContent(419, "\r\n   ");
						modalBody.OpenComponent<Text>(420);
						modalBody.AddAttribute(421, "ChildContent", (RenderFragment)(textContent =>
						{
							textContent.AddMarkupContent(422, "<b>{NUM}</b> - adresa prvku");
						}));
						modalBody.CloseComponent();
						modalBody.AddMarkupContent(423, "\r\n   ");
						modalBody.OpenComponent<Text>(424);
						modalBody.AddAttribute(425, "ChildContent", (RenderFragment)(textContent =>
						{
							textContent.AddMarkupContent(426, "<b>{TYPE}</b> - zkratka typu prvku");
						}));
						modalBody.CloseComponent();
						modalBody.AddMarkupContent(427, "\r\n   ");
						modalBody.OpenComponent<Text>(428);
						modalBody.AddAttribute(429, "ChildContent", (RenderFragment)(textContent =>
						{
							// The help lists custom abbreviations in the order PowerSwitch,
							// Luxmeter, DaliBridge, Microrisc DaliBridge, PushButton, Unknown.
							// BulkRenameNodes reads the six parts in exactly that order.
							textContent.AddMarkupContent(430, "<b>{TYPE:PS|LUX|DALI|MDALI|PB|UNKN}</b> - vlastní zkratka typu prvku v pořadí VeltaVo PowerSwitch, VeltaVo Luxmeter, VeltaVo DaliBridge, Microrisc DaliBridge, VeltaVo PushButton, Unknown");
						}));
						modalBody.CloseComponent();
					}));
					content.CloseComponent();
					content.AddMarkupContent(431, "\r\n  ");
					content.OpenComponent<ModalFooter>(432);
					content.AddAttribute(433, "ChildContent", (RenderFragment)(footer =>
					{
						footer.OpenComponent<Button>(434);
						footer.AddAttribute(435, "Color", Color.Danger);
						footer.AddAttribute(436, "Clicked", EventCallback.Factory.Create(this, BulkRenameNodes));
						footer.AddAttribute(437, "ChildContent", (RenderFragment)(buttonContent =>
						{
							buttonContent.AddMarkupContent(438, "Přejmenovat");
						}));
						footer.CloseComponent();
						footer.AddMarkupContent(439, "\r\n   ");
						footer.OpenComponent<Button>(440);
						footer.AddAttribute(441, "Color", Color.Secondary);
						footer.AddAttribute(442, "Clicked", EventCallback.Factory.Create(this, () => modalBulkRename.Hide()));
						footer.AddAttribute(443, "ChildContent", (RenderFragment)(buttonContent =>
						{
							buttonContent.AddContent(444, "Storno");
						}));
						footer.CloseComponent();
					}));
					content.CloseComponent();
				}));
				modal.CloseComponent();
			}));
			builder.AddComponentReferenceCapture(445, value => modalBulkRename = (Modal)value);
			builder.CloseComponent();
			builder.AddMarkupContent(446, "\r\n\r\n");

			builder.OpenComponent<Modal>(447);
			builder.AddAttribute(448, "Style", "color:black;");
			builder.AddAttribute(449, "ChildContent", (RenderFragment)(modal =>
			{
				modal.OpenComponent<ModalBackdrop>(450);
				modal.CloseComponent();
				modal.AddMarkupContent(451, "\r\n ");
				modal.OpenComponent<ModalContent>(452);
				modal.AddAttribute(453, "IsCentered", true);
				modal.AddAttribute(454, "ChildContent", (RenderFragment)(content =>
				{
					content.OpenComponent<ModalHeader>(455);
					content.AddAttribute(456, "ChildContent", (RenderFragment)(header =>
					{
						header.OpenComponent<ModalTitle>(457);
						header.AddAttribute(458, "ChildContent", (RenderFragment)(title =>
						{
							title.AddMarkupContent(459, "Bondování prvku");
						}));
						header.CloseComponent();
					}));
					content.CloseComponent();
					content.AddMarkupContent(460, "\r\n  ");
					content.OpenComponent<ModalBody>(461);
					content.AddAttribute(462, "ChildContent", (RenderFragment)(modalBody =>
					{
						modalBody.OpenComponent<Field>(463);
						modalBody.AddAttribute(464, "ChildContent", (RenderFragment)(fieldContent =>
						{
							fieldContent.OpenComponent<FieldLabel>(465);
							fieldContent.AddAttribute(466, "Class", "gateway-label");
							fieldContent.AddAttribute(467, "ChildContent", (RenderFragment)(labelContent =>
							{
								labelContent.AddContent(468, "Adresa:");
							}));
							fieldContent.CloseComponent();
							fieldContent.AddMarkupContent(469, "\r\n    ");
							fieldContent.OpenComponent<FieldBody>(470);
							fieldContent.AddAttribute(471, "Padding", Padding.Is2.FromRight);
							fieldContent.AddAttribute(472, "ChildContent", (RenderFragment)(fieldBody =>
							{
								fieldBody.OpenComponent<NumericEdit<int>>(473);
								fieldBody.AddAttribute(474, "Min", 1);
								// The upper limit follows the gateway type. For example, it is 50
								// on a Luxmeter gateway and 10 on a PushButton gateway.
								fieldBody.AddAttribute(475, "Max", GetMaxAddress());
								fieldBody.AddAttribute(476, "Value", modalNumber);
								// Keeps the shared address at 1 or above whatever the input
								// reports. Address 0 appears as the gateway itself in the overview
								// grid.
								fieldBody.AddAttribute(477, "ValueChanged", EventCallback.Factory.Create<int>(this, value => modalNumber = Math.Max(1, value)));
								fieldBody.CloseComponent();
							}));
							fieldContent.CloseComponent();
						}));
						modalBody.CloseComponent();
					}));
					content.CloseComponent();
					content.AddMarkupContent(478, "\r\n  ");
					content.OpenComponent<ModalFooter>(479);
					content.AddAttribute(480, "ChildContent", (RenderFragment)(footer =>
					{
						footer.OpenComponent<Button>(481);
						footer.AddAttribute(482, "Color", Color.Success);
						footer.AddAttribute(483, "Clicked", EventCallback.Factory.Create(this, BondNode));
						footer.AddAttribute(484, "ChildContent", (RenderFragment)(buttonContent =>
						{
							buttonContent.AddContent(485, "Nabondovat");
						}));
						footer.CloseComponent();
						footer.AddMarkupContent(486, "\r\n   ");
						footer.OpenComponent<Button>(487);
						footer.AddAttribute(488, "Color", Color.Secondary);
						footer.AddAttribute(489, "Clicked", EventCallback.Factory.Create(this, () => modalBondNode.Hide()));
						footer.AddAttribute(490, "ChildContent", (RenderFragment)(buttonContent =>
						{
							buttonContent.AddContent(491, "Storno");
						}));
						footer.CloseComponent();
					}));
					content.CloseComponent();
				}));
				modal.CloseComponent();
			}));
			builder.AddComponentReferenceCapture(492, value => modalBondNode = (Modal)value);
			builder.CloseComponent();
			builder.AddMarkupContent(493, "\r\n\r\n");

			builder.OpenComponent<Modal>(494);
			builder.AddAttribute(495, "ChildContent", (RenderFragment)(modal =>
			{
				modal.OpenComponent<ModalBackdrop>(496);
				modal.CloseComponent();
				modal.AddMarkupContent(497, "\r\n ");
				modal.OpenComponent<ModalContent>(498);
				modal.AddAttribute(499, "IsCentered", true);
				modal.AddAttribute(500, "ChildContent", (RenderFragment)(content =>
				{
					content.OpenComponent<ModalHeader>(501);
					content.AddAttribute(502, "ChildContent", (RenderFragment)(header =>
					{
						header.OpenComponent<ModalTitle>(503);
						header.AddAttribute(504, "Style", "color:red;");
						header.AddAttribute(505, "ChildContent", (RenderFragment)(title =>
						{
							title.AddMarkupContent(506, "Odbondování prvku");
						}));
						header.CloseComponent();
					}));
					content.CloseComponent();
					content.AddMarkupContent(507, "\r\n  ");
					content.OpenComponent<ModalBody>(508);
					content.AddAttribute(509, "ChildContent", (RenderFragment)(modalBody =>
					{
						modalBody.OpenComponent<Field>(510);
						modalBody.AddAttribute(511, "ChildContent", (RenderFragment)(fieldContent =>
						{
							fieldContent.OpenComponent<FieldLabel>(512);
							fieldContent.AddAttribute(513, "Class", "gateway-label");
							fieldContent.AddAttribute(514, "Style", "color:black;");
							fieldContent.AddAttribute(515, "ChildContent", (RenderFragment)(labelContent =>
							{
								labelContent.AddContent(516, "Adresa:");
							}));
							fieldContent.CloseComponent();
							fieldContent.AddMarkupContent(517, "\r\n    ");
							fieldContent.OpenComponent<FieldBody>(518);
							fieldContent.AddAttribute(519, "Padding", Padding.Is2.FromRight);
							fieldContent.AddAttribute(520, "ChildContent", (RenderFragment)(fieldBody =>
							{
								fieldBody.OpenComponent<NumericEdit<int>>(521);
								fieldBody.AddAttribute(522, "Min", 1);
								fieldBody.AddAttribute(523, "Max", GetMaxAddress());
								fieldBody.AddAttribute(524, "Value", modalNumber);
								fieldBody.AddAttribute(525, "ValueChanged", EventCallback.Factory.Create<int>(this, value => modalNumber = Math.Max(1, value)));
								fieldBody.CloseComponent();
							}));
							fieldContent.CloseComponent();
						}));
						modalBody.CloseComponent();
						modalBody.AddMarkupContent(526, "\r\n   ");
						modalBody.OpenComponent<Text>(527);
						modalBody.AddAttribute(528, "Color", TextColor.Danger);
						modalBody.AddAttribute(529, "ChildContent", (RenderFragment)(textContent =>
						{
							textContent.AddContent(530, "Opravdu chcete odbondovat tento prvek?");
						}));
						modalBody.CloseComponent();
						modalBody.AddMarkupContent(531, "\r\n   ");
						modalBody.OpenComponent<Text>(532);
						modalBody.AddAttribute(533, "Color", TextColor.Danger);
						modalBody.AddAttribute(534, "Weight", TextWeight.Bold);
						modalBody.AddAttribute(535, "ChildContent", (RenderFragment)(textContent =>
						{
							textContent.AddMarkupContent(536, "Automaticky dojde i k odstranění všech výskytů tohoto prvku v systému!!!");
						}));
						modalBody.CloseComponent();
						modalBody.AddMarkupContent(537, "\r\n   ");
						modalBody.OpenComponent<Text>(538);
						modalBody.AddAttribute(539, "Color", TextColor.Danger);
						modalBody.AddAttribute(540, "Weight", TextWeight.Bold);
						modalBody.AddAttribute(541, "ChildContent", (RenderFragment)(textContent =>
						{
							textContent.AddMarkupContent(542, "Prvek bude odstraněn i ze všech skupin a rozložení!!!");
						}));
						modalBody.CloseComponent();
					}));
					content.CloseComponent();
					content.AddMarkupContent(543, "\r\n  ");
					content.OpenComponent<ModalFooter>(544);
					content.AddAttribute(545, "ChildContent", (RenderFragment)(footer =>
					{
						footer.OpenComponent<Button>(546);
						footer.AddAttribute(547, "Color", Color.Danger);
						footer.AddAttribute(548, "Clicked", EventCallback.Factory.Create(this, () => UnbondNode(false)));
						footer.AddAttribute(549, "ChildContent", (RenderFragment)(buttonContent =>
						{
							buttonContent.AddContent(550, "Odbondovat");
						}));
						footer.CloseComponent();
						footer.AddMarkupContent(551, "\r\n   ");
						footer.OpenComponent<Button>(552);
						footer.AddAttribute(553, "Color", Color.Secondary);
						footer.AddAttribute(554, "Clicked", EventCallback.Factory.Create(this, () => modalUnbondNode.Hide()));
						footer.AddAttribute(555, "ChildContent", (RenderFragment)(buttonContent =>
						{
							buttonContent.AddContent(556, "Storno");
						}));
						footer.CloseComponent();
					}));
					content.CloseComponent();
				}));
				modal.CloseComponent();
			}));
			builder.AddComponentReferenceCapture(557, value => modalUnbondNode = (Modal)value);
			builder.CloseComponent();
			builder.AddMarkupContent(558, "\r\n\r\n");

			// Non-SA users never get this modal rendered, so modalUnbondNodeGW stays null for
			// them. The button that shows it is behind the same role check.
			builder.OpenComponent<AuthorizeView>(559);
			builder.AddAttribute(560, "Roles", "SA");
			builder.AddAttribute(561, "Authorized", (RenderFragment<AuthenticationState>)(context => viewContent =>
			{
				viewContent.OpenComponent<Modal>(562);
				viewContent.AddAttribute(563, "ChildContent", (RenderFragment)(modal =>
				{
					modal.OpenComponent<ModalBackdrop>(564);
					modal.CloseComponent();
					modal.AddMarkupContent(565, "\r\n   ");
					modal.OpenComponent<ModalContent>(566);
					modal.AddAttribute(567, "IsCentered", true);
					modal.AddAttribute(568, "ChildContent", (RenderFragment)(content =>
					{
						content.OpenComponent<ModalHeader>(569);
						content.AddAttribute(570, "ChildContent", (RenderFragment)(header =>
						{
							header.OpenComponent<ModalTitle>(571);
							header.AddAttribute(572, "Style", "color:red;");
							header.AddAttribute(573, "ChildContent", (RenderFragment)(title =>
							{
								title.AddMarkupContent(574, "Odbondování prvku jen z brány");
							}));
							header.CloseComponent();
						}));
						content.CloseComponent();
						content.AddMarkupContent(575, "\r\n    ");
						content.OpenComponent<ModalBody>(576);
						content.AddAttribute(577, "ChildContent", (RenderFragment)(modalBody =>
						{
							modalBody.OpenComponent<Field>(578);
							modalBody.AddAttribute(579, "ChildContent", (RenderFragment)(fieldContent =>
							{
								fieldContent.OpenComponent<FieldLabel>(580);
								fieldContent.AddAttribute(581, "Class", "gateway-label");
								fieldContent.AddAttribute(582, "Style", "color:black;");
								fieldContent.AddAttribute(583, "ChildContent", (RenderFragment)(labelContent =>
								{
									labelContent.AddContent(584, "Adresa:");
								}));
								fieldContent.CloseComponent();
								fieldContent.AddMarkupContent(585, "\r\n      ");
								fieldContent.OpenComponent<FieldBody>(586);
								fieldContent.AddAttribute(587, "Padding", Padding.Is2.FromRight);
								fieldContent.AddAttribute(588, "ChildContent", (RenderFragment)(fieldBody =>
								{
									fieldBody.OpenComponent<NumericEdit<int>>(589);
									fieldBody.AddAttribute(590, "Min", 1);
									fieldBody.AddAttribute(591, "Max", GetMaxAddress());
									fieldBody.AddAttribute(592, "Value", modalNumber);
									fieldBody.AddAttribute(593, "ValueChanged", EventCallback.Factory.Create<int>(this, value => modalNumber = Math.Max(1, value)));
									fieldBody.CloseComponent();
								}));
								fieldContent.CloseComponent();
							}));
							modalBody.CloseComponent();
							modalBody.AddMarkupContent(594, "\r\n     ");
							modalBody.OpenComponent<Text>(595);
							modalBody.AddAttribute(596, "Color", TextColor.Danger);
							modalBody.AddAttribute(597, "Style", "font-size:2rem;");
							modalBody.AddAttribute(598, "ChildContent", (RenderFragment)(textContent =>
							{
								textContent.AddContent(599, "!!! POZOR !!!");
							}));
							modalBody.CloseComponent();
							modalBody.AddMarkupContent(600, "\r\n     ");
							modalBody.OpenComponent<Text>(601);
							modalBody.AddAttribute(602, "Color", TextColor.Danger);
							modalBody.AddAttribute(603, "Style", "font-size:1.5rem;");
							modalBody.AddAttribute(604, "ChildContent", (RenderFragment)(textContent =>
							{
								textContent.AddMarkupContent(605, "Dojde k odstranění informace o bondování POUZE Z BRÁNY");
							}));
							modalBody.CloseComponent();
							modalBody.AddMarkupContent(606, "\r\n     ");
							modalBody.OpenComponent<Text>(607);
							modalBody.AddAttribute(608, "Color", TextColor.Danger);
							modalBody.AddAttribute(609, "ChildContent", (RenderFragment)(textContent =>
							{
								textContent.AddContent(610, "Opravdu chcete odbondovat tento prvek?");
							}));
							modalBody.CloseComponent();
							modalBody.AddMarkupContent(611, "\r\n     ");
							modalBody.OpenComponent<Text>(612);
							modalBody.AddAttribute(613, "Color", TextColor.Danger);
							modalBody.AddAttribute(614, "Weight", TextWeight.Bold);
							modalBody.AddAttribute(615, "ChildContent", (RenderFragment)(textContent =>
							{
								textContent.AddMarkupContent(616, "Automaticky dojde i k odstranění všech výskytů tohoto prvku v systému!!!");
							}));
							modalBody.CloseComponent();
							modalBody.AddMarkupContent(617, "\r\n     ");
							modalBody.OpenComponent<Text>(618);
							modalBody.AddAttribute(619, "Color", TextColor.Danger);
							modalBody.AddAttribute(620, "Weight", TextWeight.Bold);
							modalBody.AddAttribute(621, "ChildContent", (RenderFragment)(textContent =>
							{
								textContent.AddMarkupContent(622, "Prvek bude odstraněn i ze všech skupin a rozložení!!!");
							}));
							modalBody.CloseComponent();
						}));
						content.CloseComponent();
						content.AddMarkupContent(623, "\r\n    ");
						content.OpenComponent<ModalFooter>(624);
						content.AddAttribute(625, "ChildContent", (RenderFragment)(footer =>
						{
							footer.OpenComponent<Button>(626);
							footer.AddAttribute(627, "Color", Color.Danger);
							footer.AddAttribute(628, "Clicked", EventCallback.Factory.Create(this, () => UnbondNode(true)));
							footer.AddAttribute(629, "ChildContent", (RenderFragment)(buttonContent =>
							{
								buttonContent.AddContent(630, "Odbondovat");
							}));
							footer.CloseComponent();
							footer.AddMarkupContent(631, "\r\n     ");
							footer.OpenComponent<Button>(632);
							footer.AddAttribute(633, "Color", Color.Secondary);
							footer.AddAttribute(634, "Clicked", EventCallback.Factory.Create(this, () => modalUnbondNodeGW.Hide()));
							footer.AddAttribute(635, "ChildContent", (RenderFragment)(buttonContent =>
							{
								buttonContent.AddContent(636, "Storno");
							}));
							footer.CloseComponent();
						}));
						content.CloseComponent();
					}));
					modal.CloseComponent();
				}));
				// The capture sits inside the authorized fragment, so the field is assigned only
				// when that fragment renders.
				viewContent.AddComponentReferenceCapture(637, value => modalUnbondNodeGW = (Modal)value);
				viewContent.CloseComponent();
			}));
			builder.CloseComponent();
			builder.AddMarkupContent(638, "\r\n\r\n\r\n");

			builder.OpenComponent<Modal>(639);
			builder.AddAttribute(640, "ChildContent", (RenderFragment)(modal =>
			{
				modal.OpenComponent<ModalBackdrop>(641);
				modal.CloseComponent();
				modal.AddMarkupContent(642, "\r\n ");
				modal.OpenComponent<ModalContent>(643);
				modal.AddAttribute(644, "IsCentered", true);
				modal.AddAttribute(645, "Style", "color:black;");
				modal.AddAttribute(646, "ChildContent", (RenderFragment)(content =>
				{
					content.OpenComponent<ModalHeader>(647);
					content.AddAttribute(648, "ChildContent", (RenderFragment)(header =>
					{
						header.OpenComponent<ModalTitle>(649);
						header.AddAttribute(650, "ChildContent", (RenderFragment)(title =>
						{
							title.AddMarkupContent(651, "Přehled adres");
						}));
						header.CloseComponent();
					}));
					content.CloseComponent();
					content.AddMarkupContent(652, "\r\n  ");
					content.OpenComponent<ModalBody>(653);
					content.AddAttribute(654, "ChildContent", (RenderFragment)(modalBody =>
					{
						// The legend explains the five cell icons used in the grid below: gateway,
						// free, disconnected node, connected node, and bonded-but-unknown address.
						modalBody.AddMarkupContent(655, "<div style=\"\r\n    display: grid;\r\n    grid-template-columns: repeat(2, 1fr);\r\n    \"><div><i class=\"fas fa-home\" style=\"color:dodgerblue;\"></i> adresa brány</div>\r\n    <div><i class=\"fas fa-times\" style=\"color:red;\"></i> volná adresa</div>\r\n    <div><i class=\"fas fa-check\" style=\"color:orangered;\"></i> nepřipojený prvek</div>\r\n    <div><i class=\"fas fa-check\" style=\"color:forestgreen;\"></i> připojený prvek</div>\r\n    <div style=\"grid-column:1 / span 2;\"><i class=\"fas fa-exclamation-circle\" style=\"color:red;\"></i> nabondovaný prvek mimo Ralrorex</div></div>\r\n   ");
						modalBody.OpenComponent<Divider>(656);
						modalBody.CloseComponent();
						modalBody.AddMarkupContent(657, "\r\n   ");
						modalBody.OpenElement(658, "div");
						modalBody.AddAttribute(659, "style", "\r\n    display: grid;\r\n    grid-template-columns: repeat(11, 1fr);\r\n    justify-items: center;\r\n    ");
						modalBody.AddMarkupContent(660, "<div>&nbsp;</div>");
						// The grid has 11 columns: a blank corner cell, then the digits 0 to 9 as
						// column headers, so each later row is a tens label followed by up to ten
						// cells.
						for (int column = 0; column < 10; column++)
						{
							modalBody.OpenElement(661, "div");
							modalBody.AddAttribute(662, "style", "font-weight:bold;");
							modalBody.AddContent(663, column);
							modalBody.CloseElement();
						}
						// Rows stop once their first address would pass GetMaxAddress. For 100 the
						// rows are 0 to 10, and row 10 holds only address 100. For 50 the rows are
						// 0 to 5. For 0 only row 0 with address 0 is drawn.
						for (int row = 0; row < 11 && row * 10 <= GetMaxAddress(); row++)
						{
							modalBody.OpenElement(664, "div");
							modalBody.AddAttribute(665, "style", "font-weight:bold;");
							// The "00" format pads single-digit tens. 0 shows as "00", 50 as "50"
							// and 100 as "100".
							modalBody.AddContent(666, (row * 10).ToString("00"));
							modalBody.CloseElement();
							// Stops the last row at the maximum address. For example, with a
							// maximum of 10, row 1 draws only address 10.
							for (int column = 0; column < 10 && row * 10 + column <= GetMaxAddress(); column++)
							{
								int address = row * 10 + column;
								// Looks up the node bonded at this address with a linear search,
								// which runs once per cell on each render of the modal.
								Node node = GatewayObject.Nodes.Find(n => n.Number == address);
								// Address 0 always draws the gateway icon, whether or not a node
								// claims it.
								if (address == 0)
								{
									modalBody.AddMarkupContent(667, "<div><i class=\"fas fa-home\" style=\"color:dodgerblue;\"></i></div>");
								}
								else if (node == null)
								{
									// BondBitmap may be null, in which case every address without
									// a known node shows as free. When it is set, it must cover
									// indexes up to GetMaxAddress, because the indexer below is
									// used for every drawn address.
									if (GatewayObject.BondBitmap != null)
									{
										// A set bit with no matching node marks an address bonded
										// in the gateway but absent from Nodes.
										if (GatewayObject.BondBitmap[address])
										{
											modalBody.AddMarkupContent(668, "<div><i class=\"fas fa-exclamation-circle\" style=\"color:red;\"></i></div>");
										}
										else
										{
											modalBody.AddMarkupContent(669, "<div><i class=\"fas fa-times\" style=\"color:red;\"></i></div>");
										}
									}
									else
									{
										modalBody.AddMarkupContent(670, "<div><i class=\"fas fa-times\" style=\"color:red;\"></i></div>");
									}
								}
								else if (node.Connected)
								{
									modalBody.AddMarkupContent(671, "<div><i class=\"fas fa-check\" style=\"color:forestgreen;\"></i></div>");
								}
								else
								{
									modalBody.AddMarkupContent(672, "<div><i class=\"fas fa-check\" style=\"color:orangered;\"></i></div>");
								}
							}
						}
						modalBody.CloseElement();
					}));
					content.CloseComponent();
					content.AddMarkupContent(673, "\r\n  ");
					content.OpenComponent<ModalFooter>(674);
					content.AddAttribute(675, "ChildContent", (RenderFragment)(footer =>
					{
						footer.OpenComponent<Button>(676);
						footer.AddAttribute(677, "Color", Color.Secondary);
						footer.AddAttribute(678, "Clicked", EventCallback.Factory.Create(this, () => modalAddresses.Hide()));
						footer.AddAttribute(679, "ChildContent", (RenderFragment)(buttonContent =>
						{
							buttonContent.AddMarkupContent(680, "Zavřít");
						}));
						footer.CloseComponent();
					}));
					content.CloseComponent();
				}));
				modal.CloseComponent();
			}));
			builder.AddComponentReferenceCapture(681, value => modalAddresses = (Modal)value);
			builder.CloseComponent();
		}

		#endregion [ Layout ]

		#region [ Private properties ]
		private bool needSave = false;
		/// <summary>
		/// Edit buffers for the form. They hold the typed values until Save copies them into the
		/// gateway, or until Cancel or a gateway property change overwrites them.
		/// </summary>
		private string name = "";
		private bool nameToSave = false;
		private string ip = "";
		private bool ipToSave = false;
		private bool loadingNodes = false;
		private bool typToSave = false;
		private int type = 0;
		private int connectionTimeout = 0;
		private int refreshtimeout = 0;
		private int errorDelay = 0;
		/// <summary>
		/// Controls the overlay in the card body. loaderText is the caption shown under the
		/// spinner.
		/// </summary>
		private bool showLoader = false;
		private string loaderText = "";
		/// <summary>
		/// True only while Save runs. It stops Gateway_PropertyChanged from resetting the buffers
		/// while Save is writing them into the gateway one by one.
		/// </summary>
		private bool savingInProgress = false;
		private int channel = 0;
		/// <summary>
		/// Modal references filled by AddComponentReferenceCapture during rendering. They are null
		/// until the first render.
		/// </summary>
		private Modal modalDeleteGateway;
		private Modal modalBulkRename;
		private Modal modalBondNode;
		private Modal modalUnbondNode;
		private Modal modalUnbondNodeGW;
		private Modal modalAddresses;
		/// <summary>
		/// The address shared by the bond, unbond and gateway-only unbond modals. Whichever modal
		/// is confirmed uses its current value.
		/// </summary>
		private int modalNumber = 0;
		/// <summary>
		/// The node type for a new bond, chosen in ShowBondNodeModal from the gateway type.
		/// </summary>
		private NodeType modalNodeType = NodeType.UNKNOWN;
		/// <summary>
		/// Backing field of Visibility. Writing it directly does not call OnShow.
		/// </summary>
		private bool visibility = false;
		#endregion [ Private properties ]

		#region [ Private actions ]
		/// <summary>
		/// The node count must stay below a per-type limit. The limit is 100 for Mixed, PowerSwitch
		/// and DaliBridge, 50 for Luxmeter and 10 for PushButton. Any other type returns false, so
		/// the bond button stays disabled.
		/// </summary>
		private bool CanBond()
		{
			switch (GatewayObject.Type)
			{
				case GatewayType.Mixed:
					return GatewayObject.Nodes.Count < 100;
				case GatewayType.PowerSwitch:
					return GatewayObject.Nodes.Count < 100;
				case GatewayType.Luxmeter:
					return GatewayObject.Nodes.Count < 50;
				case GatewayType.DaliBridge:
					return GatewayObject.Nodes.Count < 100;
				case GatewayType.PushButton:
					return GatewayObject.Nodes.Count < 10;
				default:
					return false;
			}
		}
		/// <summary>
		/// Notifies the start, then asks ControlPanel to unbond the address in modalNumber. With
		/// gwOnly true it uses the gateway-only variant and hides that modal; otherwise it uses the
		/// full unbond and hides the ordinary modal. The result arrives later through the unbond
		/// event handlers.
		/// </summary>
		private void UnbondNode(bool gwOnly)
		{
			notificationState.AddNotification($"Zahájeno odbondování z adresy {modalNumber}", NotificationStyle.Info, 2000);
			if (gwOnly)
			{
				controlPanel.UnbondAddressGatewayOnly(GatewayObject, modalNumber);
				modalUnbondNodeGW.Hide();
			}
			else
			{
				controlPanel.UnbondAddress(GatewayObject, modalNumber);
				modalUnbondNode.Hide();
			}
		}
		/// <summary>
		/// Highest selectable node address per gateway type. It gives the Max of the three address
		/// inputs and limits the overview grid. Any other type gives 0, so only address 0 is drawn
		/// and the inputs' maximum falls below their minimum of 1.
		/// </summary>
		private int GetMaxAddress()
		{
			switch (GatewayObject.Type)
			{
				case GatewayType.Mixed:
					return 100;
				case GatewayType.PowerSwitch:
					return 100;
				case GatewayType.Luxmeter:
					return 50;
				case GatewayType.DaliBridge:
					return 100;
				case GatewayType.PushButton:
					return 10;
				default:
					return 0;
			}
		}
		private void NodeTypeChanged(NodeType value)
		{
			modalNodeType = value;
		}
		/// <summary>
		/// Shows the loader, then starts discovery. The callback targets this, so the overlay
		/// renders after this returns; Gateway_DiscoveryFinished hides it.
		/// </summary>
		private void DiscoveryNetwork()
		{
			loaderText = "Probíhá DISCOVERY ...";
			showLoader = true;
			controlPanel.DiscoveryNetwork(GatewayObject);
		}
		/// <summary>
		/// Pre-fills the bond dialog with the gateway's lowest free address and a node type
		/// matching the gateway type, then opens it.
		/// </summary>
		private void ShowBondNodeModal()
		{
			modalNumber = GatewayObject.GetLowestFreeAddress();
			switch (GatewayObject.Type)
			{
				case GatewayType.Mixed:
					// A Mixed gateway defaults to a Microrisc DaliBridge node. An unlisted gateway
					// type leaves modalNodeType as it was.
					modalNodeType = NodeType.Microrisc_DaliBridge;
					break;
				case GatewayType.Luxmeter:
					modalNodeType = NodeType.Ralrorex_Luxmeter;
					break;
				case GatewayType.DaliBridge:
					modalNodeType = NodeType.Ralrorex_DaliBridge;
					break;
				case GatewayType.PushButton:
					modalNodeType = NodeType.Ralrorex_PushButton;
					break;
				case GatewayType.PowerSwitch:
					modalNodeType = NodeType.Ralrorex_PowerSwitch;
					break;
			}
			modalBondNode.Show();
		}
		/// <summary>
		/// Creates the node locally with a placeholder name from the chosen address and type, then
		/// shows a waiting message and hands the node to ControlPanel. The loader stays until
		/// Gateway_NodeBonded reports the result.
		/// </summary>
		private void BondNode()
		{
			Node node = new($"Neznámý prvek {modalNumber}", modalNodeType, modalNumber, GatewayObject);
			loaderText = "Čekám na stisk bondovacího tlačítka na prvku ...";
			showLoader = true;
			controlPanel.BondNode(node);
			modalBondNode.Hide();
		}
		/// <summary>
		/// Clears a name that still contains the default new-gateway text, so the user types into
		/// an empty field, and marks the name as edited.
		/// </summary>
		private void NameFocused()
		{
			if (this.name.Contains("Nová brána"))
			{
				name = "";
				nameToSave = true;
			}
		}
		/// <summary>
		/// Shows the loader and requests a render before the backup call, then calls
		/// ControlPanel.Backup. Gateway_BackupSavedToDB hides the loader and reports completion.
		/// </summary>
		private void Backup()
		{
			notificationState.AddNotification("Záloha brány " + GatewayObject.Name + " zahájena.", NotificationStyle.Info, 2000);
			showLoader = true;
			loaderText = "Probíhá záloha brány...";
			StateHasChanged();
			controlPanel.Backup(GatewayObject);
		}
		/// <summary>
		/// Works like Backup but restores. Gateway_BackupSavedToDevice reports success and
		/// Gateway_RestoreFailed reports failure; both hide the loader.
		/// </summary>
		private void Restore()
		{
			notificationState.AddNotification("Obnova brány " + GatewayObject.Name + " zahájena.", NotificationStyle.Info, 2000);
			showLoader = true;
			loaderText = "Probíhá obnova brány...";
			StateHasChanged();
			controlPanel.Restore(GatewayObject);
		}
		private string bulkName = "";
		/// <summary>
		/// Renames every node of this gateway from the mask in bulkName. {NUM} becomes the node
		/// number, and {TYPE} or a custom {TYPE:...} list becomes a type abbreviation. Matching
		/// ignores case, and the names are saved with the gateway afterwards. Because the method is
		/// async void, anything it throws after the first await is not returned to the calling
		/// EventCallback.
		/// </summary>
		private async void BulkRenameNodes()
		{
			notificationState.AddNotification("Hromadné přejmenování zahájeno", NotificationStyle.Info, 2000);
			// The await returns control to the caller before the renaming starts. The rest of the
			// method runs as a continuation.
			await Task.Delay(1);
			// Keys are the integer values of node types, and every node's type must cast to one of
			// -1 through 4 or the lookup below throws. The defaults are used for the plain {TYPE}
			// form and for a custom list that does not have exactly six parts.
			var replacementTable = new System.Collections.Generic.Dictionary<int, string>()
			{
				{-1, "UNKN" },
				{0, "LUX" },
				{1, "PS" },
				{2, "DALI" },
				{3, "MDALI" },
				{4, "PB" }
			};
			// The test looks for "{TYPE:" followed later by "}" in any letter case, so the custom
			// form is chosen over the plain {TYPE} form whenever it appears.
			if (bulkName.ToUpper().Contains("{TYPE:") && bulkName.ToUpper().IndexOf("}", bulkName.ToUpper().IndexOf("{TYPE:")) >= 0)
			{
				// With the mask "Room {NUM} {type:A|B|C|D|E|F}", startIndex points at the brace of
				// "{type:" and endIndex at the first closing brace after it.
				int startIndex = bulkName.ToUpper().IndexOf("{TYPE:");
				int endIndex = bulkName.ToUpper().IndexOf("}", startIndex);
				// The substring excludes the closing brace and keeps the user's letter case, so in
				// the example it is "{type:A|B|C|D|E|F".
				var typesDefinition = bulkName.Substring(startIndex, endIndex - startIndex);
				var splitted = typesDefinition.Split(':');
				// Splitting on ':' gives "{type" and the list. Anything after a second colon is
				// dropped, which makes the part count differ from six.
				if (splitted.Length > 1)
				{
					var replacement = splitted[1].ToUpper().Split('|');
					// Exactly six parts are required. With any other count, the defaults are kept
					// but the custom token is still replaced.
					if (replacement.Length == 6)
					{
						// Maps the parts in the help-text order: part 0 to key 1, part 1 to key 0,
						// parts 2 to 4 to the same keys, and part 5 to key -1. In the example,
						// PowerSwitch nodes get "A" and Luxmeter nodes get "B".
						replacementTable[1] = replacement[0];
						replacementTable[0] = replacement[1];
						replacementTable[2] = replacement[2];
						replacementTable[3] = replacement[3];
						replacementTable[4] = replacement[4];
						replacementTable[-1] = replacement[5];
					}
				}
				foreach (var node in GatewayObject.Nodes)
				{
					// {NUM} is replaced first and then the custom token with its closing brace
					// restored. Node 7 of type key 1 would become "Room 7 A". A plain {TYPE}
					// elsewhere in the mask is left as written in this branch.
					node.Name = ReplaceCaseInsensitive(ReplaceCaseInsensitive(bulkName, "{NUM}", node.Number.ToString()), $"{typesDefinition}}}", replacementTable[(int)node.Type]).Trim();
				}
			}
			else
			{
				// Without a well-formed custom token, the plain {TYPE} placeholder uses the
				// default abbreviations. Trim removes the spaces left when a placeholder is absent
				// or empty.
				foreach (var node in GatewayObject.Nodes)
				{
					node.Name = ReplaceCaseInsensitive(ReplaceCaseInsensitive(bulkName, "{NUM}", node.Number.ToString()), "{TYPE}", replacementTable[(int)node.Type]).Trim();
				}
			}
			// Node names were changed in place, so saving the gateway is what persists them.
			controlPanel.SaveGateway(GatewayObject);
			modalBulkRename.Hide();
			StateHasChanged();
			notificationState.AddNotification("Hromadné přejmenování ukončeno", NotificationStyle.Success, 2000);
		}
		private string ReplaceCaseInsensitive(string input, string search, string replacement)
		{
			// Escape makes braces and pipes in the search text match literally. Doubling '$' keeps
			// a replacement such as "A$1" literal instead of treating it as a regex group
			// reference.
			string result = System.Text.RegularExpressions.Regex.Replace(
				input,
				System.Text.RegularExpressions.Regex.Escape(search),
				replacement.Replace("$", "$$"),
				System.Text.RegularExpressions.RegexOptions.IgnoreCase
			);
			return result;
		}
		/// <summary>
		/// Shows the loader and starts a ping of the gateway. Gateway_PingFinished hides the loader
		/// and also resets the channel buffer to the gateway's channel.
		/// </summary>
		private void PingGateway()
		{
			notificationState.AddNotification("Ověření stavu brány zahájeno", NotificationStyle.Info, 2000);
			showLoader = true;
			loaderText = "Probíhá ověření stavu brány ...";
			controlPanel.PingGateway(GatewayObject);
		}
		/// <summary>
		/// Same pattern as PingGateway but pings the nodes. It also finishes through
		/// Gateway_PingFinished.
		/// </summary>
		private void PingNodes()
		{
			notificationState.AddNotification("Ověření stavu prvků zahájeno", NotificationStyle.Info, 2000);
			showLoader = true;
			loaderText = "Probíhá ověření stavu prvků ...";
			controlPanel.PingNodes(GatewayObject);
		}
		/// <summary>
		/// Copies the edit buffers into the gateway and persists it. The name and error delay are
		/// always written. The IP is written only when it parses and no other gateway uses it. The
		/// type and both timeouts are written directly, while a changed channel goes through
		/// ControlPanel.SetChannel with the loader shown.
		/// </summary>
		private void Save()
		{
			// Set before the first property write, so any PropertyChanged raised during these
			// writes leaves the buffers alone.
			savingInProgress = true;
			needSave = false;
			GatewayObject.Name = name;
			GatewayObject.ErrorTimeout = errorDelay;
			// When parsing fails, newIp is null, which selects the "wrong format" branch below.
			System.Net.IPAddress.TryParse(ip, out System.Net.IPAddress newIp);
			// There are three outcomes. An address equal to the current one is skipped. A
			// different valid address is applied only if IsFreeIPAddress allows it. An unparsable
			// address is rejected. Every rejection restores the ip buffer from the gateway and
			// shows a notification.
			if (newIp == null || !newIp.Equals(GatewayObject.IPAddress))
			{
				if (newIp != null)
				{
					if (controlPanel.IsFreeIPAddress(newIp))
					{
						GatewayObject.IPAddress = newIp;
						ipToSave = false;
					}
					else
					{
						ipToSave = false;
						ip = GatewayObject.IPAddress.ToString();
						notificationState.AddNotification("IP je již přiřazená jiné bráně", NotificationStyle.Info, 2000);
					}
				}
				else
				{
					ipToSave = false;
					ip = GatewayObject.IPAddress.ToString();
					notificationState.AddNotification("IP nemá správný formát", NotificationStyle.Warning, 2000);
				}
			}
			// Casts the select's integer straight to the enum, so 3 becomes whatever GatewayType
			// has the value 3.
			GatewayObject.Type = (GatewayType)type;
			GatewayObject.ConnectionTimeout = connectionTimeout;
			GatewayObject.RefreshTimeout = refreshtimeout;
			// The channel is never assigned directly. SetChannel is called and
			// Gateway_ChannelChanged later reports the outcome, hides the loader and reloads the
			// channel buffer from the gateway.
			if (channel != GatewayObject.Channel)
			{
				loaderText = "Probíhá změna komunikačního kanálu ...";
				showLoader = true;
				controlPanel.SetChannel(GatewayObject, channel);
			}
			// Persists the gateway even when only the channel changed or nothing changed at all.
			// Gateway_GatewaySavedToDB then shows the saved notification.
			controlPanel.SaveGateway(GatewayObject);
			StateHasChanged();
			savingInProgress = false;
		}
		/// <summary>
		/// Restores the name, IP, type and the three timeout buffers from the gateway and repaints.
		/// The channel buffer is not touched here.
		/// </summary>
		private void Cancel()
		{
			needSave = false;
			name = GatewayObject.Name;
			ip = GatewayObject.IPAddress.ToString();
			type = (int)GatewayObject.Type;
			connectionTimeout = GatewayObject.ConnectionTimeout;
			refreshtimeout = GatewayObject.RefreshTimeout;
			errorDelay = GatewayObject.ErrorTimeout;
			StateHasChanged();
		}
		private void GetLuxValues()
		{
			controlPanel.GetLuxValues(GatewayObject);
		}
		private void PropertyChanged(int value)
		{
			var multiplier = GatewayObject.Type == GatewayType.Luxmeter ? 1 : 5;
			refreshtimeout = Math.Max(value, GatewayObject.MinTimeout * multiplier);
			needSave = (GatewayObject.Name != name || GatewayObject.IPAddress.ToString() != ip || type != (int)GatewayObject.Type || connectionTimeout != GatewayObject.ConnectionTimeout || refreshtimeout != GatewayObject.RefreshTimeout);
			StateHasChanged();
		}
		/// <summary>
		/// True when any buffer differs from the gateway, including the channel and error delay.
		/// The render checks it each time to decide whether to show the save and cancel buttons.
		/// </summary>
		private bool NeedSave()
		{
			return (GatewayObject.Name != name || GatewayObject.IPAddress.ToString() != ip || type != (int)GatewayObject.Type || connectionTimeout != GatewayObject.ConnectionTimeout || refreshtimeout != GatewayObject.RefreshTimeout || channel != GatewayObject.Channel || errorDelay != GatewayObject.ErrorTimeout);
		}
		/// <summary>
		/// Called on change and keyup of the name field. It recomputes the pending-save flags
		/// against the gateway and requests a render, so the save buttons can appear while typing.
		/// </summary>
		private void NameChanged()
		{
			needSave = (GatewayObject.Name != name || GatewayObject.IPAddress.ToString() != ip || type != (int)GatewayObject.Type || connectionTimeout != GatewayObject.ConnectionTimeout || refreshtimeout != GatewayObject.RefreshTimeout);
			nameToSave = GatewayObject.Name != name;
			StateHasChanged();
		}
		/// <summary>
		/// The IP counterpart of NameChanged. It compares the text form of the gateway address with
		/// the ip buffer.
		/// </summary>
		private void IpChanged()
		{
			needSave = (GatewayObject.Name != name || GatewayObject.IPAddress.ToString() != ip || type != (int)GatewayObject.Type || connectionTimeout != GatewayObject.ConnectionTimeout || refreshtimeout != GatewayObject.RefreshTimeout);
			ipToSave = GatewayObject.IPAddress.ToString() != ip;
			StateHasChanged();
		}
		/// <summary>
		/// Stores the selected type number and recomputes the pending-save flags. The
		/// refresh-timeout range still follows the saved type until Save runs.
		/// </summary>
		private void TypeChanged(int value)
		{
			type = value;
			needSave = (GatewayObject.Name != name || GatewayObject.IPAddress.ToString() != ip || type != (int)GatewayObject.Type || connectionTimeout != GatewayObject.ConnectionTimeout || refreshtimeout != GatewayObject.RefreshTimeout);
			typToSave = ((int)GatewayObject.Type != type);
			StateHasChanged();
		}
		private void CancelName()
		{
			name = GatewayObject.Name;
			nameToSave = false;
			StateHasChanged();
		}
		private void CancelIp()
		{
			ip = GatewayObject.IPAddress.ToString();
			ipToSave = false;
			StateHasChanged();
		}
		private void CancelType()
		{
			type = (int)GatewayObject.Type;
			typToSave = false;
		}
		/// <summary>
		/// Asks ControlPanel to remove the gateway and closes the confirmation. Any removal of this
		/// component follows from what the parent renders afterwards.
		/// </summary>
		private void DeleteGateway()
		{
			controlPanel.RemoveGateway(GatewayObject);
			modalDeleteGateway.Hide();
		}
		/// <summary>
		/// Shows the loader while ControlPanel checks which nodes the gateway has bonded.
		/// BondedNodesLoaded hides the loader again.
		/// </summary>
		private void LoadBondedNodes()
		{
			showLoader = true;
			loaderText = "Kontroluji nabondované prvky ...";
			controlPanel.LoadBondedNodes(GatewayObject);
			StateHasChanged();
		}
		/// <summary>
		/// May run off the renderer's thread. The flag is set here, and InvokeAsync moves the
		/// render request onto the component's dispatcher, because calling StateHasChanged directly
		/// from another thread throws.
		/// </summary>
		private void BondedNodesLoaded(object sender, EventArgs e)
		{
			showLoader = false;
			InvokeAsync(() =>
			{
				StateHasChanged();
			});
		}
		/// <summary>
		/// Starts HWPID loading without the loader, so the card stays usable while it runs.
		/// </summary>
		private void LoadHWPIDNodes()
		{
			controlPanel.LoadHWPID(GatewayObject);
			StateHasChanged();
		}

		#endregion [ Private actions ]

		#region [ Events ]
		/// <summary>
		/// Reloads every edit buffer except channel from the gateway whenever the gateway reports a
		/// property change, which discards unsaved form edits. While Save is running,
		/// savingInProgress skips the reload.
		/// </summary>
		private void Gateway_PropertyChanged(object sender, EventArgs e)
		{
			if (!savingInProgress)
			{
				needSave = false;
				name = GatewayObject.Name;
				ip = GatewayObject.IPAddress.ToString();
				type = (int)GatewayObject.Type;
				connectionTimeout = GatewayObject.ConnectionTimeout;
				refreshtimeout = GatewayObject.RefreshTimeout;
				errorDelay = GatewayObject.ErrorTimeout;
				InvokeAsync(() =>
				{
					StateHasChanged();
				});
			}
		}
		/// <summary>
		/// The message depends on gateway.Connected rather than the connected argument. Either way
		/// the card colours are repainted.
		/// </summary>
		private void Gateway_ConnectedChanged(bool connected, Gateway gateway)
		{
			if (gateway.Connected)
				notificationState.AddNotification("Brána " + gateway.Name + " připojena", NotificationStyle.Success, 2000);
			else
				notificationState.AddNotification("Brána " + gateway.Name + " odpojena", NotificationStyle.Warning, 2000);
			InvokeAsync(() =>
			{
				StateHasChanged();
			});
		}
		private void Gateway_GatewaySavedToDB(object sender, EventArgs e)
		{
			// The sender must be a Gateway, or this cast throws.
			var gw = (Gateway)sender;
			notificationState.AddNotification("Brána " + gw.Name + " uložena", NotificationStyle.Success, 2000);
			InvokeAsync(() =>
			{
				StateHasChanged();
			});
		}
		private void Gateway_PingFinished(object sender, EventArgs e)
		{
			notificationState.AddNotification("Ověření stavu ukončeno", NotificationStyle.Success, 2000);
			showLoader = false;
			// Resets the channel buffer to the gateway's channel, which drops an unsaved channel
			// edit.
			channel = GatewayObject.Channel;
			InvokeAsync(() =>
			{
				StateHasChanged();
			});
		}
		private void Gateway_NodeAdded(object sender, EventArgs e)
		{
			InvokeAsync(() =>
			{
				StateHasChanged();
			});
		}

		/// <summary>
		/// Shows the bond result message as success or warning, then clears the text and the
		/// overlay that BondNode set.
		/// </summary>
		private void Gateway_NodeBonded(bool success, Node node, string message)
		{
			if (success)
			{
				notificationState.AddNotification(message, NotificationStyle.Success, 2000);
			}
			else
			{
				notificationState.AddNotification(message, NotificationStyle.Warning, 2000);
			}
			loaderText = "";
			showLoader = false;
			InvokeAsync(() =>
			{
				StateHasChanged();
			});
		}
		/// <summary>
		/// Reports the result with the node's name and hides the loader. Node must be non-null
		/// because its Name is read in both branches.
		/// </summary>
		private void Gateway_NodeUnbonded(bool success, Node node)
		{
			if (success)
			{
				notificationState.AddNotification($"'{node.Name}' úspěšně odbondován.", NotificationStyle.Success, 2000);
			}
			else
			{
				notificationState.AddNotification($"'{node.Name}' odbondování selhalo.", NotificationStyle.Warning, 2000);
			}
			loaderText = "";
			showLoader = false;
			InvokeAsync(() =>
			{
				StateHasChanged();
			});
		}
		/// <summary>
		/// The address-based counterpart of Gateway_NodeUnbonded. It reports the address number,
		/// not a node name.
		/// </summary>
		private void Gateway_AddressUnbonded(bool success, int address, Gateway gateway)
		{
			if (success)
			{
				notificationState.AddNotification($"Prvek na adrese {address} úspěšně odbondován.", NotificationStyle.Success, 2000);
			}
			else
			{
				notificationState.AddNotification($"Odbondování z adresy {address} selhalo.", NotificationStyle.Warning, 2000);
			}
			loaderText = "";
			showLoader = false;
			InvokeAsync(() =>
			{
				StateHasChanged();
			});
		}
		private void Gateway_NodeRemoved(object sender, EventArgs e)
		{
			InvokeAsync(() =>
			{
				StateHasChanged();
			});
		}
		/// <summary>
		/// Only repaints, because the buttons read BlockGatewaysCommunication directly during
		/// rendering.
		/// </summary>
		private void Settings_BlockGatewaysCommunicationChanged()
		{
			InvokeAsync(() =>
			{
				StateHasChanged();
			});
		}
		private void Gateway_BackupSavedToDB(object sender, EventArgs e)
		{
			notificationState.AddNotification("Záloha brány " + GatewayObject.Name + " dokončena.", NotificationStyle.Success, 2000);
			showLoader = false;
			// Besides hiding the loader, this reloads the channel buffer from the gateway, as the
			// ping and channel handlers do.
			channel = GatewayObject.Channel;
			InvokeAsync(() =>
			{
				StateHasChanged();
			});
		}
		private void Gateway_BackupSavedToDevice(object sender, EventArgs e)
		{
			notificationState.AddNotification("Obnova brány " + GatewayObject.Name + " dokončena.", NotificationStyle.Success, 2000);
			showLoader = false;
			InvokeAsync(() =>
			{
				StateHasChanged();
			});
		}
		/// <summary>
		/// Failure path of Restore. It hides the loader and shows a warning.
		/// </summary>
		private void Gateway_RestoreFailed(object sender, EventArgs e)
		{
			notificationState.AddNotification("Obnova brány " + GatewayObject.Name + " selhala.", NotificationStyle.Warning, 2000);
			showLoader = false;
			InvokeAsync(() =>
			{
				StateHasChanged();
			});
		}
		/// <summary>
		/// Reports discovery success or failure by name and hides the loader shown by
		/// DiscoveryNetwork.
		/// </summary>
		private void Gateway_DiscoveryFinished(bool success)
		{
			if (success)
			{
				notificationState.AddNotification($"Discovery brány '{GatewayObject.Name}' úspěšné.", NotificationStyle.Success, 2000);
			}
			else
			{
				notificationState.AddNotification($"Discovery brány '{GatewayObject.Name}' selhalo.", NotificationStyle.Warning, 2000);
			}
			showLoader = false;
			InvokeAsync(() =>
			{
				StateHasChanged();
			});
		}
		private void Gateway_ChannelChanged(bool success, string message, Gateway sender)
		{
			if (success)
			{
				notificationState.AddNotification(message, NotificationStyle.Success, 2000);
			}
			else
			{
				notificationState.AddNotification(message, NotificationStyle.Warning, 2000);
			}
			showLoader = false;
			// Reloads the channel buffer from the gateway, so after a refused change the input
			// shows the channel the gateway actually kept.
			channel = GatewayObject.Channel;
			InvokeAsync(() =>
			{
				StateHasChanged();
			});
		}
		#endregion [ Events ]

		/// <summary>
		/// Removes every handler added in OnInitialized, so the gateway and settings no longer
		/// reference or call this instance after removal.
		/// </summary>
		void IDisposable.Dispose()
		{
			// The gateway handlers are removed only when a gateway is set.
			if (GatewayObject != null)
			{
				GatewayObject.BondedNodesLoaded -= BondedNodesLoaded;
				GatewayObject.ConnectedChanged -= Gateway_ConnectedChanged;
				GatewayObject.GatewaySavedToDB -= Gateway_GatewaySavedToDB;
				GatewayObject.PropertyChanged -= Gateway_PropertyChanged;
				GatewayObject.NodeAdded -= Gateway_NodeAdded;
				GatewayObject.NodeRemoved -= Gateway_NodeRemoved;
				GatewayObject.NodeBonded -= Gateway_NodeBonded;
				GatewayObject.NodeUnbonded -= Gateway_NodeUnbonded;
				GatewayObject.AddressUnbonded -= Gateway_AddressUnbonded;
				GatewayObject.PingFinished -= Gateway_PingFinished;
				GatewayObject.BackupSavedToDB -= Gateway_BackupSavedToDB;
				GatewayObject.BackupSavedToDevice -= Gateway_BackupSavedToDevice;
				GatewayObject.RestoreFailed -= Gateway_RestoreFailed;
				GatewayObject.DiscoveryFinished -= Gateway_DiscoveryFinished;
				GatewayObject.ChannelChanged -= Gateway_ChannelChanged;
			}
			// The settings handler is removed unconditionally, which needs controlPanel and its
			// Settings to still be non-null.
			controlPanel.Settings.BlockGatewaysCommunicationChanged -= Settings_BlockGatewaysCommunicationChanged;
		}
	}
}
