/*
 * Shows a check-mark overlay on each Show call, and a one-shot timer hides it again about one
 * second later.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using System;
using System.Timers;
using System.Threading.Tasks;

namespace Ralrorex.GUI.Panels.Buttons
{
  public class ButtonsActionAnimation : ComponentBase
  {
    [Parameter]
    public string Class { get; set; }
    private Timer timer;
    private bool show;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
      if (show)
      {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "buttons-animation " + Class);
        builder.AddMarkupContent(2, "<div>\r\n  &#x2713\r\n </div>");
        builder.CloseElement();
      }
    }

    protected override void OnInitialized()
    {
      // With AutoReset false, the timer fires once per Start. Elapsed runs off the render context,
      // which is why the handler uses InvokeAsync.
      timer = new Timer(1000) { AutoReset = false };
      timer.Elapsed += Timer_Elapsed;
    }

    private void Timer_Elapsed(object sender, EventArgs e)
    {
      show = false;
      InvokeAsync(() =>
      {
        StateHasChanged();
      });
    }

    public async void Show()
    {
      await Task.Delay(1);
      // A call made while the mark is visible first renders it hidden, so the element is removed
      // and added again before the timer starts.
      if (show)
      {
        show = false;
        await InvokeAsync(() =>
        {
          StateHasChanged();
        });
      }
      show = true;
      await InvokeAsync(() =>
      {
        StateHasChanged();
      });
      timer.Start();
    }
  }
}
