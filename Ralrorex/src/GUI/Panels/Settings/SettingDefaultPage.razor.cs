/*
 * Renders a collapsible settings block where the user picks the startup page, the startup object
 * and whether guests are allowed. The three choices are kept in local fields, seeded from
 * controlPanel.Settings by LoadDefaults, and changed only in memory by the select and switch
 * callbacks. Save writes them back and persists them, while Cancel reloads them. Events from
 * controlPanel refresh the object list or the fields and re-render through InvokeAsync.
 * OnInitialized subscribes to these events and Dispose detaches the same handlers.
 */
using JBlazor;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using NLog;
using Ralrorex.Core;
using Ralrorex.GUI.Shared;
using System;
using System.Collections.Generic;
using Action = System.Action;

namespace Ralrorex.GUI.Panels.Settings
{
   public class SettingDefaultPage : ComponentBase, IDisposable
   {
      #region Injections
      [Inject]
      private NotificationState notificationState { get; set; }

      [Inject]
      private GuiTextManager guiTextManager { get; set; }

      [Inject]
      private ControlPanel controlPanel { get; set; }
      #endregion

      #region Variablen
      private NLog.Logger logger = LogManager.GetCurrentClassLogger();

      /// <summary>
      /// The page starts collapsed, so on first render only the header is built and the form
      /// appears after the first header click.
      /// </summary>
      bool collapsed = true;

      private string startupPage;
      /// <summary>
      /// These fixed keys are both the select items and the values compared in GetPageText, so a
      /// new entry needs a matching branch there.
      /// </summary>
      List<string> pages = new List<string> { "Floorplans-Groups", "Floorplans-Nodes", "Buttons" };
      private string startupObj;
      /// <summary>
      /// Holds object ids as strings, produced by LoadObjects from the Id of each floorplan or
      /// button panel.
      /// </summary>
      List<string>  objects = new List<string>();

      bool guestAllowed;
      #endregion

      #region Render
      /// <summary>
      /// Sequence numbers are hard-coded and must stay constant for each call site so the renderer
      /// can diff frames. Numbers in the two label branches differ because both are separate call
      /// sites.
      /// </summary>
      protected override void BuildRenderTree(RenderTreeBuilder builder)
      {
         builder.OpenElement(0, "div");
         builder.AddAttribute(1, "class", "setting");

         builder.OpenElement(2, "div");
         builder.AddAttribute(3, "class", "header");
         builder.AddAttribute(4, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Collapse));
         // Stops the header click from bubbling to enclosing elements, so only this block toggles.
         builder.AddEventStopPropagationAttribute(5, "onclick", true);
         builder.OpenElement(6, "div");
         builder.AddContent(7, guiTextManager.GetTextFirstUpper(271, controlPanel.Settings.Language));
         builder.CloseElement();
         builder.CloseElement();

