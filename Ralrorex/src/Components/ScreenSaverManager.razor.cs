/*
 * Manages the screensaver image folder under the web root through three modals: a thumbnail grid
 * with delete buttons, a delete confirmation and an upload dialog. The folder listing is kept in
 * files and refreshed after every change. Images are kept named with consecutive four-digit
 * numbers, so an upload can take the current count as its name, and a delete renumbers the rest.
 * Thumbnails are sized from the viewport ratio read through JavaScript interop and re-read
 * whenever the browser resize service fires. Show and ShowModalAddFile use modal references
 * captured during rendering, so they work only after the first render.
 */
using Blazorise;
using JBlazor;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.CompilerServices;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Ralrorex.Core;
using System;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;

namespace Ralrorex.Components
{
  public class ScreenSaverManager : ComponentBase, IDisposable
  {
    [Inject]
    private IJSRuntime jsRuntime { get; set; }

    [Inject]
    private NotificationState notificationState { get; set; }

    [Inject]
    BrowserResizeService browserResizeService { get; set; }

    [Inject]
    private JBlazor.PathConfig pathConfig { get; set; }


    /// <summary>
    /// Full path of the screensaver folder, set during initialization; every listing, upload and
    /// rename works inside it.
    /// </summary>
    private string folder;

    private Blazorise.Modal modal;
    private Blazorise.Modal modalDelete;


    private Blazorise.Modal modalAddFile;
    private string newFileName = "", newFileDescription = "";
    private double windowRatio;
    /// <summary>
    /// Full path of the file chosen for deletion, set by a thumbnail's delete button and read by
    /// DeleteFile.
    /// </summary>
    private string selectedFile;

    private int newFilePercentage;

    private NumberFormatInfo numberFormat;

    private string[] files = new string[] { };

