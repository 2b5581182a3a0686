/*
 * Shows a full-screen slideshow overlay once the device has been idle longer than the user's
 * configured timeout. A one-second timer drives it. Each tick reparses the image list, refreshes
 * the timeouts, sets the show and enabled flags, advances the image index and requests a
 * re-render. The cascading device's change event triggers reparsing as well. Rendering reads only
 * the list, the index and those flags.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using Ralrorex.Core;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Security.Claims;
using System.Timers;

namespace Ralrorex.Components
{
  public class ScreenSaver : ComponentBase, IDisposable
  {
    private Ralrorex.Core.ClientDevice clientDevice;

    /// <summary>
    /// Swapping devices moves the change handler from the old instance to the new one, so a
    /// replaced device no longer triggers reparsing and the handler is never attached twice to the
    /// same instance.
    /// </summary>
    [CascadingParameter(Name = "ClientDevice")]
    public ClientDevice ClientDevice
    {
      get => clientDevice;
      set
      {
        if (clientDevice != value)
        {
          if (clientDevice != null)
          {
            clientDevice.UserExtensionChanged -= ClientDevice_UserExtensionChanged;
          }

          clientDevice = value;

          if (clientDevice != null)
          {
            ParseFiles();
            
            clientDevice.UserExtensionChanged += ClientDevice_UserExtensionChanged;
          }
        }
      }
    }

    [Inject]
    private UserExtensionManager userExtensionManager { get; set; }

    [Inject]
    private ControlPanel controlPanel { get; set; }

    [Inject]
    private JBlazor.PathConfig pathConfig { get; set; }


    [CascadingParameter(Name = "User")]
    protected ClaimsPrincipal User { get; set; }

    private List<Ralrorex.Core.RalrorexFileSetting> selectedFiles = new List<Ralrorex.Core.RalrorexFileSetting>();

    private Timer timer;

    private int startTime = 15, switchTime = 15, actualFile, countDown;
    private bool enabled, justStarted = true, show, transparent;


    protected override void OnInitialized()
    {
      ParseFiles();

      timer = new Timer();
      timer.AutoReset = true;
      timer.Elapsed += Timer_Elapsed;
      timer.Interval = 1000;
      timer.Start();
    }


    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
      // Rendering nothing while the overlay is hidden, disabled or has no images also keeps
      // files[index] from indexing outside the list.
      var files = selectedFiles;
      int index = actualFile;
      if (show && enabled && index < files.Count)
      {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "screen-saver");
        // Stopping propagation of clicks and touches keeps them from reaching the page elements
        // underneath the overlay.
        __builder.AddEventStopPropagationAttribute(2, "onclick", true);
        __builder.AddEventStopPropagationAttribute(3, "onmouseup", true);
        __builder.AddEventStopPropagationAttribute(4, "onmousedown", true);
        __builder.AddEventStopPropagationAttribute(5, "ontouchstart", true);
        __builder.AddEventStopPropagationAttribute(6, "ontouchend", true);
        if (!transparent)
        {

          __builder.OpenElement(7, "div");
          __builder.AddAttribute(8, "style", "background-image: url('files/" + files[index].RalrorexFile.FileName + "');" + GetPositionStyle(files[index].Size) + "");
          __builder.CloseElement();
        }
        __builder.CloseElement();
      }
    }

    /// <summary>
    /// Maps the per-image size code to CSS: c centers the image and fits all of it, s stretches it
    /// to the full box, and z centers it and crops to fill. Any other code adds nothing and leaves
    /// the browser defaults.
    /// </summary>
    private string GetPositionStyle(string size)
    {
      if (size == "c")
        return " background-position: center; background-size: contain;";
      else if (size == "s")
        return " background-size: 100% 100%;";
      else if (size == "z")
        return " background-position: center; background-size: cover;";
      else
        return "";
    }

    private void ParseFiles()
    {
      if (clientDevice != null)
      {
        if (clientDevice.UserExtension != null)
        {

          var files = new List<RalrorexFileSetting>();
          // ScreenFiles holds entries separated by '|', each an id and a size code separated by
          // ':'. For example, '12:c|7:z' yields two settings, in that order, when files 12 and 7
          // exist in the control panel.
          string[] filesSetting = clientDevice.UserExtension.ScreenFiles.Split("|");
          foreach (string fileSetting in filesSetting)
          {
            string[] parts = fileSetting.Split(":");
            // An entry with no ':' makes parts[1] throw, and the empty catch skips that entry;
            // entries whose id matches no file are dropped without notice.
            try
            {

              var file = controlPanel.Files.Find(f => f.Id.ToString() == parts[0]);

              if (file != null)
              {
                var setting = new RalrorexFileSetting(file);
                setting.Size = parts[1];
                files.Add(setting);
              }
            }
            catch { }
          }

          // When the list shrinks to or below the current index, the slideshow restarts from the
          // first image instead of pointing past the end.
          if (actualFile >= files.Count)
          {
            actualFile = 0;
          }
          selectedFiles = files;
        }
      }
    }

    private void Hide()
    {

    }

    private void Timer_Elapsed(object sender, EventArgs e)
    {
      if (ClientDevice != null && User.FindFirst(ClaimTypes.NameIdentifier) != null && User.Identity.IsAuthenticated)
      {
        ParseFiles();

        UserExtension userExtension = ClientDevice.UserExtension;
        if (userExtension != null)
        {
          startTime = userExtension.ScreenTimeout;
          switchTime = userExtension.ScreenImageTimeout;
        }
        else
        {
          startTime = 0;
        }
        // A missing user extension forces startTime to zero, so enabled is false and the branch
        // below that reads userExtension is never entered while it is null.
        enabled = startTime > 0;

        if ((DateTime.Now - ClientDevice.LastActive).TotalSeconds > startTime
          && ClientDevice.UserName.ToLower() != "sa"
          && enabled
          )
        {
          show = userExtension.ScreenON;

          // Entering idle resets to the first image with a full countdown. Afterwards the index
          // advances once countDown drops below zero, so each image stays for switchTime + 1
          // ticks: with switchTime 15 and three images, the index moves 0, 1, 2, 0 every 16
          // seconds.
          if (justStarted == true)
          {
            countDown = switchTime;
            actualFile = 0;
            justStarted = false;
          }
          else
          {
            countDown--;
            if (countDown < 0)
            {
              countDown = switchTime;
              actualFile += 1;
              if (actualFile >= selectedFiles.Count)
              {
                actualFile = 0;
              }
            }
          }
        }
        else
        {
          show = false;
          justStarted = true;
        }
      }
      else
      {
        enabled = false;
      }

      // Elapsed fires on a thread-pool thread, so the re-render is marshalled to the renderer's
      // context through InvokeAsync.
      InvokeAsync(() =>
      {
        StateHasChanged();
      });
    }

    void IDisposable.Dispose()
    {
      timer.Elapsed -= Timer_Elapsed;
      timer.Dispose();
    }

    private void ClientDevice_UserExtensionChanged()
    {
      ParseFiles();

      InvokeAsync(() =>
      {
        StateHasChanged();
      });
    }
  }
}
