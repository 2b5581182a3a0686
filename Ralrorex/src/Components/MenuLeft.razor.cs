/*
 * Code-behind for a left menu that sends the user to pages addressed by GUIDs kept in a shared
 * Routes dictionary, and highlights the item whose route matches the current Guid. Click and touch
 * handlers both navigate through SetRoute, and a touch flag stops the click that follows a touch
 * from navigating a second time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Blazorise;
using NLog;

namespace Ralrorex.Components
{
    public partial class MenuLeft
    {
        private readonly Logger logger = LogManager.GetCurrentClassLogger();

        [Parameter]
        public Dictionary<Guid, String> Routes { get; set; }    

        [Parameter]
        public LoginModal LoginModal {get;set;}

        [Parameter]
        public ChangePasswordModal ChangePasswordModal {get;set;}

        [Parameter]
        public System.Security.Claims.ClaimsPrincipal User { get; set; }

        [Parameter]
        public Guid Guid { get; set;}

        [Inject]
        private Core.ControlPanel controlPanel {get;set;}

        [Inject]
        private NavigationManager navigation {get;set;}

        

        private Guid SetRoute(string route){

            Guid newGuid = Guid.NewGuid();

            var currentPage = Routes.FirstOrDefault(g => g.Value == route);

            // The null check tells a real match from the default pair returned when the route is
            // absent, which has an empty Guid as key.
            if (currentPage.Key == Guid && currentPage.Value != null)
                return Guid;

            // Otherwise the old entry for this route is dropped and a fresh GUID registered, so
            // each switch to another page gets a new address.
            Routes.Remove(currentPage.Key);
            Routes.Add(newGuid, route);
            return newGuid;            
        }

      
        private string GetStyle(string menuitem){
            
            if (Routes.ContainsKey(Guid))
                if (menuitem == Routes[Guid])
                    return "color: white;";

            return "";
        }

        private void PowerOff(){
        }

        public void  ExecuteCommand( string command){
            var process = new System.Diagnostics.Process();
            process.StartInfo.FileName = "/bin/bash";
            process.StartInfo.ArgumentList.Add("-c");
            // The whole string goes to bash as the single argument after -c; a null command
            // becomes an empty one.
            process.StartInfo.ArgumentList.Add(command ?? "");
            process.StartInfo.UseShellExecute = false;
            process.StartInfo.RedirectStandardOutput = true;
            process.Start();
        }

        private bool touch;
        private void DropDownMenuClick(string route){
            if (!touch)
                navigation.NavigateTo("/" + SetRoute(route).ToString());
            
            // Resetting the flag means only the one click right after a touch is skipped.
            touch = false;
        }

        private void DropDownMenuTouch(string route){
            
            touch = true;
            navigation.NavigateTo("/" + SetRoute(route).ToString());
        }


    }

}