    protected override async Task OnInitializedAsync()
    {
      // The invariant culture's NumberFormatInfo is read-only, so it must be cloned before the
      // group separator can be changed; with a space separator, 2441 formats as '2 441'.
      numberFormat = (NumberFormatInfo)CultureInfo.InvariantCulture.NumberFormat.Clone();
      numberFormat.NumberGroupSeparator = " ";

      // The ratio is read once here and then refreshed by Window_Resized on each resize event;
      // Dispose removes that subscription.
      double ratio = await jsRuntime.InvokeAsync<double>("getViewPortRatio");
      windowRatio = ratio;
      browserResizeService.OnResize += Window_Resized;

      // A missing folder is created and the listing stays empty; an existing folder is listed
      // without subfolders and in no particular order.
      folder = Path.Combine(pathConfig.WebRootFolder, "screensaver");
      if (Directory.Exists(folder))
      {
        files = Directory.GetFiles(folder, "*.*", SearchOption.TopDirectoryOnly);
      }
      else
      {
        Directory.CreateDirectory(folder);
      }
    }

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
      __builder.OpenComponent<Blazorise.Modal>(0);
      __builder.AddAttribute(1, "Style", "color:black;");
      __builder.AddAttribute(2, "ChildContent", (RenderFragment)((__builder2) => {
        __builder2.OpenComponent<Blazorise.ModalBackdrop>(3);
        __builder2.CloseComponent();
        __builder2.AddMarkupContent(4, "\r\n ");
        __builder2.OpenComponent<Blazorise.ModalContent>(5);
        __builder2.AddAttribute(6, "IsCentered", true);
        __builder2.AddAttribute(7, "Size", ModalSize.ExtraLarge);
        __builder2.AddAttribute(8, "ChildContent", (RenderFragment)((__builder3) => {
          __builder3.OpenComponent<Blazorise.ModalHeader>(9);
          __builder3.AddAttribute(10, "ChildContent", (RenderFragment)((__builder4) => {
            __builder4.OpenComponent<Blazorise.ModalTitle>(11);
            __builder4.AddAttribute(12, "Style", "color: black");
            __builder4.AddAttribute(13, "ChildContent", (RenderFragment)((__builder5) => {
              __builder5.AddMarkupContent(14, "Správa obrázků šetřiče");
            }));
            __builder4.CloseComponent();
          }));
          __builder3.CloseComponent();
          __builder3.AddMarkupContent(15, "\r\n  ");
          __builder3.OpenComponent<Blazorise.ModalBody>(16);
          __builder3.AddAttribute(17, "ChildContent", (RenderFragment)((__builder4) => {
            __builder4.OpenElement(18, "div");
            __builder4.AddAttribute(19, "class", "screen-saver-manager");

            // files holds full paths from the directory listing; only the file name goes into the
            // image URL.
            foreach (string file in files)
            {
              __builder4.OpenElement(20, "div");
              // Width and height keep each thumbnail's width-to-height ratio equal to windowRatio:
              // with a ratio of 1.6 the minimum size is 9.6rem by 6rem, and the height is the
              // width divided by 1.6. The invariant culture keeps a decimal point in the CSS
              // number whatever the server culture is.
              __builder4.AddAttribute(21, "style", "background-image: url('screensaver/" + Path.GetFileName(file) + $"');\r\n                 min-width: calc({windowRatio.ToString(CultureInfo.InvariantCulture)} * 6rem);\r\n                 min-height: 6rem;\r\n                 width: calc(100vw / 10);\r\n                 height: calc((100vw / 10) * (1 / {windowRatio.ToString(CultureInfo.InvariantCulture)}))");


              __builder4.OpenElement(22, "div");
              // The lambda captures this iteration's file, so each trash icon opens the delete
              // confirmation for its own path.
              __builder4.AddAttribute<MouseEventArgs>(23, "onclick", RuntimeHelpers.TypeCheck<EventCallback<MouseEventArgs>>(EventCallback.Factory.Create<MouseEventArgs>(this, () =>
              {
                ModalDeleteShow(file);
              })));
              __builder4.AddMarkupContent(24, "<i class=\"fas fa-trash-alt\"></i>");
              __builder4.CloseElement();

              __builder4.CloseElement();
            }


            __builder4.CloseElement();
          }));
          __builder3.CloseComponent();
          __builder3.AddMarkupContent(25, "\r\n  ");
          __builder3.OpenComponent<Blazorise.ModalFooter>(26);
          __builder3.AddAttribute(27, "ChildContent", (RenderFragment)((__builder4) => {
            __builder4.OpenComponent<Blazorise.Button>(28);
            __builder4.AddAttribute(29, "Color", Color.Primary);
            // ShowModalAddFile clears the previous upload's name, description and progress before
            // opening the upload dialog over this one.
            __builder4.AddAttribute(30, "Clicked", RuntimeHelpers.TypeCheck<EventCallback>(EventCallback.Factory.Create(this, ShowModalAddFile)));
            __builder4.AddAttribute(31, "ChildContent", (RenderFragment)((__builder5) => {
              __builder5.AddMarkupContent(32, "Přidat obrázek");
            }));
            __builder4.CloseComponent();
            __builder4.AddMarkupContent(33, "\r\n   ");
            __builder4.OpenComponent<Blazorise.Button>(34);
            __builder4.AddAttribute(35, "Color", Color.Secondary);
            __builder4.AddAttribute(36, "Clicked", RuntimeHelpers.TypeCheck<EventCallback>(EventCallback.Factory.Create(this, () =>
            {modal.Hide(); })));
            __builder4.AddAttribute(37, "ChildContent", (RenderFragment)((__builder5) => {
              __builder5.AddMarkupContent(38, "Zavřít");
            }));
            __builder4.CloseComponent();
          }));
          __builder3.CloseComponent();
        }));
        __builder2.CloseComponent();
      }));
      // The reference is assigned during rendering; until then modal is null, so Show cannot be
      // called before the first render.
      __builder.AddComponentReferenceCapture(39, (__value) => {
        modal = (Blazorise.Modal)__value;
      });
      __builder.CloseComponent();
      __builder.AddMarkupContent(40, "\r\n\r\n");
      __builder.OpenComponent<Blazorise.Modal>(41);
      __builder.AddAttribute(42, "Style", "color:black;");
      __builder.AddAttribute(43, "ChildContent", (RenderFragment)((__builder2) => {
        __builder2.OpenComponent<Blazorise.ModalBackdrop>(44);
        __builder2.CloseComponent();
        __builder2.AddMarkupContent(45, "\r\n ");
        __builder2.OpenComponent<Blazorise.ModalContent>(46);
        __builder2.AddAttribute(47, "IsCentered", true);
        __builder2.AddAttribute(48, "ChildContent", (RenderFragment)((__builder3) => {
          __builder3.OpenComponent<Blazorise.ModalHeader>(49);
          __builder3.AddAttribute(50, "ChildContent", (RenderFragment)((__builder4) => {
            __builder4.OpenComponent<Blazorise.ModalTitle>(51);
            __builder4.AddAttribute(52, "Style", "color: black");
            __builder4.AddAttribute(53, "ChildContent", (RenderFragment)((__builder5) => {
              __builder5.AddMarkupContent(54, "Mazání obrázku šetřiče");
            }));
            __builder4.CloseComponent();
          }));
          __builder3.CloseComponent();
          __builder3.AddMarkupContent(55, "\r\n  ");
          __builder3.OpenComponent<Blazorise.ModalBody>(56);
          __builder3.AddAttribute(57, "ChildContent", (RenderFragment)((__builder4) => {
            __builder4.AddMarkupContent(58, "<div>\r\n    Určitě chcete smazat tento obrázek?\r\n   </div>");
          }));
          __builder3.CloseComponent();
          __builder3.AddMarkupContent(59, "\r\n  ");
          __builder3.OpenComponent<Blazorise.ModalFooter>(60);
          __builder3.AddAttribute(61, "ChildContent", (RenderFragment)((__builder4) => {
            __builder4.OpenComponent<Blazorise.Button>(62);
            __builder4.AddAttribute(63, "Color", Color.Primary);
            // Confirming runs DeleteFile with the path stored by ModalDeleteShow.
            __builder4.AddAttribute(64, "Clicked", RuntimeHelpers.TypeCheck<EventCallback>(EventCallback.Factory.Create(this, DeleteFile)));
            __builder4.AddAttribute(65, "ChildContent", (RenderFragment)((__builder5) => {
              __builder5.AddContent(66, "Smazat");
            }));
            __builder4.CloseComponent();
            __builder4.AddMarkupContent(67, "\r\n   ");
            __builder4.OpenComponent<Blazorise.Button>(68);
            __builder4.AddAttribute(69, "Color", Color.Secondary);
            __builder4.AddAttribute(70, "Clicked", RuntimeHelpers.TypeCheck<EventCallback>(EventCallback.Factory.Create(this, () =>
            {modalDelete.Hide(); })));
            __builder4.AddAttribute(71, "ChildContent", (RenderFragment)((__builder5) => {
              __builder5.AddContent(72, "Storno");
            }));
            __builder4.CloseComponent();
          }));
          __builder3.CloseComponent();
        }));
        __builder2.CloseComponent();
      }));
      __builder.AddComponentReferenceCapture(73, (__value) => {
        modalDelete = (Blazorise.Modal)__value;
      });
      __builder.CloseComponent();
      __builder.AddMarkupContent(74, "\r\n\r\n");
      // The upload dialog has no footer buttons; File_Changed hides it after a file is saved.
      __builder.OpenComponent<Blazorise.Modal>(75);
      __builder.AddAttribute(76, "Style", "color:black;");
      __builder.AddAttribute(77, "ChildContent", (RenderFragment)((__builder2) => {
        __builder2.OpenComponent<Blazorise.ModalBackdrop>(78);
        __builder2.CloseComponent();
        __builder2.AddMarkupContent(79, "\r\n ");
        __builder2.OpenComponent<Blazorise.ModalContent>(80);
        __builder2.AddAttribute(81, "IsCentered", true);
        __builder2.AddAttribute(82, "Size", ModalSize.ExtraLarge);
        __builder2.AddAttribute(83, "ChildContent", (RenderFragment)((__builder3) => {
          __builder3.OpenComponent<Blazorise.ModalHeader>(84);
          __builder3.AddAttribute(85, "ChildContent", (RenderFragment)((__builder4) => {
            __builder4.OpenComponent<Blazorise.ModalTitle>(86);
            __builder4.AddAttribute(87, "Style", "color: black");
            __builder4.AddAttribute(88, "ChildContent", (RenderFragment)((__builder5) => {
              __builder5.AddMarkupContent(89, "Přidání obrázku šetřiče obrazovky");
            }));
            __builder4.CloseComponent();
          }));
          __builder3.CloseComponent();
          __builder3.AddMarkupContent(90, "\r\n  ");
          __builder3.OpenComponent<Blazorise.ModalBody>(91);
          __builder3.AddAttribute(92, "ChildContent", (RenderFragment)((__builder4) => {
            __builder4.OpenComponent<Blazorise.Field>(93);
            __builder4.AddAttribute(94, "ChildContent", (RenderFragment)((__builder5) => {
              __builder5.OpenComponent<Blazorise.FieldLabel>(95);
              __builder5.AddAttribute(96, "ChildContent", (RenderFragment)((__builder6) => {
                __builder6.AddContent(97, "Soubor");
              }));
              __builder5.CloseComponent();
              __builder5.AddMarkupContent(98, "\r\n    ");
              __builder5.OpenComponent<Blazorise.FileEdit>(99);
              // The filter only limits what the browser's picker offers; File_Changed checks the
              // extension again on the server.
              __builder5.AddAttribute(100, "Filter", ".jpg, .png, .gif");
              __builder5.AddAttribute<Blazorise.FileChangedEventArgs>(101, "Changed", RuntimeHelpers.TypeCheck<EventCallback<Blazorise.FileChangedEventArgs>>(EventCallback.Factory.Create<Blazorise.FileChangedEventArgs>(this, File_Changed)));
              __builder5.AddAttribute<Blazorise.FileStartedEventArgs>(102, "Started", RuntimeHelpers.TypeCheck<EventCallback<Blazorise.FileStartedEventArgs>>(EventCallback.Factory.Create<Blazorise.FileStartedEventArgs>(this, File_Started)));
              __builder5.AddAttribute<Blazorise.FileProgressedEventArgs>(103, "Progressed", RuntimeHelpers.TypeCheck<EventCallback<Blazorise.FileProgressedEventArgs>>(EventCallback.Factory.Create<Blazorise.FileProgressedEventArgs>(this, OnProgressed)));
              __builder5.AddAttribute(104, "Text", newFileName);
              // TextChanged writes the picker's text back into newFileName, which ShowModalAddFile
              // clears and File_Changed sets to the saved path.
              __builder5.AddAttribute<string>(105, "TextChanged", RuntimeHelpers.CreateInferredEventCallback<string>(this, __value => this.newFileName = __value, newFileName));
              __builder5.CloseComponent();
            }));
            __builder4.CloseComponent();
            __builder4.AddMarkupContent(106, "\r\n   ");
            __builder4.OpenElement(107, "label");
            __builder4.AddContent(108, newFileDescription);
            __builder4.CloseElement();
            __builder4.AddMarkupContent(109, "\r\n   ");
            __builder4.OpenComponent<Blazorise.Progress>(110);
            __builder4.AddAttribute(111, "ChildContent", (RenderFragment)((__builder5) => {
              __builder5.OpenComponent<Blazorise.ProgressBar>(112);
              // newFilePercentage is set by OnProgressed and reset to zero by ShowModalAddFile.
              __builder5.AddAttribute(113, "Value", RuntimeHelpers.TypeCheck<int?>(this.newFilePercentage));
              __builder5.CloseComponent();
            }));
            __builder4.CloseComponent();
          }));
          __builder3.CloseComponent();
        }));
        __builder2.CloseComponent();
      }));
      __builder.AddComponentReferenceCapture(114, (__value) => {
        modalAddFile = (Blazorise.Modal)__value;
      });
      __builder.CloseComponent();
    }

