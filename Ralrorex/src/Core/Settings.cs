/*
 * Holds system-wide configuration as one mutable object that other code reads and subscribes to.
 * The guest, startup-page, startup-object, language, gateway, service-mode and auto-regulation
 * values sit in private fields behind setters with matching change events. The Scada values,
 * FirstBoot and Version are plain properties that notify no one. Language is the only setter that
 * also replaces a second value, the culture.
 */
using System;
using System.Globalization;

namespace Ralrorex.Core
{
    /// <summary>
    /// System-wide settings. Each property setter raises its event only when the value actually
    /// changes.
    /// </summary>
    public class Settings
    {
        private bool blockGatewaysCommunication = false;
        private bool serviceMode = false;
        private bool pauseAutoRegulation = false;

        /// <summary>
        /// Handlers run synchronously inside the setter, after the new value is stored, so a
        /// handler reading the property sees the new value.
        /// </summary>
        public event System.Action BlockGatewaysCommunicationChanged;
        public event System.Action ServiceModeChanged;
        public event System.Action LanguageChanged;
        public event System.Action PauseAutoRegulationChanged;
        public event System.Action GuestAllowedChanged;
        public event System.Action StartupPageChanged;
        public event System.Action StartupObjChanged;


        /// <summary>
        /// Guests are allowed until something sets this to false.
        /// </summary>
        private bool guestAllowed = true;
        private string startupPage = "";
        private string startupObj = "";
        private string language = "CZ";
        /// <summary>
        /// Matches the default language "CZ", so Culture and Language agree before any set.
        /// </summary>
        private CultureInfo cultureInfo = new CultureInfo("cs-CZ");

        public string Version  => "0.108.0";

        public bool ScadaON { get; set; }
        public int ScadaErrorDelay { get; set; } = 3;
        public bool ScadaV2 { get; set; } = false;
        public string ScadaIP { get; set; } = "";
        public string ScadaUnit { get; set; } = "";
        public string ScadaTimeout { get; set; } = "";
        /// <summary>
        /// Stays -1 until assigned; nothing here gives the value a meaning.
        /// </summary>
        public int ScadaHeartbeatAddress { get; set; } = -1;
        public bool FirstBoot { get; set; } = false;
        public bool GuestAllowed
        {
            get => guestAllowed;
            set
            {
                // Setting the current value again, e.g. true when true is stored, leaves the field
                // alone and raises no GuestAllowedChanged.
                if (guestAllowed != value)
                {
                    guestAllowed = value;
                    GuestAllowedChanged?.Invoke();
                }
            }
        }
        public string StartupPage
        {
            get => startupPage;
            set
            {
                // String != compares contents, so assigning an equal string built elsewhere raises
                // no StartupPageChanged.
                if (startupPage != value)
                {
                    startupPage = value;
                    StartupPageChanged?.Invoke();
                }
            }
        }
        public string StartupObj
        {
            get => startupObj;
            set
            {
                if (startupObj != value)
                {
                    startupObj = value;
                    StartupObjChanged?.Invoke();
                }
            }
        }
        /// <summary>
        /// Culture is updated before LanguageChanged fires, so handlers already see the new
        /// culture.
        /// </summary>
        public string Language
        {
            get => language;
            set
            {
                // The comparison is case-sensitive, so "en" counts as a change from "EN", is
                // stored as "en" and, matching no branch below, selects cs-CZ.
                if (language != value)
                {
                    language = value;
                    // "EN", "DE" and "PL" get their own cultures. Any other code, "CZ" included,
                    // falls back to cs-CZ.
                    if (language == "EN") cultureInfo = new CultureInfo("en-US");
                    else if (language == "DE") cultureInfo = new CultureInfo("de-DE");
                    else if (language == "PL") cultureInfo = new CultureInfo("pl-PL");
                    else cultureInfo = new CultureInfo("cs-CZ");

                    // A handler that sets Language to the same code again stops at the guard
                    // above, so it does not recurse.
                    LanguageChanged?.Invoke();
                }
            }
        }
        /// <summary>
        /// Read-only here; it changes only through the Language setter.
        /// </summary>
        public CultureInfo Culture => cultureInfo;

        public bool BlockGatewaysCommunication
        {
            get => blockGatewaysCommunication;
            set
            {
                // With no subscribers the new value is still stored; the null-conditional call
                // just skips the event.
                if (blockGatewaysCommunication != value)
                {
                    blockGatewaysCommunication = value;
                    BlockGatewaysCommunicationChanged?.Invoke();
                }
            }
        }
        public bool ServiceMode
        {
            get => serviceMode;
            set
            {
                if (serviceMode != value)
                {
                    serviceMode = value;
                    ServiceModeChanged?.Invoke();
                }
            }
        }
        public bool PauseAutoRegulation
        {
            get => pauseAutoRegulation;
            set
            {
                if (pauseAutoRegulation != value)
                {
                    pauseAutoRegulation = value;
                    PauseAutoRegulationChanged?.Invoke();
                }
            }
        }

    }
}
