/*
 * Lazily yields CPLLCSDKDeviceShower's buttons: the primary button, then the secondary button,
 * then every button from GetButtons, in that order.
 */
using SOLNOTEC.SDK.Extension;
using System;
using System.Collections.Generic;

namespace SOLNOTEC.SDK.Device
{
    /// <summary>
    /// Defines the <see cref="CPLLCSDKDeviceShower" />
    /// </summary>
    public partial class CPLLCSDKDeviceShower : ICPLLCDevice, ICPLLCDeviceExtension, IDisposable
    {
        /// <summary>
        /// Gets the Extensions
        /// </summary>
        /// <returns></returns>
        public IEnumerable<CPLLCSDKExtensionUIButton> GetExtensions()
        {
            yield return this.GetPrimaryButton();
            yield return this.GetSecondaryButton();

            // GetButtons runs only once a caller reads past the two fixed buttons; if it returns
            // nothing, the sequence has exactly two buttons.
            foreach (CPLLCSDKExtensionUIButton button in this.GetButtons())
            {
                yield return button;
            }
        }
    }
}
