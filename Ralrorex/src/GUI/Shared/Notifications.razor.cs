/*
 * Renders a Notification component for each entry held in the injected NotificationState. It
 * re-renders through InvokeAsync whenever that state raises StateChanged, subscribing in
 * OnInitialized and unsubscribing in Dispose.
 */
using System;
using System.Linq;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

using JBlazor;

namespace Ralrorex.GUI.Shared
{
  public partial class Notifications: ComponentBase, IDisposable
  {
    [Inject]
    private NotificationState notificationState { get; set; }

    // ---- Methods

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
      for (int index = 0; index < notificationState.Notifications.Count; index++)
      {
        try
        {
          // Entries are read by position, and the loop index is passed on as Index rather than the
          // entry's key. A missing entry, or an exception while reading one, skips only that
          // entry, so the other notifications still render.
          Notify notify = notificationState.Notifications.ElementAtOrDefault(index).Value;
          if (notify != null)
          {
            builder.OpenComponent<Ralrorex.Components.Notification>(0);
            builder.AddAttribute(1, "Text", notify.Text);
            builder.AddAttribute(2, "Style", notify.Style);
            builder.AddAttribute(3, "Index", index);
            builder.CloseComponent();
          }
        }
        catch
        {
        }
      }
    }

    protected override void OnInitialized() => notificationState.StateChanged += Notification_StateChanged;

    private void Notification_StateChanged()
    {
      InvokeAsync(() => StateHasChanged());
    }

    void IDisposable.Dispose()
    {
      notificationState.StateChanged -= Notification_StateChanged;
    }
  }
}
