/*
 * The base of every driver's extension: the entity the host creates and drives, and the owner its
 * pages and device models work through. A configuration pass puts the host's values into
 * Configuration and Attributes, each with whether it changed, collects errors in eDict (field key
 * to error key) and hands them back to the host; the restore step marks Configuration restored.
 * Fields are registered between beginExtension and endExtension, which makes the configuration
 * controller the host applies values through. The licence state is reported, errors go to the
 * host's log.
 */
using System;
using System.Collections.Generic;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.EntityModel;
using SOLNOTEC.Support;

namespace SOLNOTEC.SDK.Extension
{
    /// <summary>
    /// Whether a configuration value changed in the last pass.
    /// </summary>
    public class CPLLCSDKAttribute
    {
        public bool Changed { get; set; }
    }

    public class CPLLCSDKExtensionBase : BaseDriverEntity, ICPLLCOwner
    {
        public const string AttrKeyLicense = "licenseKey";

        static readonly string[] uiKeys = { SOLNOTECStatic.ioUpdateContent, SOLNOTECStatic.ioWebViewIcon, SOLNOTECStatic.ioWebViewTitle, SOLNOTECStatic.ioHeaderText };
        static readonly string[] mainKeys = { SOLNOTECStatic.ioDeviceMessage, SOLNOTECStatic.ioDeviceStatusText };

        protected string _module = string.Empty;
        /// <summary>
        /// The licence key last entered in the configuration.
        /// </summary>
        protected string _licenseKey;
        readonly string version;
        bool uiRemoved;

        public CPLLCSDKExtensionBase(DriverControllerCreationArgs args, DriverImplementationResources resources, string version)
        {
            this.version = version;
            Resources = resources;
            ControllerId = args.ControllerId;
            Configuration = new CPLLCSDKConfiguration(args);
        }

        public Action<string> onConsole;

        public SOLNOTECBaseDevice Device { get; set; }
        public CPLLCSDKDeviceSettings Settings { get; set; }
        public BaseDriverEntity Entity { get; set; }
        public CPLLCSDKExtensionBase Base { get; set; }
        public CPLLCSDKConfiguration Configuration { get; }
        public DriverImplementationResources Resources { get; }
        public string ControllerId { get; }
        public Dictionary<string, ICPLLCProperty> Properties { get; } = new Dictionary<string, ICPLLCProperty>();
        public Dictionary<string, string> eDict { get; } = new Dictionary<string, string>();
        public Dictionary<string, CPLLCSDKAttribute> Attributes { get; } = new Dictionary<string, CPLLCSDKAttribute>();

        public bool isTesting { get; set; }
        public bool isLicensed { get; set; }
        public bool isEnabled { get; set; }
        public bool isInitialized { get; set; }
        /// <summary>
        /// True until onEnd: pages do not update while the driver is being set up.
        /// </summary>
        public bool initializing { get; private set; } = true;
        /// <summary>
        /// Whether the last configuration pass ended with errors.
        /// </summary>
        public bool _hasError { get; private set; }

        public void toConsole(string s)
        {
            Console.WriteLine($"{_module} {version}: {s}");
        }

        public void onException(string text, Exception e)
        {
            onErrorLog(text + " " + e.Message);
        }

        public void onErrorLog(string text)
        {
            LogError($"{_module}: {text}");
        }

        public void onIsLicensed()
        {
            toConsole("licensed");
        }

        public void onLicenseExpired()
        {
            onErrorLog("license expired");
        }

        public virtual void licenseStateChanged(bool state)
        {
        }

        public virtual void onUpdate()
        {
        }

        /// <summary>
        /// Ends setup; a reset also has the pages initialize their UI again.
        /// </summary>
        public virtual void onEnd(bool reset)
        {
            initializing = false;
            if (reset)
                isInitialized = false;
        }

        public void onEnd()
        {
            onEnd(false);
        }

        public void beginExtension(bool property, bool items)
        {
            Configuration.begin(items);
            if (property)
                establishPropertiesMain();
        }

        public void endExtension(DelegateDataDrivenConfigurationController.ApplyConfigurationItemValuesFunc func)
        {
            Configuration.begin(true);
            CPLLCIO.fillIn(Configuration.Args.Definition.Items);
            ConfigurationController = new DelegateDataDrivenConfigurationController(Configuration.Args, func);
            Configuration.ConfigurationController = ConfigurationController;
        }

        /// <summary>
        /// Host and port when the driver talks TCP, user name and password when it logs in, and the
        /// polling time when asked for.
        /// </summary>
        public void standardPromptsExtension()
        {
            if (Settings.isTcp)
            {
                Configuration.addString(PropertyKeys.Host, "Host", "Host name or IP address", Settings.defHost);
                Configuration.addNumber(PropertyKeys.Port, "Port", "TCP port", Settings.defPort, 1, 65535);
            }
            if (Settings.hasLogin)
            {
                Configuration.addString(PropertyKeys.Username, "Username", "User name", string.Empty);
                Configuration.addString(PropertyKeys.Password, "Password", "Password", string.Empty, false, true);
            }
            if (Settings.promptPolling)
                Configuration.addPolling(60, 10, 3600);
        }

        public void removePropertiesUI()
        {
            uiRemoved = true;
            foreach (string key in uiKeys)
                Properties.Remove(key);
        }

        /// <summary>
        /// The page's content, icon, title and header, unless the driver has no UI.
        /// </summary>
        public void establishPropertiesUI()
        {
            if (!uiRemoved)
                establish(uiKeys);
        }

        /// <summary>
        /// The device message and status text.
        /// </summary>
        public void establishPropertiesMain()
        {
            establish(mainKeys);
        }

        void establish(string[] keys)
        {
            foreach (string key in keys)
                if (!Properties.ContainsKey(key))
                    Properties[key] = new SOLNOTECProperty<string>(this, key) { Value = string.Empty };
        }

        protected virtual ConfigurationItemErrors ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values)
        {
            eDict.Clear();
            Attributes.Clear();
            foreach (KeyValuePair<string, DriverEntityValue?> value in values ?? new Dictionary<string, DriverEntityValue?>())
            {
                string error;
                Attributes[value.Key] = new CPLLCSDKAttribute { Changed = Configuration.setValue(value.Key, value.Value, out error) };
                if (error != null)
                    eDict[value.Key] = error;
            }

            if (action == DataDrivenConfigurationController.ApplyConfigurationAction.RestoreValues)
                Configuration.isRestored = true;

            return handleApplyConfigurationItemsReturn();
        }

        /// <summary>
        /// The errors of the pass for the host, or null when there are none.
        /// </summary>
        public virtual ConfigurationItemErrors handleApplyConfigurationItemsReturn()
        {
            _hasError = eDict.Count > 0;
            return _hasError ? new ConfigurationItemErrors(eDict) : null;
        }
    }
}
