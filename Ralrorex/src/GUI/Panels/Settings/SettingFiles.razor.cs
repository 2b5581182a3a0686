/*
 * Blazor settings panel that lists the image files held by controlPanel and lets the user add,
 * replace, rename or delete them through three modals. The file input callbacks fill the shared
 * upload state (stream, streamFileType, isFileReady, newFile). AddFile or SaveFile then copies
 * that stream into a GUID-named file under pathConfig.FilesFolder and records the change through
 * controlPanel. Deletion asks for confirmation in a modal that lists the users tied to the file.
 * Event handlers attached in OnInitialized rerender the panel when the language or the file list
 * changes, and Dispose detaches them.
 */
using JBlazor;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Ralrorex.GUI.Panels.Settings
{
    /// <summary>
    /// Implements IDisposable only so that the four controlPanel event subscriptions made in
    /// OnInitialized can be removed when the renderer disposes the component.
    /// </summary>
    public class SettingFiles : ComponentBase, IDisposable
    {
        [Inject] NotificationState notificationState { get; set; }

        /// <summary>
        /// Every visible label is fetched by numeric text ID together with
        /// controlPanel.Settings.Language, so a rerender after a language change shows the new
        /// language.
        /// </summary>
        [Inject] Core.GuiTextManager guiTextManager { get; set; }
        [Inject] Core.ControlPanel controlPanel { get; set; }
        /// <summary>
        /// FilesFolder is the disk directory where uploads are written and replaced files are
        /// deleted, while the list renders images from the relative URL "files/" + FileName.
        /// </summary>
        [Inject] PathConfig pathConfig { get; set; }

        #region ATTRIBUTES

        readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        //Wrapper collapse
        bool collapsed = true;

        //MODAL: Pridanie suboru
        private Shared.NewModal modalAddFile;

        //MODAL: Editacia suboru
        private Shared.NewModal modalEditFile;

        //MODAL: Vymazanie suboru
        private Shared.NewModal modalDeleteFile;


        //BINDING: Pomenovanie suboru
        private string newFileName;

        //BINDING: Zobrazeny subor
        private string newFile;

        //NEW FILE: Je pripraveny?
        private bool isFileReady;

        //NEW FILE: Poloha v pamati
        private MemoryStream stream;

        //NEW FILE: Typ suboru
        private string streamFileType;


        //EDIT FILE: Editovany subor
        private Core.RalrorexFile selectedFile;

        //EDIT FILE:Sprava o pouzivatelovy rozsahu
        private string selectedFileUsers;

        #endregion

        #region LAYOUT

        /// <summary>
        /// The render tree is built by hand. Each sequence number is a fixed constant per call site
        /// so Blazor's diff can match frames between renders. The three modals are emitted on every
        /// render, even when the list is collapsed, so their component references are always
        /// captured before any handler calls Show or Hide on them.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            //Hlavicka a zoznam suborov
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "setting");

            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "header");
            // Clicking the header toggles the collapsed state.
            builder.AddAttribute(4, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Collapse));
            // Stopping propagation keeps the header click from also reaching handlers on enclosing
            // elements.
            builder.AddEventStopPropagationAttribute(5, "onclick", true);
            builder.OpenElement(6, "div");
            builder.AddContent(7, guiTextManager.GetTextFirstUpper(338, controlPanel.Settings.Language));
            builder.CloseElement();
            builder.CloseElement();

            // collapsed starts true, so the content and file list are only built after the header
            // has been clicked once.
            if (!collapsed)
            {
                builder.OpenElement(8, "div");
                builder.AddAttribute(9, "class", "content");

                builder.OpenElement(10, "div");
                builder.OpenComponent<Shared.NewButton>(11);
                builder.AddAttribute(12, "Type", Shared.NewButton.Style.Blue);
                builder.AddAttribute(13, "OnClick", new Action(ShowAddFile));
                builder.AddAttribute(14, "ChildContent", new RenderFragment(content =>
                    content.AddContent(15, guiTextManager.GetTextFirstUpper(339, controlPanel.Settings.Language))));
                builder.CloseComponent();
                builder.CloseElement();

                builder.OpenElement(17, "div");
                builder.AddAttribute(18, "class", "files");
                // Since C# 5, foreach gives each iteration its own file variable, so every
                // wrapper's click lambda opens the edit modal for its own file rather than the
                // last one.
                foreach (var file in controlPanel.Files)
                {
                    builder.OpenElement(19, "div");
                    builder.AddAttribute(20, "class", "file-wrapper");
                    builder.AddAttribute(21, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { ShowEditFile(file); }));

                    builder.OpenElement(22, "div");
                    builder.AddAttribute(23, "class", "file-preview");
                    builder.OpenElement(24, "img");
                    // The preview path is relative to the page, e.g. FileName "abc.png" gives src
                    // "files/abc.png".
                    builder.AddAttribute(25, "src", "files/" + file.FileName);
                    builder.CloseElement();
                    builder.CloseElement();

                    builder.OpenElement(27, "div");
                    builder.AddAttribute(28, "class", "file-name");
                    builder.OpenElement(29, "div");
                    builder.AddContent(30, file.Name);
                    builder.CloseElement();
                    builder.CloseElement();

                    builder.CloseElement();
                }
                builder.CloseElement();

                builder.CloseElement();
            }
            builder.CloseElement();

            //MODAL: Pridanie suboru
            builder.OpenComponent<Shared.NewModal>(32);
            builder.AddAttribute(33, "Size", Shared.NewModal.ModalSize.Medium);
            builder.AddAttribute(34, "ChildContent", new RenderFragment(modal =>
            {
                modal.OpenElement(35, "div");
                modal.AddAttribute(36, "class", "_new-modal-heading");
                modal.OpenElement(37, "div");
                modal.AddContent(38, guiTextManager.GetTextFirstUpper(339, controlPanel.Settings.Language));
                modal.CloseElement();
                modal.OpenElement(39, "div");
                modal.AddAttribute(40, "class", "storno");
                modal.AddAttribute(41, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { modalAddFile.Hide(); }));
                modal.AddMarkupContent(42, "×");
                modal.CloseElement();
                modal.CloseElement();

                modal.OpenElement(44, "div");
                modal.AddAttribute(45, "class", "_new-form-wrapper");
                modal.OpenElement(46, "div");
                modal.AddAttribute(47, "class", "_new-form-label");
                modal.AddContent(48, guiTextManager.GetTextFirstUpper(234, controlPanel.Settings.Language));
                modal.CloseElement();
                modal.OpenComponent<Shared.NewInputFile>(50);
                // Shows newFile as the picked name. The Filter only narrows the picker;
                // File_LoadingFinished checks the extension again.
                modal.AddAttribute(51, "FileName", newFile);
                modal.AddAttribute(52, "Filter", ".jpg, .png, .gif");
                modal.AddAttribute(53, "LoadingStarted", new Action<Blazorise.IFileEntry>(File_LoadingStarted));
                modal.AddAttribute(54, "LoadingProgressed", new Action<Blazorise.IFileEntry, int>(File_LoadingProgressed));
                modal.AddAttribute(55, "LoadingFinished", new Action<Blazorise.IFileEntry, MemoryStream>(File_LoadingFinished));
                modal.CloseComponent();
                modal.OpenElement(57, "div");
                modal.AddAttribute(58, "class", "_new-form-label");
                modal.AddContent(59, guiTextManager.GetTextFirstUpper(3, controlPanel.Settings.Language));
                modal.CloseElement();
                modal.OpenComponent<Shared.NewInputText>(61);
                modal.AddAttribute(62, "Value", newFileName);
                modal.AddAttribute(63, "Placeholder", guiTextManager.GetTextFirstUpper(3, controlPanel.Settings.Language));
                // Only stores the name. The Add button's Disabled state depends on isFileReady
                // alone, so no rerender is needed here.
                modal.AddAttribute(64, "OnChange", new Action<string>(value => { newFileName = value; }));
                modal.CloseComponent();
                modal.CloseElement();

                modal.OpenElement(66, "div");
                modal.AddAttribute(67, "class", "_new-modal-buttons");
                modal.OpenComponent<Shared.NewButton>(68);
                // The Add button stays disabled until an upload has reported 100% and passed the
                // extension check.
                modal.AddAttribute(69, "Disabled", !isFileReady);
                modal.AddAttribute(70, "Type", Shared.NewButton.Style.Blue);
                modal.AddAttribute(71, "OnClick", new Action(AddFile));
                modal.AddAttribute(72, "ChildContent", new RenderFragment(content =>
                    content.AddContent(73, guiTextManager.GetTextFirstUpper(339, controlPanel.Settings.Language))));
                modal.CloseComponent();
                modal.OpenComponent<Shared.NewButton>(75);
                modal.AddAttribute(76, "Type", Shared.NewButton.Style.Gray);
                modal.AddAttribute(77, "OnClick", new Action(() => { modalAddFile.Hide(); }));
                modal.AddAttribute(78, "ChildContent", new RenderFragment(content =>
                    content.AddContent(79, guiTextManager.GetTextFirstUpper(4, controlPanel.Settings.Language))));
                modal.CloseComponent();
                modal.CloseElement();
            }));
            // Stores the rendered modal instance in modalAddFile so that ShowAddFile, AddFile and
            // the close handlers can call Show and Hide on it.
            builder.AddComponentReferenceCapture(80, value => modalAddFile = (Shared.NewModal)value);
            builder.CloseComponent();

            //MODAL: Editacia suboru
            builder.OpenComponent<Shared.NewModal>(82);
            builder.AddAttribute(83, "Size", Shared.NewModal.ModalSize.Medium);
            builder.AddAttribute(84, "ChildContent", new RenderFragment(modal =>
            {
                modal.OpenElement(85, "div");
                modal.AddAttribute(86, "class", "_new-modal-heading");
                modal.OpenElement(87, "div");
                modal.AddContent(88, guiTextManager.GetTextFirstUpper(340, controlPanel.Settings.Language));
                modal.CloseElement();
                modal.OpenElement(89, "div");
                modal.AddAttribute(90, "class", "storno");
                modal.AddAttribute(91, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { modalEditFile.Hide(); }));
                modal.AddMarkupContent(92, "×");
                modal.CloseElement();
                modal.CloseElement();

                modal.OpenElement(94, "div");
                modal.AddAttribute(95, "class", "_new-form-wrapper");
                modal.OpenElement(96, "div");
                modal.AddAttribute(97, "class", "_new-form-label");
                modal.AddContent(98, guiTextManager.GetTextFirstUpper(234, controlPanel.Settings.Language));
                modal.CloseElement();
                modal.OpenComponent<Shared.NewInputFile>(100);
                // The edit modal reuses the same upload callbacks, so picking an image here
                // overwrites newFile and stream, and SaveFile then treats it as a replacement.
                modal.AddAttribute(101, "FileName", newFile);
                modal.AddAttribute(102, "Filter", ".jpg, .png, .gif");
                modal.AddAttribute(103, "LoadingStarted", new Action<Blazorise.IFileEntry>(File_LoadingStarted));
                modal.AddAttribute(104, "LoadingProgressed", new Action<Blazorise.IFileEntry, int>(File_LoadingProgressed));
                modal.AddAttribute(105, "LoadingFinished", new Action<Blazorise.IFileEntry, MemoryStream>(File_LoadingFinished));
                modal.CloseComponent();
                modal.OpenElement(107, "div");
                modal.AddAttribute(108, "class", "_new-form-label");
                modal.AddContent(109, guiTextManager.GetTextFirstUpper(3, controlPanel.Settings.Language));
                modal.CloseElement();
                modal.OpenComponent<Shared.NewInputText>(111);
                modal.AddAttribute(112, "Value", newFileName);
                modal.AddAttribute(113, "Placeholder", guiTextManager.GetTextFirstUpper(3, controlPanel.Settings.Language));
                modal.AddAttribute(114, "OnChange", new Action<string>(value =>
                {
                    newFileName = value;
                    // The rerender is required because the Save button's Disabled state comes from
                    // NeedSave, which compares newFileName with the stored name.
                    StateHasChanged();
                }));
                modal.CloseComponent();
                modal.CloseElement();

                modal.OpenElement(116, "div");
                modal.AddAttribute(117, "class", "_new-modal-buttons");
                modal.OpenComponent<Shared.NewButton>(118);
                // Example: right after ShowEditFile, isFileReady is true and newFile and
                // newFileName equal the stored values, so NeedSave is false and Save is disabled.
                // Typing a different name makes NeedSave true and enables it. An upload still in
                // progress sets isFileReady to false and disables it again.
                modal.AddAttribute(119, "Disabled", !NeedSave() || !isFileReady);
                modal.AddAttribute(120, "Type", Shared.NewButton.Style.Blue);
                modal.AddAttribute(121, "OnClick", new Action(SaveFile));
                modal.AddAttribute(122, "ChildContent", new RenderFragment(content =>
                    content.AddContent(123, guiTextManager.GetTextFirstUpper(340, controlPanel.Settings.Language))));
                modal.CloseComponent();
                modal.OpenComponent<Shared.NewButton>(125);
                modal.AddAttribute(126, "Type", Shared.NewButton.Style.Red);
                modal.AddAttribute(127, "OnClick", new Action(ShowDeleteFile));
                modal.AddAttribute(128, "ChildContent", new RenderFragment(content =>
                    content.AddContent(129, guiTextManager.GetTextFirstUpper(29, controlPanel.Settings.Language))));
                modal.CloseComponent();
                modal.OpenComponent<Shared.NewButton>(131);
                modal.AddAttribute(132, "Type", Shared.NewButton.Style.Gray);
                modal.AddAttribute(133, "OnClick", new Action(() => { modalEditFile.Hide(); }));
                modal.AddAttribute(134, "ChildContent", new RenderFragment(content =>
                    content.AddContent(135, guiTextManager.GetTextFirstUpper(4, controlPanel.Settings.Language))));
                modal.CloseComponent();
                modal.CloseElement();
            }));
            builder.AddComponentReferenceCapture(136, value => modalEditFile = (Shared.NewModal)value);
            builder.CloseComponent();

            //MODAL: Vymazanie suboru
            builder.OpenComponent<Shared.NewModal>(138);
            builder.AddAttribute(139, "Size", Shared.NewModal.ModalSize.Medium);
            builder.AddAttribute(140, "ChildContent", new RenderFragment(modal =>
            {
                modal.OpenElement(141, "div");
                modal.AddAttribute(142, "class", "_new-modal-heading");
                modal.OpenElement(143, "div");
                modal.AddContent(144, guiTextManager.GetTextFirstUpper(29, controlPanel.Settings.Language));
                modal.CloseElement();
                modal.OpenElement(145, "div");
                modal.AddAttribute(146, "class", "storno");
                modal.AddAttribute(147, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { modalDeleteFile.Hide(); }));
                modal.AddMarkupContent(148, "×");
                modal.CloseElement();
                modal.CloseElement();

                modal.OpenElement(150, "div");
                modal.AddAttribute(151, "class", "_new-form-wrapper");
                modal.OpenElement(152, "div");
                modal.AddAttribute(153, "class", "_new-form-text");
                modal.AddContent(154, guiTextManager.GetTextFirstUpper(350, controlPanel.Settings.Language));
                modal.AddContent(155, ": ");
                // selectedFileUsers is filled by ShowDeleteFile just before this modal is shown.
                modal.AddContent(156, selectedFileUsers);
                modal.CloseElement();
                modal.OpenElement(158, "div");
                modal.AddAttribute(159, "class", "_new-form-text");
                modal.AddContent(160, guiTextManager.GetTextFirstUpper(351, controlPanel.Settings.Language));
                modal.CloseElement();
                modal.CloseElement();

                modal.OpenElement(162, "div");
                modal.AddAttribute(163, "class", "_new-modal-buttons");
                modal.OpenComponent<Shared.NewButton>(164);
                modal.AddAttribute(165, "Type", Shared.NewButton.Style.Red);
                modal.AddAttribute(166, "OnClick", new Action(DeleteFile));
                modal.AddAttribute(167, "ChildContent", new RenderFragment(content =>
                    content.AddContent(168, guiTextManager.GetTextFirstUpper(29, controlPanel.Settings.Language))));
                modal.CloseComponent();
                modal.OpenComponent<Shared.NewButton>(170);
                modal.AddAttribute(171, "Type", Shared.NewButton.Style.Gray);
                modal.AddAttribute(172, "OnClick", new Action(() => { modalDeleteFile.Hide(); }));
                modal.AddAttribute(173, "ChildContent", new RenderFragment(content =>
                    content.AddContent(174, guiTextManager.GetTextFirstUpper(4, controlPanel.Settings.Language))));
                modal.CloseComponent();
                modal.CloseElement();
            }));
            // The delete modal opens on top of the edit modal, and DeleteFile hides both.
            builder.AddComponentReferenceCapture(175, value => modalDeleteFile = (Shared.NewModal)value);
            builder.CloseComponent();
        }

        #endregion

        #region INITIALIZATION

        /// <summary>
        /// Each subscription here must be matched by a removal in Dispose, or controlPanel keeps
        /// calling into a disposed component.
        /// </summary>
        protected override void OnInitialized()
        {
            this.controlPanel.Settings.LanguageChanged += this.Settings_LanguageChanged;
            this.controlPanel.FileAdded += this.ControlPanel_FilesChanged;
            this.controlPanel.FileRemoved += this.ControlPanel_FilesChanged;
            this.controlPanel.FileSaved += this.ControlPanel_FilesChanged;
        }

        #endregion

        #region EVENTS

        /// <summary>
        /// COLLAPSE: Kolaps submenu
        /// </summary>
        private void Collapse()
        {
            // Toggles the list. StateHasChanged is called explicitly because Collapse is also the
            // target of the header's EventCallback.
            collapsed = !collapsed;
            StateHasChanged();
        }


        /// <summary>
        /// ADD: Ulozenie noveho suboru
        /// </summary>
        private async void AddFile()
        {
            // With no accepted stream, nothing is written or recorded and the modal just closes.
            if (stream != null)
            {
                try
                {
                    // Kopirovanie suboru do folderu files
                    string guid = Guid.NewGuid().ToString();
                    // The stored name is a fresh GUID plus the lowercased extension, e.g. ".PNG"
                    // becomes "<guid>.png", so uploads with the same original name do not
                    // overwrite each other.
                    newFile = guid + streamFileType.ToLower();

                    string toFile = System.IO.Path.Combine(pathConfig.FilesFolder, newFile);
                    // File.Create creates or truncates the target path, then the uploaded bytes
                    // are copied into it.
                    using (FileStream newFileStream = System.IO.File.Create(toFile))
                    {
                        await stream.CopyToAsync(newFileStream);
                        newFileStream.Close();
                    }


                    //Ulozenie a pridanie novoho suboru do database
                    var ralrorexFile = new Core.RalrorexFile(guid, streamFileType.Replace(".", "").ToLower(), newFileName, "");
                    // InitializeFile is called on the new object before AddFile records it, and
                    // the same order is kept in SaveFile.
                    controlPanel.InitializeFile(ralrorexFile);
                    controlPanel.AddFile(ralrorexFile);


                }
                catch (Exception e)
                {
                    // Failures are logged with the exception message only. Control then falls
                    // through to the Hide call, so the modal closes either way.
                    NLog.LogManager.GetCurrentClassLogger().Error("SettingFiles.AddFile(): " + e.Message);
                }

            }
            this.modalAddFile.Hide();
        }

        /// <summary>
        /// ADD: Ukazanie modalu na pridavanie
        /// </summary>
        private void ShowAddFile()
        {
            //Vynulovanie dat
            isFileReady = false;

            //Vynulovanie dat
            newFile = "";
            newFileName = "";

            this.modalAddFile.Show();
        }

        /// <summary>
        /// EDIT: Vstup do modalu na upravu obrazka
        /// </summary>
        /// <param name="file"></param>
        private void ShowEditFile(Core.RalrorexFile file)
        {
            //Ked je obrazok ready
            isFileReady = true;

            // Displej subor
            newFile = file.FileName;
            // Copying the stored values makes NeedSave start as false, so Save is enabled only
            // after the user changes something.
            newFileName = file.Name;

            //Vyberst obrazok
            selectedFile = file;

            //Ukaz modal
            this.modalEditFile.Show();
        }

        /// <summary>
        /// DETECT: Ci treba ulozit?
        /// </summary>
        /// <returns></returns>
        private bool NeedSave()
        {
            //Nema co editovat ak sa nevolal modal
            if (selectedFile == null) return false;

            //Nech sa aspon nieco zmenilo
            return (selectedFile.FileName != newFile || selectedFile.Name != newFileName);
        }

        /// <summary>
        /// EDIT: Ulozenie zmien
        /// </summary>
        private async void SaveFile()
        {
            // Does nothing except close the modal when no file was opened for editing.
            if (selectedFile != null)
            {
                //Zmenenie suboru za zmeny
                if (newFile.ToLower() != selectedFile.FileName.ToLower() && stream != null)
                {
                    try
                    {
                        // The old path is captured before GUID and Type change, because FileName
                        // afterwards names the new file.
                        string oldFileName = System.IO.Path.Combine(pathConfig.FilesFolder, selectedFile.FileName);

                        // Kopirovanie suboru do folderu files
                        string guid = System.Guid.NewGuid().ToString();
                        newFile = guid + streamFileType.ToLower();

                        string toFile = System.IO.Path.Combine(pathConfig.FilesFolder, newFile);
                        using (FileStream newFileStream = System.IO.File.Create(toFile))
                        {
                            await stream.CopyToAsync(newFileStream);
                            newFileStream.Close();
                        }

                        //Ulozenie do databazy
                        selectedFile.GUID = guid;
                        selectedFile.Type = streamFileType.ToLower().Replace(".", "");
                        selectedFile.Name = newFileName;
                        controlPanel.InitializeFile(selectedFile);
                        controlPanel.SaveFile(selectedFile);


                        //Vymazanie stareho
                        if (System.IO.File.Exists(oldFileName))
                        {
                            System.IO.File.Delete(oldFileName);
                        }

                    }
                    catch (Exception e)
                    {
                        NLog.LogManager.GetCurrentClassLogger().Error("SettingFiles.AddFile(): " + e.Message);
                    }
                }

                //Ulozenie zmeneneho mena
                selectedFile.Name = newFileName;
                // Runs on every save. In the replacement path this is a second SaveFile call with
                // the same object, and otherwise it stores just the rename.
                controlPanel.SaveFile(selectedFile);
            }
            this.modalEditFile.Hide();
        }

        /// <summary>
        /// DELETE: Ukazat subor na vymazanie
        /// </summary>
        private void ShowDeleteFile()
        {
            //Zoznam pouzivatelov vybraneho suboru
            if (selectedFile != null)
            {
                // Collects the users whose extensions reference the selected file, so the
                // confirmation can name them.
                var userExtensions = controlPanel.GetUserExtensions(selectedFile);
                var userNames = new List<string>();
                foreach (var userExtension in userExtensions)
                {
                    userNames.Add(userExtension.UserName);
                }
                // With no users, text 352 is shown. Otherwise the names are comma-joined, e.g.
                // "userA, userB".
                selectedFileUsers = userExtensions.Count == 0 ? guiTextManager.GetText(352, controlPanel.Settings.Language) : String.Join(", ", userNames); ;

                this.modalDeleteFile.Show(1010);
            }
            else this.modalEditFile.Hide();
        }

        /// <summary>
        /// DELETE: Vymazanie suboru
        /// </summary>
        private void DeleteFile()
        {
            //Vymazanie vybraneho suboru
            if (selectedFile != null)
            {
                // Removal goes through controlPanel, whose FileRemoved event rerenders this panel
                // through ControlPanel_FilesChanged.
                controlPanel.RemoveFile(selectedFile);
            }
            this.modalDeleteFile.Hide();
            // The edit modal is hidden as well, because its selected file no longer exists.
            this.modalEditFile.Hide();

        }


        /// <summary>
        /// FILE INPUT: Zaciatok nacitania suboru
        /// </summary>
        /// <param name="fileEntry"></param>
        private void File_LoadingStarted(Blazorise.IFileEntry fileEntry)
        {
            //Pripravor to uploadu suboru
            isFileReady = false;

            //Nastav displej file
            newFile = fileEntry.Name;
        }

        /// <summary>
        /// FILE INPUT : Zmenenie buttonu
        /// </summary>
        /// <param name="fileEntry"></param>
        /// <param name="percentage"></param>
        private void File_LoadingProgressed(Blazorise.IFileEntry fileEntry, int percentage)
        {
            //Jediny ready ukazatel ktory mam
            isFileReady = percentage >= 100;

            //Nakresli
            StateHasChanged();
        }

        /// <summary>
        /// FILE INPUT PROCCESING: Vyhodnotenie
        /// </summary>
        /// <param name="fileEntry"></param>
        /// <param name="memoryStream"></param>
        private void File_LoadingFinished(Blazorise.IFileEntry fileEntry, System.IO.MemoryStream memoryStream)
        {
            //Poloha v pamati
            newFile = fileEntry.Name;
            // Keeps the loaded MemoryStream of a .jpg, .png or .gif for AddFile or SaveFile to copy
            // from. The extension keeps its dot and original case, e.g. "photo.JPG" gives ".JPG". A
            // name without an extension gives an empty string.
            stream = memoryStream;
            // The extension check is case-insensitive, so ".JPG" passes.
            streamFileType = System.IO.Path.GetExtension(fileEntry.Name);
            // Anything outside the three extensions is rejected, including ".jpeg" and an empty
            // extension. stream becomes null and isFileReady false, so Add and Save stay disabled
            // while newFile still shows the rejected name.
            if (!new[] { ".jpg", ".png", ".gif" }.Contains(streamFileType.ToLower()))
            {
                stream = null;
                isFileReady = false;
            }

            //Obnovenie stranky
            this.StateHasChanged();
        }

        #endregion

        #region COMPONENTS


        void Settings_LanguageChanged()
        {
            // Dispatches the rerender through InvokeAsync, since the event can be raised outside
            // the component's renderer context.
            InvokeAsync(() => { StateHasChanged(); });
        }

        /// <summary>
        /// All three file events share this handler, and the file argument is not needed because
        /// the whole list is rebuilt from controlPanel.Files.
        /// </summary>
        void ControlPanel_FilesChanged(Core.RalrorexFile file)
        {
            InvokeAsync(() => { StateHasChanged(); });
        }


        #endregion

        #region DISPOSE

        /// <summary>
        /// Detaches exactly the four handlers attached in OnInitialized, so controlPanel no longer
        /// holds references to this component after it is removed.
        /// </summary>
        void IDisposable.Dispose()
        {
            this.controlPanel.Settings.LanguageChanged -= this.Settings_LanguageChanged;
            this.controlPanel.FileAdded -= this.ControlPanel_FilesChanged;
            this.controlPanel.FileRemoved -= this.ControlPanel_FilesChanged;
            this.controlPanel.FileSaved -= this.ControlPanel_FilesChanged;
        }

        #endregion


    }

}
