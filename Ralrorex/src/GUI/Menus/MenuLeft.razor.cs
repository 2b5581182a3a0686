/*
 * Builds the left side menu as a set of role-gated groups of menu items. BuildRenderTree wraps
 * each group in an AuthorizeView, and the group methods pass a route, a GUI text id and an icon
 * string to AddItem, which renders one MenuLeftItem per entry. The component subscribes to the
 * settings' LanguageChanged event in OnInitialized and unsubscribes in Dispose, re-rendering
 * whenever the language changes.
 */
using System;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

using Ralrorex.Core;
using static Ralrorex.Core.Context;

namespace Ralrorex.GUI.Menus
{
  public partial class MenuLeft: ComponentBase, IDisposable
  {
    [CascadingParameter(Name = "ClientDevice")]
    public ClientDevice ClientDevice { get; set; }

    // ---- Controls

    [Inject]
    private ControlPanel controlPanel { get; set; }
    [Inject]
    private GuiTextManager guiTextManager { get; set; }

    // ---- Methods

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
      builder.OpenElement(0, "div");
      builder.AddAttribute(1, "class", "left-menu");
      builder.OpenElement(2, "div");
      builder.AddAttribute(3, "class", "items");

      // Floorplan items are emitted twice, once for users in any of the four roles and once
      // through the NotAuthorized fragment of a view with no roles, which covers users who are not
      // authenticated; an authenticated user with none of the roles gets no floorplan items.
      builder.OpenComponent<AuthorizeView>(4);
      builder.AddAttribute(5, "Roles", "SA,Admin,PowerUser,User");
      builder.AddAttribute(6, "Authorized", (RenderFragment<AuthenticationState>)(context => FloorplanItems));
      builder.CloseComponent();

      builder.OpenComponent<AuthorizeView>(7);
      builder.AddAttribute(8, "NotAuthorized", (RenderFragment<AuthenticationState>)(context => FloorplanItems));
      builder.CloseComponent();

      // Role lists narrow from group to group, so SA and Admin see every group, while PowerUser
      // sees floorplan and power user items only.
      builder.OpenComponent<AuthorizeView>(9);
      builder.AddAttribute(10, "Roles", "SA,Admin,PowerUser");
      builder.AddAttribute(11, "Authorized", (RenderFragment<AuthenticationState>)(context => PowerUserItems));
      builder.CloseComponent();

      builder.OpenComponent<AuthorizeView>(12);
      builder.AddAttribute(13, "Roles", "SA,Admin");
      builder.AddAttribute(14, "Authorized", (RenderFragment<AuthenticationState>)(context => AdminItems));
      builder.CloseComponent();

      builder.CloseElement();
      builder.CloseElement();
    }

    private void FloorplanItems(RenderTreeBuilder builder)
    {
      AddItem(builder, Routes.FloorplansGroups, 174, "a");
      AddItem(builder, Routes.FloorplansNodes, 175, "b");
      AddItem(builder, Routes.Buttons, 176, "c");
    }

    private void PowerUserItems(RenderTreeBuilder builder)
    {
      AddItem(builder, Routes.Calendar, 177, "d");
      AddItem(builder, Routes.Groups, 189, "e");
    }

    private void AdminItems(RenderTreeBuilder builder)
    {
      AddItem(builder, Routes.Gateways, 71, "f");
      AddItem(builder, Routes.Nodes, 73, "g");
      AddItem(builder, Routes.Settings, 178, "h");
      AddItem(builder, Routes.Users, 179, "i");
    }

    /// <summary>
    /// Sequence numbers restart at 0 here because each call writes inside the fragment that
    /// AuthorizeView renders, not into the outer menu tree.
    /// </summary>
    private static void AddItem(RenderTreeBuilder builder, Routes route, int textGuiId, string icon)
    {
      builder.OpenComponent<MenuLeftItem>(0);
      builder.AddAttribute(1, "Route", route);
      builder.AddAttribute(2, "TextGuiId", textGuiId);
      builder.AddAttribute(3, "Icon", icon);
      builder.CloseComponent();
    }

    protected override void OnInitialized() => controlPanel.Settings.LanguageChanged += Settings_LanguageChanged;

    /// <summary>
    /// The event can fire outside the renderer's synchronization context, so the re-render is
    /// marshalled through InvokeAsync.
    /// </summary>
    private void Settings_LanguageChanged()
    {
      InvokeAsync(() => StateHasChanged());
    }

    /// <summary>
    /// Removing the handler keeps the settings object from calling into this component after it has
    /// left the page.
    /// </summary>
    void IDisposable.Dispose()
    {
      controlPanel.Settings.LanguageChanged -= Settings_LanguageChanged;
    }
  }
}