    /// <summary>
    /// Stores the path and opens the confirmation; the delete itself waits for the confirm button.
    /// </summary>
    private void ModalDeleteShow(string file)
    {
      selectedFile = file;
      modalDelete.Show();
    }

    private void DeleteFile()
    {
      // Without a stored path only a warning is shown; the modal closes either way.
      if (string.IsNullOrEmpty(selectedFile))
      {
        notificationState.AddNotification("Není vybraný žádný obrázek", NotificationStyle.Warning, 2000);
      }
      else
      {
        // A file that is already gone gives a warning, but the folder is still relisted and
        // renumbered below.
        if (File.Exists(selectedFile))
        {
          File.Delete(selectedFile);
          notificationState.AddNotification("Obrázek smazán", NotificationStyle.Success, 2000);
        }
        else
        {
          notificationState.AddNotification("Soubor obrázku neexistuje", NotificationStyle.Warning, 2000);
        }
        files = Directory.GetFiles(folder, "*.*", SearchOption.TopDirectoryOnly);
        // The listing comes in no set order; sorted, each file moves only onto a number that is
        // free by then.
        Array.Sort(files);
        // přejmenování všech souborů
        string newFilename;
        // Renumbering keeps names contiguous from 0000, which uploads rely on when they name the
        // next file by the count. For example, deleting 0001.jpg from 0000.jpg, 0001.jpg, 0002.png
        // and 0003.gif leaves 0000.jpg in place, moves 0002.png to 0001.png and moves 0003.gif to
        // 0002.gif; each file keeps its extension.
        for (int i = 0; i < files.Length; i++)
        {
          newFilename = Path.Combine(Path.GetDirectoryName(files[i]), i.ToString("0000") + Path.GetExtension(files[i]));
          File.Move(files[i], newFilename);
          // files is updated in place, so the grid shows the new names without another listing.
          files[i] = newFilename;
        }

        StateHasChanged();
      }
      modalDelete.Hide();
    }

