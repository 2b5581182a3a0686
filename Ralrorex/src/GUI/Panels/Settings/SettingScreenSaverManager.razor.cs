/*
 * Shows a modal dialog for choosing screen saver images and a display size for each one. The
 * caller passes the current choice as text to Show, which parses it into selectedFiles and opens
 * the modal. In the dialog, the upper list sets the size of each chosen image and the lower list
 * shows every file of the control panel, where a click toggles that file's selection. Save or
 * closing the dialog reports back through OnFinish, with the joined new selection or with the
 * unchanged original text. Handlers on the control panel's file and language events re-render the
 * dialog, and Dispose removes them again.
 */
using JBlazor;
using System.Collections.Generic;
using Ralrorex.Core;
using Ralrorex.GUI.Shared;
using System.Linq;
using System;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Identity;
using Action = System.Action;

namespace Ralrorex.GUI.Panels.Settings
{
    public class SettingScreenSaverManager : ComponentBase, IDisposable
    {
        [Inject]
        private NotificationState notificationState { get; set; }

        [Inject]
        private GuiTextManager guiTextManager { get; set; }

        [Inject]
        private ControlPanel controlPanel { get; set; }

        [Inject]
        private UserExtensionManager userExtensionManager { get; set; }

        [Inject]
        private UserManager<JBlazor.IdentityUser> userManager { get; set; }

        /// <summary>
        /// Receives the resulting selection text each time the dialog closes: the new text after
        /// Save, otherwise the text that Show was given.
        /// </summary>
        [Parameter]
        public Action<string> OnFinish { get; set; }

        /// <summary>
        /// ParseFiles matches a size by its first letter, so these entries must keep distinct first
        /// letters: "c", "s" and "z".
        /// </summary>
        private List<string> imgSizes = new List<string>()
        {
            "center",
            "stretch",
            "zoom"
        };

        /// <summary>
        /// originalFiles is the text passed to Show and is handed back on cancel. newFiles is set
        /// only by Save.
        /// </summary>
        private string originalFiles;
        private string newFiles;

        private List<RalrorexFileSetting> selectedFiles = new List<RalrorexFileSetting>();
        
        /// <summary>
        /// Assigned by the reference capture during the first render, so Show must not be called
        /// before this component has rendered.
        /// </summary>
        private NewModal modal;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<NewModal>(0);
            builder.AddAttribute(1, "Size", NewModal.ModalSize.Large);
            builder.AddAttribute(2, "ChildContent", (RenderFragment)RenderModalContent);
            builder.AddComponentReferenceCapture(3, value => modal = (NewModal)value);
            builder.CloseComponent();
        }

        private void RenderModalContent(RenderTreeBuilder content)
        {
            content.OpenElement(0, "div");
            content.AddAttribute(1, "class", "_new-modal-heading");
            content.OpenElement(2, "div");
            content.AddContent(3, GetText(338));
            content.CloseElement();
            content.OpenElement(4, "div");
            content.AddAttribute(5, "class", "storno");
            // The close cross acts like the gray button: it reports the original text.
            content.AddAttribute(6, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Hide(false)));
            content.AddMarkupContent(7, "×");
            content.CloseElement();
            content.CloseElement();

            content.AddMarkupContent(8, "\r\n ");

            content.OpenElement(9, "div");
            content.AddAttribute(10, "class", "_new-form-wrapper");
            content.OpenElement(11, "div");
            content.AddAttribute(12, "class", "_new-form-label-group");
            content.AddContent(13, GetText(348));
            content.CloseElement();
            content.CloseElement();

            content.AddMarkupContent(14, "\r\n ");

