/*
 * The buttons of a shower page: a primary and a secondary button, then any others, as the caller
 * hands them in. Disposing the shower disposes its buttons.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SOLNOTEC.SDK.Extension;

namespace SOLNOTEC.SDK.Device
{
    public partial class CPLLCSDKDeviceShower
    {
        readonly CPLLCSDKExtensionUIButton primary;
        readonly CPLLCSDKExtensionUIButton secondary;
        readonly List<CPLLCSDKExtensionUIButton> buttons;

        public CPLLCSDKDeviceShower(CPLLCSDKExtensionUIButton primary, CPLLCSDKExtensionUIButton secondary, IEnumerable<CPLLCSDKExtensionUIButton> buttons = null)
        {
            this.primary = primary;
            this.secondary = secondary;
            this.buttons = (buttons ?? Enumerable.Empty<CPLLCSDKExtensionUIButton>()).ToList();
        }

        public CPLLCSDKExtensionUIButton GetPrimaryButton()
        {
            return this.primary;
        }

        public CPLLCSDKExtensionUIButton GetSecondaryButton()
        {
            return this.secondary;
        }

        public IEnumerable<CPLLCSDKExtensionUIButton> GetButtons()
        {
            return this.buttons;
        }

        public void Dispose()
        {
            foreach (CPLLCSDKExtensionUIButton button in this.GetExtensions())
                button?.Dispose();
        }
    }
}