    /// <summary>
    /// Relists the folder before opening so that files added or removed elsewhere appear; a missing
    /// folder leaves the previous list.
    /// </summary>
    public void Show()
    {
      if (Directory.Exists(folder))
      {
        files = Directory.GetFiles(folder, "*.*", SearchOption.TopDirectoryOnly);
      }

      modal.Show();
    }

    public void ShowModalAddFile()
    {
      newFileName = "";
      newFileDescription = "";
      newFilePercentage = 0;
      modalAddFile.Show();
    }

    private void File_Started(FileStartedEventArgs e)
    {
      notificationState.AddNotification("Nahrávám soubor obrázku", NotificationStyle.Info, 2000);

      InvokeAsync(() =>
      {
        StateHasChanged();
      });
    }

    /// <summary>
    /// Runs as async void, so exceptions are handled here: the catch reports and logs them, and the
    /// finally block re-renders on both paths.
    /// </summary>
    private async void File_Changed(FileChangedEventArgs e)
    {
      try
      {
        foreach (var file in e.Files)
        {
          string extension = Path.GetExtension(file.Name);
          // The extension check ignores case, so photo.JPG passes and is saved with .JPG. A
          // rejected file gets an error notice and the loop moves on to the next file.
          if (!string.Equals(extension, ".jpg", StringComparison.OrdinalIgnoreCase)
            && !string.Equals(extension, ".png", StringComparison.OrdinalIgnoreCase)
            && !string.Equals(extension, ".gif", StringComparison.OrdinalIgnoreCase))
          {
            notificationState.AddNotification("Nahrání obrázku selhalo!", NotificationStyle.Error, 2000);
            continue;
          }

          using (var stream = new MemoryStream())
          {
            // The upload is buffered in memory first. The seek back to the start is needed because
            // writing leaves the position at the end, and copying from there would produce an
            // empty file.
            await file.WriteToStreamAsync(stream);
            stream.Seek(0, SeekOrigin.Begin);

            // The new name is the current file count in four digits, for example 0003.png when
            // three images exist; that is the next free number only while the names stay
            // contiguous.
            string fileName = Path.Combine(folder, files.Length.ToString("0000") + extension);
            using (var newFile = File.Create(fileName))
            {
              await stream.CopyToAsync(newFile);
              newFile.Close();
            }
            newFileName = fileName;

            // Relisting after each save raises files.Length, so several files picked at once get
            // consecutive numbers.
            files = Directory.GetFiles(folder, "*.*", SearchOption.TopDirectoryOnly);
            modalAddFile.Hide();

            notificationState.AddNotification("Soubor obrázku nahrán", NotificationStyle.Info, 2000);
          }
        }
      }
      catch(Exception ex)
      {
        notificationState.AddNotification("Nahrání obrázku selhalo!", NotificationStyle.Error, 2000);
        NLog.LogManager.GetCurrentClassLogger().Error("ScreenSaverManager: " + ex.Message);
        await InvokeAsync(() =>
        {
          StateHasChanged();
        });
      }
      finally
      {
        await InvokeAsync(() =>
        {
          StateHasChanged();
        });
      }
    }
    private void OnProgressed(FileProgressedEventArgs e)
    {
      newFilePercentage = Convert.ToInt32(e.Percentage);
      // The size is shown in whole kilobytes: 2,500,000 bytes gives 2441, printed as '2 441 kB'
      // with the space group separator.
      newFileDescription = $"{e.File.Name} ({(e.File.Size / 1024).ToString("#,0", numberFormat)} kB) - {newFilePercentage}%";

      Task.Delay(1);
      InvokeAsync(() =>
      {
        StateHasChanged();
      });
    }

    /// <summary>
    /// Called by the browser resize service; it reads the new ratio and re-renders so the
    /// thumbnails take the new shape.
    /// </summary>
    private async Task Window_Resized()
    {
      double actualRatio = await jsRuntime.InvokeAsync<double>("getViewPortRatio");

      windowRatio = actualRatio;

      await InvokeAsync(() =>
      {
        StateHasChanged();
      });
    }

    /// <summary>
    /// Unsubscribing stops the resize service from calling into this component after it is removed.
    /// </summary>
    void IDisposable.Dispose()
    {
      browserResizeService.OnResize -= Window_Resized;
    }
  }
}
