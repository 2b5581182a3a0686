/*
 * Renders one clickable left menu entry and keeps its "active" styling in step with the client
 * device's current route. The cascaded ClientDevice setter moves the RouteChanged subscription
 * from the old device context to the new one. A click writes this item's Route into the context,
 * and every item re-renders on RouteChanged, so only the entry matching the current route is
 * marked active.
 */
using System;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

using NLog;

using Ralrorex.Core;
using static Ralrorex.Core.Context;

namespace Ralrorex.GUI.Menus
{
  public partial class MenuLeftItem: ComponentBase, IDisposable
  {
    [Parameter]
    public int TextGuiId { get; set; }
    [Parameter]
    public string Icon { get; set; }
    [Parameter]
    public Routes Route { get; set; }

    private ClientDevice clientDevice;

    [CascadingParameter(Name = "ClientDevice")]
    public ClientDevice ClientDevice
    {
      get { return clientDevice; }
      // Unsubscribing from the previous context before storing the new value keeps a replaced
      // ClientDevice from still re-rendering this item.
      set
      {
        if (clientDevice != null) { clientDevice.Context.RouteChanged -= ClientDevice_RouteChanged; }

        clientDevice = value;

        if (clientDevice != null) { clientDevice.Context.RouteChanged += ClientDevice_RouteChanged; }
      }
    }

    // ---- Controls

    private Logger logger = LogManager.GetCurrentClassLogger();
    [Inject]
    ControlPanel controlPanel { get; set; }
    [Inject]
    GuiTextManager guiTextManager { get; set; }

    // ---- Methods

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
      builder.OpenElement(0, "div");
      builder.AddAttribute(1, "class", GetActiveClass());
      builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SetRoute));

      builder.OpenElement(3, "div");
      builder.OpenElement(4, "div");
      builder.AddAttribute(5, "class", "ralrorex-icon");
      builder.AddContent(6, Icon);
      builder.CloseElement();
      builder.CloseElement();

      builder.OpenElement(7, "div");
      builder.OpenElement(8, "div");
      // The label is looked up by TextGuiId in the current settings language on each render, so a
      // re-render after a language change shows the new text.
      builder.AddContent(9, guiTextManager.GetTextFirstUpper(TextGuiId, controlPanel.Settings.Language));
      builder.CloseElement();
      builder.CloseElement();

      builder.AddMarkupContent(10, "<div><div class=\"ralrorex-left-menu-arrow\">6</div></div>");
      builder.CloseElement();
    }

    /// <summary>
    /// Raised for any route change, not just ones involving this item, so the entry that was active
    /// also re-renders and drops its class.
    /// </summary>
    private void ClientDevice_RouteChanged()
    {
      InvokeAsync(() => StateHasChanged());
    }

    /// <summary>
    /// Example: with Route set to Routes.Calendar and the context route also Calendar, the div gets
    /// class "active"; otherwise, or with no ClientDevice, it gets an empty class.
    /// </summary>
    private string GetActiveClass()
    {
      if (ClientDevice != null && ClientDevice.Context.Route == Route) { return "active"; }
      return "";
    }

    /// <summary>
    /// Does nothing until a ClientDevice has been cascaded in.
    /// </summary>
    private void SetRoute()
    {
      if (ClientDevice != null)
      {
        ClientDevice.Context.Route = Route;
        StateHasChanged();
      }
    }

    void IDisposable.Dispose()
    {
      if (clientDevice != null) { clientDevice.Context.RouteChanged -= ClientDevice_RouteChanged; }
    }
  }
}
