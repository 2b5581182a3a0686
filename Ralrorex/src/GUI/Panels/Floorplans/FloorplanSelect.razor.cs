/*
 * Shows the name of the current floorplan and a drop-down of all floorplans held by the control
 * panel, storing a choice in the cascaded client device's context as SelectedFloorplanId. Setting
 * ClientDevice moves the DefaultIdSet subscription to the new context and resolves the selection
 * again. SelectFloorplan resolves the selection by id and falls back to the first floorplan; the
 * control panel's add, remove and save events keep the selection and label in step. The list
 * closes when an entry is chosen or focus leaves the element.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Ralrorex.Core;
using Microsoft.JSInterop;
using JBlazor;
using System;
using System.Linq;

namespace Ralrorex.GUI.Panels.Floorplans
{
  public class FloorplanSelect : ComponentBase, IDisposable
  {
    [Inject]
    private ControlPanel controlPanel { get; set; }

    private ClientDevice clientDevice = null;

    [CascadingParameter(Name = "ClientDevice")]
    public ClientDevice ClientDevice
    {
      get
      {
        return clientDevice;
      }
      set
      {
        // Reacts only when the reference changes; the handler comes off the old context before
        // going on the new one, so at most one context calls back.
        if (clientDevice != value)
        {
          if (clientDevice != null)
          {
            clientDevice.Context.DefaultIdSet -= Context_DefaultIdSet;
          }
          clientDevice = value;
          if (clientDevice != null)
          {
            clientDevice.Context.DefaultIdSet += Context_DefaultIdSet;
          }
          SelectFloorplan();
        }
      }
    }

    private bool first;

    private bool showDropDown = false;

    /// <summary>
    /// Cached label; it must be refreshed through GetActualName whenever selectedFloorplan changes
    /// or the chosen floorplan is renamed.
    /// </summary>
    private string actualName = "";

    private Core.Floorplan selectedFloorplan = null;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
      builder.OpenElement(0, "div");
      builder.AddAttribute(1, "class", "floorplan-select");
      // A tabindex makes the div focusable, which is what lets onfocusout fire and close the list
      // when the user clicks elsewhere.
      builder.AddAttribute(2, "tabindex", "1");
      builder.AddAttribute(3, "onfocusout", EventCallback.Factory.Create<FocusEventArgs>(this, HideDropDown));
      builder.OpenElement(4, "div");
      builder.AddAttribute(5, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Toggle));
      builder.OpenElement(6, "div");
      builder.AddContent(7, actualName);
      builder.CloseElement();
      builder.AddMarkupContent(8, "<div class=\"ralrorex-icon\">2</div>");
      builder.CloseElement();
      if (showDropDown)
      {
        foreach (var floorplan in controlPanel.Floorplans)
        {
          builder.OpenElement(9, "div");
          // The foreach variable is fresh in each pass, so each entry's lambda selects its own
          // floorplan.
          builder.AddAttribute(10, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Select(floorplan)));
          builder.OpenElement(11, "div");
          builder.AddContent(12, floorplan.Name);
          builder.CloseElement();
          builder.CloseElement();
        }
      }
      builder.CloseElement();
    }

    protected override void OnInitialized()
    {
      controlPanel.FloorplanAdded += ControlPanel_FloorplanAdded;
      controlPanel.FloorplanRemoved += ControlPanel_FloorplanRemoved;
      controlPanel.FloorplanSaved += ControlPanel_FloorplanSaved;
    }

    private string GetActualName()
    {
      if (selectedFloorplan != null)
        return selectedFloorplan.Name;
      else
        return "";
    }

    private void SelectFloorplan()
    {
      if (clientDevice != null)
      {
        // Find gives null when no id matches; with floorplans of ids 4 and 7 and a stored id of 9,
        // the fallback picks the one with id 4. With no floorplans the selection stays null and
        // the label is empty.
        selectedFloorplan = controlPanel.Floorplans.Find(f => f.Id == clientDevice.Context.SelectedFloorplanId);
        if (selectedFloorplan == null && controlPanel.Floorplans.Count > 0)
          selectedFloorplan = controlPanel.Floorplans.First();
      }
      else
      {
        // Without a device an existing selection is kept; the first floorplan is taken only when
        // nothing is selected yet.
        if (selectedFloorplan == null && controlPanel.Floorplans.Count > 0)
          selectedFloorplan = controlPanel.Floorplans.First();
      }

      actualName = GetActualName();
      InvokeAsync(() =>
      {
        StateHasChanged();
      });
    }

    private void Select(Core.Floorplan floorplan)
    {
      // Without a device a click changes no selection; it only refreshes the label and closes the
      // list.
      if (clientDevice != null)
      {
        selectedFloorplan = floorplan;
        clientDevice.Context.SelectedFloorplanId = floorplan.Id;
      }
        
      actualName = GetActualName();

      HideDropDown();
    }

    private void Toggle()
    {
      showDropDown = !showDropDown;
      // Called from a UI event on the render dispatcher, so StateHasChanged is called directly
      // here, unlike the event handlers below.
      StateHasChanged();
    }

    private void HideDropDown()
    {
      showDropDown = false;
      StateHasChanged();
    }

    private void Context_DefaultIdSet()
    {
      SelectFloorplan();

      actualName = GetActualName();
      InvokeAsync(() =>
      {
        StateHasChanged();
      });
    }

    /// <summary>
    /// A newly added floorplan becomes the device's selection before it is resolved again.
    /// </summary>
    private void ControlPanel_FloorplanAdded(Core.Floorplan floorplan)
    {
      if (clientDevice != null)
        clientDevice.Context.SelectedFloorplanId = floorplan.Id;
      SelectFloorplan();

      InvokeAsync(() =>
      {
        StateHasChanged();
      });
    }

    private void ControlPanel_FloorplanRemoved(Core.Floorplan floorplan)
    {
      // Resolving again moves the device to the first floorplan if its stored id no longer matches
      // one in the list.
      SelectFloorplan();

      InvokeAsync(() =>
      {
        StateHasChanged();
      });
    }

    private void ControlPanel_FloorplanSaved(Core.Floorplan floorplan)
    {
      // A save may rename the selected floorplan, so only the label is rebuilt; the selection
      // stays as it is.
      actualName = GetActualName();

      InvokeAsync(() =>
      {
        StateHasChanged();
      });
    }

    void IDisposable.Dispose()
    {
      // Detaches from the control panel and the device context so neither calls into this component.
      if (clientDevice != null)
      {
        clientDevice.Context.DefaultIdSet -= Context_DefaultIdSet;
      }
      controlPanel.FloorplanAdded -= ControlPanel_FloorplanAdded;
      controlPanel.FloorplanRemoved -= ControlPanel_FloorplanRemoved;
      controlPanel.FloorplanSaved -= ControlPanel_FloorplanSaved;
    }
  }
}
