using Microsoft.JSInterop;
using System;

namespace Ralrorex.Core
{
    /// <summary>
    /// One browser device, known by the id kept in its browser. It carries the user it is signed
    /// in as (through that user's extension) and its UI state (Context).
    /// </summary>
    public class ClientDevice
    {
        public enum Media
        {
            Normal, Collapsed
        }

        private UserExtension userExtension;

        public string DeviceId { get; }

        /// <summary>
        /// The name of the device's user extension; "Guest" without one.
        /// </summary>
        public string UserName => userExtension != null ? userExtension.UserName : "Guest";

        public event System.Action UserExtensionChanged;

        /// <summary>
        /// Setting it raises UserExtensionChanged.
        /// </summary>
        public UserExtension UserExtension
        {
            get => userExtension;
            set
            {
                userExtension = value;
                UserExtensionChanged?.Invoke();
            }
        }

        public Context Context { get; } = new Context();

        public DateTime LastActive { get; set; } = DateTime.Now;

        /// <summary>
        /// Set on the device that turned service mode on; the service-mode cover spares it.
        /// </summary>
        public bool ServiceModeFlag { get; set; }

        public IJSRuntime JS { get; set; }

        public Media MediaState { get; set; }

        /// <summary>
        /// Pixels in one rem, as the browser reports them.
        /// </summary>
        public int PxInRem { get; set; } = 16;

        public ClientDevice(string deviceId, UserExtension userExtension)
        {
            DeviceId = deviceId;
            this.userExtension = userExtension;
        }

        /// <summary>
        /// Sets the start page ("Floorplans-Groups", "Floorplans-Nodes" or "Buttons") and the
        /// floorplan or button panel chosen in StartupObj: the user's own when the user extension
        /// has a start page, else the system's. Any other page shows the group floorplans. Then
        /// raises Context.DefaultIdSet.
        /// </summary>
        public void SetDefaults(Settings settings)
        {
            string page = settings.StartupPage;
            string obj = settings.StartupObj;

            if (userExtension != null && !string.IsNullOrEmpty(userExtension.StartupPage))
            {
                page = userExtension.StartupPage;
                obj = userExtension.StartupObj;
            }

            bool hasId = int.TryParse(obj, out int id);

            switch (page)
            {
                case "Floorplans-Nodes":
                    if (hasId) Context.SelectedFloorplanId = id;
                    Context.Route = Context.Routes.FloorplansNodes;
                    break;
                case "Buttons":
                    if (hasId) Context.SelectedButtonsId = id;
                    Context.Route = Context.Routes.Buttons;
                    break;
                case "Floorplans-Groups":
                    if (hasId) Context.SelectedFloorplanId = id;
                    Context.Route = Context.Routes.FloorplansGroups;
                    break;
                default:
                    Context.Route = Context.Routes.FloorplansGroups;
                    break;
            }

            Context.RaiseDefaultIdSet();
        }

        public override string ToString()
        {
            return $"ClientDevice {DeviceId}: user {UserName}, route {Context.Route}, last active {LastActive}";
        }
    }
}
