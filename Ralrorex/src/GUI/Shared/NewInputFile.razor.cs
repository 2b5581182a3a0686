/*
 * Shows a clickable box with a file name and a percentage in place of a Blazorise FileEdit. After
 * the first render, the JS function hideElementParent hides the FileEdit's own element. Clicking
 * the box calls the JS function clickElement on that element to open the file picker. FileEdit
 * then raises Started, Progressed and Changed. Started records the name and notifies
 * LoadingStarted. Progressed updates the percentage and forwards it to LoadingProgressed. Changed
 * reads the selected file into memory and hands a fresh stream to LoadingFinished.
 */
using Blazorise;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using NLog;
using Ralrorex.Core;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Ralrorex.GUI.Shared
{
    public class NewInputFile : ComponentBase
    {
        [Inject]
        private IJSRuntime js { get; set; }

        [Inject]
        private GuiTextManager guiTextManager { get; set; }
        [Inject]
        private ControlPanel controlPanel { get; set; }
        [Inject]
        private JBlazor.PathConfig pathConfig { get; set; }

        [Parameter]
        public string FileName { get; set; }

        [Parameter]
        public string UpdateFolder { get; set; }

        [Parameter]
        public string Filter { get; set; }


        [Parameter]
        public Action<IFileEntry> LoadingStarted { get; set; }

        [Parameter]
        public Action<IFileEntry, MemoryStream> LoadingFinished { get; set; }
        [Parameter]
        public Action<IFileEntry, int> LoadingProgressed { get; set; }

        private NumberFormatInfo numberFormat;
        private FileEdit fileEdit;
        /// <summary>
        /// Starts at 100, so the box shows "100 %" before any file is picked; Progressed overwrites
        /// it.
        /// </summary>
        private int percentage = 100;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "_new-input-file");
            builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ClickFileEdit));
            builder.OpenElement(3, "div");
            builder.AddContent(4, FileName);
            builder.CloseElement();
            builder.OpenElement(5, "div");
            builder.AddContent(6, percentage);
            builder.AddContent(7, " %");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(8, "\r\n");
            builder.OpenComponent<FileEdit>(9);
            builder.AddAttribute(10, "Multiple", false);
            builder.AddAttribute(11, "Filter", Filter);
            builder.AddAttribute(12, "Started", EventCallback.Factory.Create<FileStartedEventArgs>(this, Started));
            builder.AddAttribute(13, "Changed", EventCallback.Factory.Create<FileChangedEventArgs>(this, Changed));
            builder.AddAttribute(14, "Progressed", EventCallback.Factory.Create<FileProgressedEventArgs>(this, Progressed));
            // Both JS calls need fileEdit.ElementId, so they rely on this capture having run
            // during a render.
            builder.AddComponentReferenceCapture(15, value => { fileEdit = (FileEdit)value; });
            builder.CloseComponent();
        }

        protected override async void OnAfterRender(bool firstRender)
        {
            // Only the first render hides the native input, and by then fileEdit has been
            // captured. Later renders leave it alone.
            if (firstRender)
            {
                await js.InvokeVoidAsync("hideElementParent", fileEdit.ElementId);
            }
        }

        private async void ClickFileEdit()
        {
            await js.InvokeVoidAsync("clickElement", fileEdit.ElementId);
        }

        private void Started(FileStartedEventArgs e)
        {
            // The clone uses the invariant format with a space as group separator, so 12345
            // formats with "#,0" as "12 345". A clone is needed because the invariant
            // NumberFormatInfo is read-only.
            numberFormat = (NumberFormatInfo)CultureInfo.InvariantCulture.NumberFormat.Clone();
            numberFormat.NumberGroupSeparator = " ";

            // Overwriting the FileName parameter shows the picked file's name until the parent
            // passes a new value.
            FileName = e.File.Name;

            LoadingStarted?.Invoke(e.File);

            StateHasChanged();
        }

        private async void Changed(FileChangedEventArgs e)
        {
            try
            {
                // With no file selected, nothing is reported, but the finally block still
                // re-renders.
                if (e.Files.Length == 0) return;

                IFileEntry file = e.Files.First();

                using (MemoryStream stream = new MemoryStream())
                {
                    await file.WriteToStreamAsync(stream);

                    // The stream is rewound after writing; otherwise CopyTo would start at the end
                    // and copy nothing.
                    stream.Seek(0, SeekOrigin.Begin);

                    // Unlike stream, forImport is not disposed here, so it stays readable after
                    // the using block. The LoadingFinished handler receives it positioned at 0 and
                    // is left to dispose it.
                    MemoryStream forImport = new MemoryStream();
                    stream.CopyTo(forImport);
                    forImport.Seek(0, SeekOrigin.Begin);

                    LoadingFinished?.Invoke(file, forImport);
                }
            }
            catch (Exception ex)
            {
                // Only the message is logged. Nothing is passed to LoadingFinished for a failed
                // read.
                LogManager.GetCurrentClassLogger().Error("NewInputFile.Changed(): " + ex.Message);
                await InvokeAsync(() => { StateHasChanged(); });
            }
            finally
            {
                await InvokeAsync(() => { StateHasChanged(); });
            }
        }

        private async void Progressed(FileProgressedEventArgs e)
        {
            // Convert.ToInt32 rounds to the nearest integer, with halves going to the even
            // neighbour. For example, 48.5 becomes 48 and 49.5 becomes 50.
            int p = Convert.ToInt32(e.Percentage);
            percentage = p;

            LoadingProgressed?.Invoke(e.File, Convert.ToInt32(e.Percentage));

            string text = $"{e.File.Name} ({(e.File.Size / 1024).ToString("#,0", numberFormat)} kB) - {p}%";
            await Task.Delay(1);
            // Marshalled through InvokeAsync because FileEdit's progress events may arrive while
            // the renderer is busy with other work.
            await InvokeAsync(() => { StateHasChanged(); });
        }
    }
}