            content.OpenElement(15, "div");
            content.AddAttribute(16, "class", "files");
            // Selected images appear in the order they were selected. Each select's lambda
            // captures its own loop variable, so a change sets the size of that one setting only.
            foreach (RalrorexFileSetting file in selectedFiles)
            {
                content.OpenElement(17, "div");
                content.AddAttribute(18, "class", "file-wrapper file-wrapper-saver");

                content.OpenElement(19, "div");
                content.AddAttribute(20, "class", "select-wrapper");
                content.OpenComponent<NewSelect<string>>(21);
                content.AddAttribute(22, "Items", imgSizes);
                content.AddAttribute(23, "SelectedItem", file.Size);
                content.AddAttribute(24, "GetItemLabel", new Func<string, string>(item => item));
                content.AddAttribute(25, "SelectionChanged", new Action<string>(item =>
                {
                    file.Size = item;
                    StateHasChanged();
                }));
                content.CloseComponent();
                content.CloseElement();

                content.AddMarkupContent(26, "\r\n    ");

                content.OpenElement(27, "div");
                content.AddAttribute(28, "class", "file-preview");
                content.OpenElement(29, "img");
                // The preview URL is relative and is built from the file name under files/.
                content.AddAttribute(30, "src", "files/" + file.RalrorexFile.FileName);
                content.CloseElement();
                content.CloseElement();

                content.AddMarkupContent(31, "\r\n    ");

                content.OpenElement(32, "div");
                content.AddAttribute(33, "class", "file-name");
                content.OpenElement(34, "div");
                content.AddContent(35, file.RalrorexFile.Name);
                content.CloseElement();
                content.CloseElement();

                content.CloseElement();
            }
            content.CloseElement();

            content.AddMarkupContent(36, "\r\n ");

            content.OpenElement(37, "div");
            content.AddAttribute(38, "class", "_new-form-wrapper");
            content.AddMarkupContent(39, "<div class=\"_new-form-label-group\"><hr></div>\r\n  ");
            content.OpenElement(40, "div");
            content.AddAttribute(41, "class", "_new-form-label-group");
            content.AddContent(42, GetText(349));
            content.CloseElement();
            content.CloseElement();

            content.AddMarkupContent(43, "\r\n ");

            content.OpenElement(44, "div");
            content.AddAttribute(45, "class", "files");
            // Lists every file of the control panel. A click toggles the file in selectedFiles,
            // and IsSelectedFile decides whether the check mark is drawn.
            foreach (RalrorexFile file in controlPanel.Files)
            {
                content.OpenElement(46, "div");
                content.AddAttribute(47, "class", "file-wrapper");
                content.AddAttribute(48, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectFile(file)));

                content.OpenElement(49, "div");
                content.AddAttribute(50, "class", "file-preview");
                content.OpenElement(51, "img");
                content.AddAttribute(52, "src", "files/" + file.FileName);
                content.CloseElement();
                content.CloseElement();

                content.AddMarkupContent(53, "\r\n    ");

                content.OpenElement(54, "div");
                content.AddAttribute(55, "class", "file-name");
                content.OpenElement(56, "div");
                content.AddContent(57, file.Name);
                content.CloseElement();
                content.CloseElement();

                if (IsSelectedFile(file))
                {
                    content.AddMarkupContent(58, "<div class=\"selected\"><i class=\"fas fa-check\"></i></div>");
                }

