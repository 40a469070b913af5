/*
 * Lazily yields the two buttons of CPLLCSDKDeviceSnowMelt, primary first and secondary second.
 */
using SOLNOTEC.SDK.Extension;
using System;
using System.Collections.Generic;

namespace SOLNOTEC.SDK.Device
{
    /// <summary>
    /// Defines the <see cref="CPLLCSDKDeviceSnowMelt" />
    /// </summary>
    public partial class CPLLCSDKDeviceSnowMelt : ICPLLCDevice, ICPLLCDeviceExtension, IDisposable
    {
        /// <summary>
        /// Gets the Extensions
        /// </summary>
        /// <returns></returns>
        public IEnumerable<CPLLCSDKExtensionUIButton> GetExtensions()
        {
            // The sequence always has exactly two elements, and each getter runs only when its
            // element is read.
            yield return this.GetPrimaryButton();
            yield return this.GetSecondaryButton();
        }
    }
}
