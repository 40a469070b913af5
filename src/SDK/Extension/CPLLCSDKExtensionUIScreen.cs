/*
 * The page's screen: its title is a configuration field, the device's name unless the settings
 * name another, and a title entered there becomes the page's title.
 */
using SOLNOTEC.BaseClass;

namespace SOLNOTEC.SDK.Extension
{
    public class CPLLCSDKExtensionUIScreen : CPLLCSDKExtensionUIBase
    {
        readonly SOLNOTECBaseDevice device;
        readonly CPLLCSDKDeviceSettings settings;

        public CPLLCSDKExtensionUIScreen(ICPLLCOwner owner, SOLNOTECBaseDevice device, CPLLCSDKDeviceSettings settings, int order)
            : base(owner, "screenTitle", order)
        {
            this.device = device;
            this.settings = settings;
        }

        public void establishAttributes()
        {
            owner.Configuration.addString(Name, "Title", "Title of the page", string.IsNullOrEmpty(settings.uiTitle) ? device.Name : settings.uiTitle);
        }

        public void retrieveAttributes()
        {
            string title = (owner.Configuration.getString(Name) ?? string.Empty).Trim();
            if (title != string.Empty)
                settings.uiTitle = title;
        }
    }
}