                content.CloseElement();
            }
            content.CloseElement();

            content.AddMarkupContent(59, "\r\n ");

            content.OpenElement(60, "div");
            content.AddAttribute(61, "class", "_new-modal-buttons");

            content.OpenComponent<NewButton>(62);
            content.AddAttribute(63, "Type", NewButton.Style.Blue);
            content.AddAttribute(64, "OnClick", new Action(Save));
            content.AddAttribute(65, "ChildContent", (RenderFragment)(label => label.AddContent(0, GetText(329))));
            content.CloseComponent();

            content.AddMarkupContent(66, "\r\n  ");

            content.OpenComponent<NewButton>(67);
            content.AddAttribute(68, "Type", NewButton.Style.Gray);
            content.AddAttribute(69, "OnClick", new Action(() => Hide(false)));
            content.AddAttribute(70, "ChildContent", (RenderFragment)(label => label.AddContent(0, GetText(4))));
            content.CloseComponent();

            content.CloseElement();
        }

        private string GetText(int id)
        {
            return guiTextManager.GetTextFirstUpper(id, controlPanel.Settings.Language);
        }

        protected override void OnInitialized()
        {
            controlPanel.Settings.LanguageChanged += Settings_LanguageChanged;
            controlPanel.FileAdded += ControlPanel_FileAdded;
            controlPanel.FileRemoved += ControlPanel_FileRemoved;
            controlPanel.FileSaved += ControlPanel_FileSaved;
        }

        /// <summary>
        /// Both overloads discard any earlier unsaved edits by parsing the given text again before
        /// opening the modal. The second overload also passes a z-index to the modal.
        /// </summary>
        public void Show(string files)
        {
            originalFiles = files;
            ParseFiles(originalFiles);
            modal.Show();
        }

        public void Show(int zIndex, string files)
        {
            originalFiles = files;
            ParseFiles(originalFiles);
            modal.Show(zIndex);
        }

        /// <summary>
        /// Expects entries separated by "|", each an id and a size letter separated by ":". For
        /// example, "12:s|7:z" yields the file with id 12 sized "stretch", then id 7 sized "zoom".
        /// An entry whose id matches no file is dropped. An entry with a known id but no part after
        /// ":" throws IndexOutOfRangeException inside the try and is dropped as well. An unknown
        /// letter leaves Size null.
        /// </summary>
        private void ParseFiles(string files)
        {
            selectedFiles = new List<RalrorexFileSetting>();
            foreach (string entry in files.Split("|"))
            {
                string[] parts = entry.Split(":");
                try
                {
                    RalrorexFile ralrorexFile = controlPanel.Files.Find(f => f.Id.ToString() == parts[0]);
                    if (ralrorexFile != null)
                    {
                        RalrorexFileSetting fileSetting = new RalrorexFileSetting(ralrorexFile);
                        fileSetting.Size = imgSizes.Find(s => s.First().ToString() == parts[1]);
                        selectedFiles.Add(fileSetting);
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Joins the string form of each selected setting with "|", the separator ParseFiles splits
        /// on, then closes the dialog and reports that text.
        /// </summary>
        private void Save()
        {
            newFiles = string.Join("|", selectedFiles);
            Hide(true);
        }

        /// <summary>
        /// Returns true at the first selected setting that Equals reports as matching the given
        /// file. The result decides whether the check mark is drawn.
        /// </summary>
        private bool IsSelectedFile(RalrorexFile ralrorexFile)
        {
            foreach (RalrorexFileSetting fileSetting in selectedFiles)
            {
                if (fileSetting.Equals(ralrorexFile))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The callback runs before modal.Hide, so the caller receives the result before the dialog
        /// is hidden.
        /// </summary>
        private void Hide(bool save)
        {
            OnFinish?.Invoke(save ? newFiles : originalFiles);
            modal.Hide();
        }

        /// <summary>
        /// Toggles by file id. An unselected file is appended with a new setting. A selected file
        /// is removed together with its chosen size, so selecting it again starts from a new
        /// setting.
        /// </summary>
        private void SelectFile(RalrorexFile file)
        {
            int index = selectedFiles.FindIndex(f => f.RalrorexFile.Id == file.Id);
            if (index < 0)
            {
                selectedFiles.Add(new RalrorexFileSetting(file));
            }
            else
            {
                selectedFiles.RemoveAt(index);
            }
            StateHasChanged();
        }

        private void Settings_LanguageChanged()
        {
            InvokeAsync(StateHasChanged);
        }

        /// <summary>
        /// Keeps the lower list current when the control panel's files change. InvokeAsync sends
        /// the re-render to this component's rendering context, since these events may be raised
        /// from elsewhere.
        /// </summary>
        private void ControlPanel_FileAdded(RalrorexFile file)
        {
            InvokeAsync(StateHasChanged);
        }

        private void ControlPanel_FileRemoved(RalrorexFile file)
        {
            InvokeAsync(StateHasChanged);
        }

        private void ControlPanel_FileSaved(RalrorexFile file)
        {
            InvokeAsync(StateHasChanged);
        }

        /// <summary>
        /// Removes all four handlers added in OnInitialized, so the control panel no longer calls
        /// this component after it is disposed.
        /// </summary>
        void IDisposable.Dispose()
        {
            controlPanel.Settings.LanguageChanged -= Settings_LanguageChanged;
            controlPanel.FileAdded -= ControlPanel_FileAdded;
            controlPanel.FileRemoved -= ControlPanel_FileRemoved;
            controlPanel.FileSaved -= ControlPanel_FileSaved;
        }
    }
}
