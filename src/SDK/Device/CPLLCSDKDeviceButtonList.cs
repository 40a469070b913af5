/*
 * Joins a list-buttons device to a page's button list: the list, made through newList, shows the
 * device's button labels, and a press from the host reaches the device.
 */
using System;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Extension;

namespace SOLNOTEC.SDK.Device
{
    public class CPLLCSDKDeviceButtonList : ICPLLCDevice, IDisposable
    {
        readonly ICPLLCOwner owner;
        readonly SOLNOTECListButtonsDevice device;
        protected CPLLCSDKExtensionUIButtonList _list;

        public Action<string> onConsole;

        public CPLLCSDKDeviceButtonList(ICPLLCOwner owner, SOLNOTECListButtonsDevice device, string item, int number)
        {
            this.owner = owner;
            this.device = device;
            _list = newList(item, number);
            _list.setLabels(device.buttons);
            _list.onPressed = label => this.device.onButtonPressed?.Invoke(label);
        }

        protected virtual CPLLCSDKExtensionUIButtonList newList(string item, int number)
        {
            return new CPLLCSDKExtensionUIButtonList(owner, getSettings().coverType, 100, item, number);
        }

        protected SOLNOTECListButtonsDevice getDevice()
        {
            return device;
        }

        protected ICPLLCOwner getOwner()
        {
            return owner;
        }

        protected CPLLCSDKDeviceSettings getSettings()
        {
            return owner.Settings;
        }

        public void Dispose()
        {
            _list.Dispose();
        }
    }
}
