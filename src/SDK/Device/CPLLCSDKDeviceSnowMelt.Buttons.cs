/*
 * The two buttons of a snow-melt page, primary and secondary, as the caller hands them in.
 * Disposing the snow melt disposes them.
 */
using System;
using System.Collections.Generic;
using SOLNOTEC.SDK.Extension;

namespace SOLNOTEC.SDK.Device
{
    public partial class CPLLCSDKDeviceSnowMelt
    {
        readonly CPLLCSDKExtensionUIButton primary;
        readonly CPLLCSDKExtensionUIButton secondary;

        public CPLLCSDKDeviceSnowMelt(CPLLCSDKExtensionUIButton primary, CPLLCSDKExtensionUIButton secondary)
        {
            this.primary = primary;
            this.secondary = secondary;
        }

        public CPLLCSDKExtensionUIButton GetPrimaryButton()
        {
            return this.primary;
        }

        public CPLLCSDKExtensionUIButton GetSecondaryButton()
        {
            return this.secondary;
        }

        public void Dispose()
        {
            foreach (CPLLCSDKExtensionUIButton button in this.GetExtensions())
                button?.Dispose();
        }
    }
}
