/*
 * Keeps a sliding side panel for choosing, adding, editing and deleting push-button panels held by
 * the injected ControlPanel, and tracks the selected panel id. Synchronous initialization selects
 * the first panel, subscribes to ControlPanel's added, saved and removed events and starts a
 * one-second timer. Async initialization may then replace that choice with the signed-in user's
 * stored startup panel. The event handlers repair the selection and re-render through InvokeAsync.
 * Each timer tick, once the client device has been idle over a minute, re-applies the stored
 * startup panel. Dispose detaches the event and timer handlers.
 */
using JBlazor;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Identity;

using Ralrorex.Core;

using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;
using System.Timers;

using IdentityUser = JBlazor.IdentityUser;

namespace Ralrorex.Components
{
    public partial class PanelButtons: IDisposable
    {
        [Inject]
        private UserManager<IdentityUser> userManager { get; set; }
        [Inject]
        private NavigationManager navigationManager { get; set; }
        [Inject]
        private ControlPanel controlPanel { get; set; }
        [Inject]
        private NotificationState notificationState { get; set; }

        /// <summary>
        /// Only two offsets are ever assigned: -250 while collapsed and 0 while expanded;
        /// TogglePanel compares against -250 to pick the other one.
        /// </summary>
        private int right = -250;
        private Blazorise.Modal modalAddPanel;
        private Blazorise.Modal modalEditPanel;
        private Blazorise.Modal modalDeletePanel;
        private string modalAddName;
        private int modalRowCount;
        private string description;
        /// <summary>
        /// Id of the selected panel; 0 means none, and editing and deleting skip any value not
        /// above zero.
        /// </summary>
        int selectedValue;
        /// <summary>
        /// Set by TogglePanel and never cleared here, so after the first toggle ShowPanel and
        /// HidePanel stop moving the panel.
        /// </summary>
        bool touch = false;
        bool editMode = false;
        System.Timers.Timer timer;
        /// <summary>
        /// Loaded by Modal_ShowEdit and written back by SavePanel, which does nothing to the panel
        /// if it is still null.
        /// </summary>
        private PushButtonPanel actualPanel;

        [CascadingParameter]
        protected Task<AuthenticationState> AuthStat { get; set; }

        [CascadingParameter(Name = "User")]
        protected ClaimsPrincipal User { get; set; }

        [CascadingParameter(Name = "ClientDevice")]
        public ClientDevice ClientDevice { get; set; }

        protected override void OnInitialized()
        {
            // First() would throw on an empty list, so this guard leaves selectedValue at 0 when
            // there are no panels.
            if ( controlPanel.ButtonPanels.Count > 0 ) {
                selectedValue = controlPanel.ButtonPanels.First().Id;
            }
            controlPanel.ButtonpanelAdded += ControlPanel_ButtonpanelAdded;
            controlPanel.ButtonpanelSaved += ControlPanel_ButtonpanelSaved;
            controlPanel.ButtonpanelRemoved += ControlPanel_ButtonpanelRemoved;

            // The 1000 ms timer keeps raising Elapsed on a thread-pool thread, so Timer_Elapsed
            // runs about once a second.
            timer = new System.Timers.Timer(1000);
            timer.Elapsed += Timer_Elapsed;
            timer.Start();

        }

        /// <summary>
        /// Runs after OnInitialized, so a stored startup panel overrides the first-panel default,
        /// but only when StartupPage is "Buttons".
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            AuthenticationState authstate = await AuthStat;
            ClaimsPrincipal user = authstate.User;
            if ( !string.IsNullOrEmpty(user.Identity.Name) ) {
                if ( await userManager.FindByNameAsync(user.Identity.Name) is IdentityUser identityUser ) {
                    UserExtension userExtension = controlPanel.GetUserExtension(identityUser.Id);
                    if ( userExtension != null ) {
                        if ( userExtension.StartupPage == "Buttons" ) {
                            // TryParse writes 0 on failure, so a StartupObj of "abc" clears the
                            // selection rather than keeping the default.
                            int.TryParse(userExtension.StartupObj, out selectedValue);
                            StateHasChanged();
                        }
                    }
                }
            }

        }

        private void ShowPanel()
        {
            if ( !touch )
            {
                right = 0;
                StateHasChanged();
            }
        }
        private void HidePanel()
        {
            if ( !touch )
            {
                right = -250;
                StateHasChanged();
            }
        }
        private void TogglePanel()
        {
            touch = true;
            if ( right == -250 )
                right = 0;
            else
                right = -250;
            StateHasChanged();
        }
        private void Modal_ShowAdd()
        {
            // Resets the shared dialog fields so the add dialog opens with an empty name and one
            // row.
            modalAddName = "";
            modalRowCount = 1;

            modalAddPanel.Show();
        }
        private void Modal_ShowEdit()
        {
            if ( selectedValue > 0 )
            {
                actualPanel = GetButtonPanel(selectedValue);
                if ( actualPanel != null )
                {
                    // The edit dialog reuses the add dialog's fields, so SavePanel reads the
                    // edited values from the same two fields.
                    modalAddName = actualPanel.Name;
                    modalRowCount = actualPanel.RowCount;

                    modalEditPanel.Show();
                }
            }
        }
        private void AddPanel()
        {
            // Selection is not touched here; ControlPanel_ButtonpanelAdded adjusts it when that
            // event is raised.
            controlPanel.AddButtonPanel(new PushButtonPanel(modalAddName, modalRowCount, ""));
            

            modalAddPanel.Hide();

        }
        private void SavePanel()
        {
            if ( actualPanel != null )
            {
                // Mutates the object taken from ButtonPanels, so the list entry already holds the
                // new values before SaveButtonPanel is called.
                actualPanel.Name = modalAddName;
                actualPanel.RowCount = modalRowCount;

                controlPanel.SaveButtonPanel(actualPanel);
            }

            modalEditPanel.Hide();
        }

