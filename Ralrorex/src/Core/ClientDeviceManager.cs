using Ralrorex.Data;
using System.Collections.Concurrent;

namespace Ralrorex.Core
{
    /// <summary>
    /// The browser devices known by id, loaded from the database at start and shared by every
    /// circuit and request. Saving a device is left to the callers (ControlPanel.SaveClientDevice).
    /// </summary>
    public class ClientDeviceManager
    {
        private ConcurrentDictionary<string, ClientDevice> clientDevices = new ConcurrentDictionary<string, ClientDevice>();
        private UserExtensionManager userExtensionManager;

        /// <summary>
        /// Set by Startup once the ControlPanel exists (it needs this manager to be built).
        /// </summary>
        public ControlPanel ControlPanel { get; set; }

        public ClientDeviceManager(DbManager dbManager, UserExtensionManager userExtensionManager)
        {
            this.userExtensionManager = userExtensionManager;
            foreach (ClientDevice clientDevice in dbManager.LoadClientDevices(userExtensionManager))
            {
                clientDevices.TryAdd(clientDevice.DeviceId, clientDevice);
            }
        }

        /// <summary>
        /// The known device, or a new one bound to the Guest extension that is known from then on.
        /// </summary>
        public ClientDevice GetClientDevice(string deviceId)
        {
            return clientDevices.GetOrAdd(deviceId, id => new ClientDevice(id, userExtensionManager.GetUserExtension("Guest")));
        }

        /// <summary>
        /// The device (known or new) bound to the user's extension; raises UserExtensionChanged.
        /// </summary>
        public ClientDevice GetClientDevice(string deviceId, string userName)
        {
            ClientDevice clientDevice = GetClientDevice(deviceId);
            clientDevice.UserExtension = userExtensionManager.GetUserExtension(userName);
            return clientDevice;
        }
    }
}