         // While collapsed, none of the form is built, so the select, switch and buttons below
         // exist only while expanded.
         if (!collapsed)
         {
            builder.OpenElement(8, "div");
            builder.AddAttribute(9, "class", "content");

            // start page
            builder.OpenElement(10, "div");
            builder.AddAttribute(11, "class", "form-line");
            builder.OpenElement(12, "div");
            builder.AddAttribute(13, "class", "form-line-label");
            builder.AddContent(14, guiTextManager.GetTextFirstUpper(273, controlPanel.Settings.Language));
            builder.CloseElement();
            builder.AddMarkupContent(15, "\r\n    ");
            builder.OpenElement(16, "div");
            builder.AddAttribute(17, "class", "form-line-text select-wrapper");
            builder.OpenComponent<NewSelect<string>>(18);
            builder.AddAttribute(19, "SelectedItem", startupPage);
            builder.AddAttribute(20, "Items", pages);
            builder.AddAttribute(21, "GetItemLabel", new Func<string, string>(GetPageText));
            // Changing the page replaces the object list, because the valid ids depend on whether
            // a floorplan page or the buttons page is selected.
            builder.AddAttribute(22, "SelectionChanged", new Action<string>(value =>
            {
               startupPage = value;
               objects = LoadObjects();
               StateHasChanged();
            }));
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(23, "\r\n   ");

            // start object
            builder.OpenElement(24, "div");
            builder.AddAttribute(25, "class", "form-line");
            // Both floorplan keys contain "Floorplan", so they share text 190 as the label, and
            // every other page, here only "Buttons", shows text 336.
            if (startupPage.Contains("Floorplan"))
            {
               builder.OpenElement(26, "div");
               builder.AddAttribute(27, "class", "form-line-label");
               builder.AddContent(28, guiTextManager.GetTextFirstUpper(190, controlPanel.Settings.Language));
               builder.CloseElement();
            }
            else
            {
               builder.OpenElement(29, "div");
               builder.AddAttribute(30, "class", "form-line-label");
               builder.AddContent(31, guiTextManager.GetTextFirstUpper(336, controlPanel.Settings.Language));
               builder.CloseElement();
            }
            builder.OpenElement(32, "div");
            builder.AddAttribute(33, "class", "form-line-text select-wrapper");
            builder.OpenComponent<NewSelect<string>>(34);
            builder.AddAttribute(35, "SelectedItem", startupObj);
            builder.AddAttribute(36, "Items", objects);
            builder.AddAttribute(37, "GetItemLabel", new Func<string, string>(GetObjName));
            builder.AddAttribute(38, "SelectionChanged", new Action<string>(value =>
            {
               startupObj = value;
               StateHasChanged();
            }));
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(39, "\r\n   ");

            // guest allowed
            builder.OpenElement(40, "div");
            builder.AddAttribute(41, "class", "form-line");
            builder.OpenElement(42, "div");
            builder.AddAttribute(43, "class", "form-line-label");
            builder.AddContent(44, guiTextManager.GetTextFirstUpper(272, controlPanel.Settings.Language));
            builder.CloseElement();
            builder.AddMarkupContent(45, "\r\n    ");
            builder.OpenElement(46, "div");
            builder.AddAttribute(47, "class", "form-line-text");
            builder.OpenComponent<NewSwitch>(48);
            // The switch shows the local copy, so toggling it changes nothing in Settings until
            // Save runs.
            builder.AddAttribute(49, "Value", guestAllowed);
            builder.AddAttribute(50, "ValueChanged", new Action<bool>(value =>
            {
               guestAllowed = value;
               StateHasChanged();
            }));
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(51, "\r\n   ");

            // buttons
            builder.OpenElement(52, "div");
            builder.AddAttribute(53, "class", "context-buttons");
            builder.OpenComponent<NewButton>(54);
            // Both buttons are enabled only while the local values differ from Settings. For
            // example, with Settings.GuestAllowed false, turning the switch on enables them, and
            // turning it back off disables them again.
            builder.AddAttribute(55, "Disabled", !NeedSave());
            builder.AddAttribute(56, "Type", NewButton.Style.Blue);
            builder.AddAttribute(57, "OnClick", new Action(Save));
            builder.AddAttribute(58, "ChildContent", (RenderFragment)(childBuilder =>
            {
               childBuilder.AddContent(59, guiTextManager.GetTextFirstUpper(329, controlPanel.Settings.Language));
            }));
            builder.CloseComponent();
            builder.AddMarkupContent(60, "\r\n    ");
            builder.OpenComponent<NewButton>(61);
            builder.AddAttribute(62, "Disabled", !NeedSave());
            builder.AddAttribute(63, "Type", NewButton.Style.Gray);
            builder.AddAttribute(64, "OnClick", new Action(Cancel));
            builder.AddAttribute(65, "ChildContent", (RenderFragment)(childBuilder =>
            {
               childBuilder.AddContent(66, guiTextManager.GetTextFirstUpper(4, controlPanel.Settings.Language));
            }));
            builder.CloseComponent();
            builder.CloseElement();

            builder.CloseElement();
         }