        private void DeletePanel()
        {
            if ( selectedValue > 0 )
            {
                // Selection repair after removal is left to ControlPanel_ButtonpanelRemoved.
                controlPanel.RemoveButtonPanel(GetButtonPanel(selectedValue));
                
            }

            modalDeletePanel.Hide();
        }

        private void Editovat()
        {
            editMode = !editMode;
            StateHasChanged();
        }

        private PushButtonPanel GetButtonPanel(int id)
        {
            // List.Find yields the first panel with that id, or null when none matches.
            return controlPanel.ButtonPanels.Find(p => p.Id == id);
        }

        private void ButtonPanels_SelectedChanged(int value)
        {
            selectedValue = value;
            StateHasChanged();
        }

        private void ControlPanel_ButtonpanelAdded(PushButtonPanel sender)
        {
            notificationState.AddNotification("Panel '" + sender.Name + "' byl přidán", NotificationStyle.Info, 2000);


            // Only fills an empty selection; for example, the first panel added to an empty list
            // becomes selected, while an existing choice is kept.
            if ( controlPanel.ButtonPanels.Count > 0 && selectedValue == 0 )
            {
                selectedValue = controlPanel.ButtonPanels.First().Id;
            }
            // StateHasChanged must run on the renderer's context, and the event may be raised from
            // another thread.
            InvokeAsync(() => { StateHasChanged(); });
        }
        private void ControlPanel_ButtonpanelSaved(PushButtonPanel sender)
        {
            InvokeAsync(() => { StateHasChanged(); });
        }
        private void ControlPanel_ButtonpanelRemoved(PushButtonPanel sender)
        {
            notificationState.AddNotification("Panel '" +  sender .Name + "' byl smazán", NotificationStyle.Info, 2000);


            // If the removed panel was the selected one, selection falls back to the first
            // remaining panel, or to 0 when the list is empty.
            if ( GetButtonPanel(selectedValue) == null )
            {
                if ( controlPanel.ButtonPanels.Count > 0 )
                {
                    selectedValue = controlPanel.ButtonPanels.First().Id;
                }
                else
                {
                    selectedValue = 0;
                }
            }
            InvokeAsync(() =>  { StateHasChanged(); });
        }

        private async void Timer_Elapsed(object sender, System.EventArgs e)
        {
            if ( User != null && User.IsInRole("User") && ClientDevice != null )
            {
                // For example, LastActive 90 seconds ago gives 90 > 60, so the lookup runs, and it
                // repeats on every tick while the device stays idle.
                TimeSpan tsIdle = DateTime.Now - ClientDevice.LastActive;
                
                if ( tsIdle.TotalSeconds > 60 )
                {
                    int id;

                    AuthenticationState authstate = await AuthStat;
                    ClaimsPrincipal user = authstate.User;
                    if ( !string.IsNullOrEmpty(user.Identity.Name) )
                    {
                        if ( await userManager.FindByNameAsync(user.Identity.Name) is IdentityUser identityUser )
                        {
                            UserExtension userExtension = controlPanel.GetUserExtension(identityUser.Id);
                            if ( userExtension != null )
                            {
                                if ( userExtension.StartupPage == "Buttons" )
                                {
                                    // An unparsable StartupObj gives id 0, which differs from any
                                    // nonzero selection and clears it.
                                    int.TryParse(userExtension.StartupObj, out id);
                                    if ( id != selectedValue )
                                    {
                                        selectedValue = id;
                                        await InvokeAsync(() => { StateHasChanged(); });                                        
                                    }
                                }
                            }
                            else
                            {
                                // A user with no extension record is sent to the application root.
                                navigationManager.NavigateTo("", false);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Unsubscribing stops ControlPanel's events and the timer from calling into a disposed
        /// component.
        /// </summary>
        void IDisposable.Dispose()
        {
            controlPanel.ButtonpanelAdded -= ControlPanel_ButtonpanelAdded;
            controlPanel.ButtonpanelSaved -= ControlPanel_ButtonpanelSaved;
            controlPanel.ButtonpanelRemoved -= ControlPanel_ButtonpanelRemoved;
            timer.Elapsed -= Timer_Elapsed;

        }
    }
}
