/*
 * Draws one node as a floorplan icon at the TopCss/LeftCss position, with a description label, and
 * lets a click switch the node's power. The node's power and connection events drive two flags,
 * waiting and disconnected, which choose one of three render branches; only the normal branch is
 * clickable. A click either shows a notice, when the node sits in a group with Auto set to 1, or
 * flips the power, hands the node to the control panel and waits for the node to report back.
 * Handlers attached in OnInitialized are removed in Dispose.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Ralrorex.Core;
using System;
using JBlazor;
using System.Linq;

namespace Ralrorex.GUI.Panels.Floorplans
{
  public class FloorplanNodePlug : ComponentBase, IDisposable
  {

    [Inject]
    private NotificationState notificationState { get; set; }

    [Inject]
    private GuiTextManager guiTextManager { get; set; }

    [Inject]
    private ControlPanel controlPanel { get; set; }

    [Parameter]
    public Node Node { get; set; }

    [Parameter]
    public string TopCss { get; set; }

    [Parameter]
    public string LeftCss { get; set; }

    [Parameter]
    public bool Description { get; set; }

    /// <summary>
    /// Set after a power request or a PowerChanged event, and cleared by PowerLoaded or
    /// ConnectedChanged; while set, the icon has no click handler, so further clicks do nothing
    /// until the node answers.
    /// </summary>
    private bool waiting = false;
    private bool disconnected = false;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
      // Waiting is tested first, so a pending request shows the wait style even if the node is
      // also disconnected.
      if (waiting)
      {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "floorplan-node-icon node-wait");
        builder.AddAttribute(2, "style", "top:" + TopCss + ";left:" + LeftCss + ";cursor:wait;");
        builder.AddMarkupContent(3, "<div class=\"ralrorex-icon\">n</div>\r\n ");
        builder.OpenComponent<FloorplanNodeDescription>(4);
        builder.AddAttribute(5, "Class", "node-wait");
        builder.AddAttribute(6, "Text", Node.Name);
        builder.AddAttribute(7, "Show", Description);
        builder.CloseComponent();
        builder.CloseElement();
        return;
      }

      if (disconnected)
      {
        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "floorplan-node-icon " + GetStateClass());
        builder.AddAttribute(10, "style", "top:" + TopCss + ";left:" + LeftCss);
        builder.AddMarkupContent(11, "<div class=\"ralrorex-icon\">n</div>\r\n ");
        builder.OpenComponent<FloorplanNodeDescription>(12);
        builder.AddAttribute(13, "Class", GetStateClass());
        builder.AddAttribute(14, "Text", Node.Name);
        builder.AddAttribute(15, "Show", Description);
        builder.CloseComponent();
        builder.CloseElement();
        return;
      }

      builder.OpenElement(16, "div");
      builder.AddAttribute(17, "class", "floorplan-node-icon " + GetStateClass());
      builder.AddAttribute(18, "style", "top:" + TopCss + ";left:" + LeftCss);
      // Only this branch attaches a click handler; waiting and disconnected icons ignore clicks.
      builder.AddAttribute(19, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SwitchPower));
      builder.AddMarkupContent(20, "<div class=\"ralrorex-icon\">n</div>\r\n ");
      builder.OpenComponent<FloorplanNodeDescription>(21);
      builder.AddAttribute(22, "Class", GetStateClass());
      builder.AddAttribute(23, "Text", Node.Name);
      builder.AddAttribute(24, "Show", Description);
      builder.CloseComponent();
      builder.CloseElement();
    }

    protected override void OnInitialized()
    {
      // Register events
      Node.PowerChanged += Node_PowerChanged;
      Node.ConnectedChanged += Node_ConnectedChanged;
      Node.PowerLoaded += Node_PowerLoaded;

      // Update state
      disconnected = !Node.Connected;
    }

    private void SwitchPower()
    {
      bool linked = false;
      // Collects every group that contains this node; one group with Auto equal to 1 is enough to
      // block manual switching.
      var groups = controlPanel.Groups.FindAll(g => g.Contains(Node));
      if (groups != null)
      {
        foreach (var group in groups)
        {
          if (group.Auto == 1)
            linked = true;
        }
      }
      
      if (linked)
      {
        notificationState.AddNotification(guiTextManager.GetTextFirstUpper(203, controlPanel.Settings.Language), NotificationStyle.Info, 2000);
      }
      else
      {
        // Any state other than ON, including one that is neither ON nor OFF, is switched to ON.
        if (Node.Power == PowerState.ON)
          Node.Power = PowerState.OFF;
        else
          Node.Power = PowerState.ON;
        // The power value is changed locally before the control panel gets the node; the icon then
        // stays in the wait style until an event clears waiting.
        controlPanel.SetNodeHAL(Node);
        waiting = true;
        StateHasChanged();
      }
    }

    /// <summary>
    /// Connection wins over power: a disconnected node is always "node-warn"; a connected node
    /// gives "node-on" for ON, "node-off" for OFF and "node-warn" for anything else.
    /// </summary>
    private string GetStateClass()
    {
      if (!Node.Connected)
        return "node-warn";
      else
        if (Node.Power == PowerState.ON)
          return "node-on";
        else if (Node.Power == PowerState.OFF)
          return "node-off";
        else
          return "node-warn";
    }

    private void Node_PowerChanged(Node node)
    {
      waiting = true;
      // InvokeAsync runs the re-render through the component's dispatcher, whichever thread raised
      // the node event.
      InvokeAsync(() =>
      {
        StateHasChanged();
      });
    }

    private void Node_ConnectedChanged(Node node)
    {
      // A change in connection ends any pending wait, so a node that drops during a request shows
      // its disconnected look instead.
      waiting = false;
      disconnected = !Node.Connected;
      InvokeAsync(() =>
      {
        StateHasChanged();
      });
    }

    private void Node_PowerLoaded(Node node)
    {
      waiting = false;
      InvokeAsync(() =>
      {
        StateHasChanged();
      });
    }

    /// <summary>
    /// Removing the handlers stops the node from calling into this component after it leaves the
    /// page.
    /// </summary>
    void IDisposable.Dispose()
    {
      Node.PowerChanged -= Node_PowerChanged;
      Node.ConnectedChanged -= Node_ConnectedChanged;
      Node.PowerLoaded -= Node_PowerLoaded;
    }
  }
}