         builder.CloseElement();
      }
      #endregion

      #region Construct  / (OnparametersSet) / Destruct
      /// <summary>
      /// Subscribes before LoadDefaults so later changes to settings, floorplans or button panels
      /// reach the local state. Each handler added here is removed again in Dispose.
      /// </summary>
      protected override void OnInitialized()
      {
         controlPanel.Settings.LanguageChanged += Settings_LanguageChanged;
         controlPanel.Settings.GuestAllowedChanged += Settings_GuestAllowed;
         controlPanel.Settings.StartupPageChanged += Settings_StartupPageChanged;
         controlPanel.Settings.StartupObjChanged += Settings_StartupObjChanged;
         controlPanel.FloorplanAdded += ControlPanel_FloorplansChanged;
         controlPanel.FloorplanRemoved += ControlPanel_FloorplansChanged;
         controlPanel.FloorplanSaved += ControlPanel_FloorplansChanged;
         controlPanel.ButtonpanelAdded += ControlPanel_ButtonPanelsChanged;
         controlPanel.ButtonpanelRemoved += ControlPanel_ButtonPanelsChanged;
         controlPanel.ButtonpanelSaved += ControlPanel_ButtonPanelsChanged;
         LoadDefaults();
      }

      /// <summary>
      /// Copies the stored values into the editable fields and rebuilds the object list for the
      /// stored page, which discards any unsaved edits.
      /// </summary>
      private void LoadDefaults()
      {
         startupPage = controlPanel.Settings.StartupPage;
         startupObj = controlPanel.Settings.StartupObj;
         guestAllowed = controlPanel.Settings.GuestAllowed;
         
         objects = LoadObjects();
      }

      /// <summary>
      /// Maps a page key to its localized label and returns an empty string for any key outside the
      /// three known ones.
      /// </summary>
      private string GetPageText(string item)
      {
         if (item == "Floorplans-Groups")
            return guiTextManager.GetTextFirstUpper(174, controlPanel.Settings.Language);
         else if (item == "Floorplans-Nodes")
            return guiTextManager.GetTextFirstUpper(175, controlPanel.Settings.Language);
         else if (item == "Buttons")
            return guiTextManager.GetTextFirstUpper(336, controlPanel.Settings.Language);
         return "";
      }

      /// <summary>
      /// Finds the floorplan or button panel whose Id string equals the given id and returns its
      /// name. It returns an empty string when no object matches or when the page is neither kind.
      /// </summary>
      private string GetObjName(string id)
      {
         if(startupPage.Contains("Floorplans"))
         {
            var fp = controlPanel.Floorplans.Find(f => f.Id.ToString() == id);
            if (fp != null)
               return fp.Name;
         }
         else if(startupPage.Contains("Buttons"))
         {
            var panel = controlPanel.ButtonPanels.Find(b => b.Id.ToString() == id);
            if (panel != null)
               return panel.Name;
         }
         return "";
      }

      /// <summary>
      /// Expects startupPage to be non-null, since Contains is called on it. An empty list results
      /// when the page matches neither kind or when there are no objects.
      /// </summary>
      private List<string> LoadObjects()
      {
         var list = new List<string>();
         if(startupPage.Contains("Floorplan"))
         {
            foreach (var fp in controlPanel.Floorplans)
            {
               list.Add(fp.Id.ToString());
            }
         }
         else if(startupPage.Contains("Buttons"))
         {
            foreach (var btn in controlPanel.ButtonPanels)
            {
               list.Add(btn.Id.ToString());
            }
         }
         return list;
      }
      #endregion


      #region Events
      private void Collapse()
      {
         collapsed = !collapsed;
         StateHasChanged();
      }
      #endregion


      #region Func
      /// <summary>
      /// Compares each local field with the stored setting, and any single difference counts as
      /// unsaved.
      /// </summary>
      bool NeedSave()
      {
         return (controlPanel.Settings.StartupPage != startupPage ||
                controlPanel.Settings.StartupObj != startupObj ||
                controlPanel.Settings.GuestAllowed != guestAllowed);
      }

      /// <summary>
      /// Copies all three local values into Settings before SaveSettings, so they are persisted
      /// together. The re-render then sees NeedSave false and disables both buttons.
      /// </summary>
      void Save()
      {
         controlPanel.Settings.StartupPage = this.startupPage;
         controlPanel.Settings.StartupObj = this.startupObj;
         controlPanel.Settings.GuestAllowed = this.guestAllowed;
         controlPanel.SaveSettings();
         StateHasChanged();
      }

      /// <summary>
      /// Reloads from Settings and re-renders, which resets the select and switch and disables the
      /// buttons again.
      /// </summary>
      void Cancel()
      {
         LoadDefaults();
         StateHasChanged();
      }
      #endregion


      #region controlPanel-Events
      /// <summary>
      /// Runs for added, removed and saved floorplans, rebuilding the object list and re-rendering
      /// through InvokeAsync. The event may come from outside the renderer's synchronization
      /// context.
      /// </summary>
      private void ControlPanel_FloorplansChanged(Floorplan floorplan)
      {
         objects = LoadObjects();
         InvokeAsync(() => { StateHasChanged(); });
      }

      /// <summary>
      /// Same refresh as for floorplans, for added, removed or saved button panels.
      /// </summary>
      private void ControlPanel_ButtonPanelsChanged(PushButtonPanel buttonPanel)
      {
         objects = LoadObjects();
         InvokeAsync(() => { StateHasChanged(); });
      }

      /// <summary>
      /// Nothing is cached here, so a re-render is enough to fetch all labels again in the new
      /// language.
      /// </summary>
      private void Settings_LanguageChanged()
      {
         InvokeAsync(() => { StateHasChanged(); });
      }

      /// <summary>
      /// Overwrites the local guest flag with the stored value, which drops an unsaved switch
      /// change.
      /// </summary>
      private void Settings_GuestAllowed()
      {
         guestAllowed = controlPanel.Settings.GuestAllowed;
         InvokeAsync(() => { StateHasChanged(); });
      }

      /// <summary>
      /// Takes the stored page into the local field so the form follows changes made elsewhere.
      /// </summary>
      private void Settings_StartupPageChanged()
      {
         startupPage = controlPanel.Settings.StartupPage;
         InvokeAsync(() => { StateHasChanged(); });
      }

      /// <summary>
      /// Takes the stored startup object into the local field and re-renders.
      /// </summary>
      private void Settings_StartupObjChanged()
      {
         startupObj = controlPanel.Settings.StartupObj;
         InvokeAsync(() => { StateHasChanged(); });
      }

      /// <summary>
      /// Detaches every handler added in OnInitialized, so controlPanel no longer refers to this
      /// component and no re-render is queued after it is removed.
      /// </summary>
      void IDisposable.Dispose()
      {
         controlPanel.Settings.LanguageChanged -= Settings_LanguageChanged;
         controlPanel.FloorplanAdded -= ControlPanel_FloorplansChanged;
         controlPanel.FloorplanRemoved -= ControlPanel_FloorplansChanged;
         controlPanel.FloorplanSaved -= ControlPanel_FloorplansChanged;
         controlPanel.ButtonpanelAdded -= ControlPanel_ButtonPanelsChanged;
         controlPanel.ButtonpanelRemoved -= ControlPanel_ButtonPanelsChanged;
         controlPanel.ButtonpanelSaved -= ControlPanel_ButtonPanelsChanged;
         controlPanel.Settings.GuestAllowedChanged -= Settings_GuestAllowed;
         controlPanel.Settings.StartupPageChanged -= Settings_StartupPageChanged;
         controlPanel.Settings.StartupObjChanged -= Settings_StartupObjChanged;
      }
      #endregion
   }
}
