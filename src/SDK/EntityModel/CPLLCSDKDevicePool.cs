/*
 * Lazily pairs each device from GetPoolDevices with each of its settable pool-part values, so a
 * device with several such values appears in several pairs.
 */
using SOLNOTEC.BaseClass;
using SOLNOTEC.BaseClass.EntityModel;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SOLNOTEC.SDK.EntityModel
{
    /// <summary>
    /// Defines the <see cref="CPLLCSDKDevicePool" />
    /// </summary>
    public partial class CPLLCSDKDevicePool : ICPLLCDevice, ICPLLCDeviceExtension, IDisposable
    {
        /// <summary>
        /// Gets the Settable Values
        /// </summary>
        /// <returns></returns>
        public IEnumerable<KeyValuePair<SOLNOTECBaseDevice, SOLNOTECPoolPartValue>> GetSettableValues()
        {
            foreach (SOLNOTECBaseDevice device in this.GetPoolDevices())
            {
                SOLNOTECPoolPart poolPart = device.Capabilities?.poolPart;

                // A missing Capabilities, poolPart or values list all lead here, and such a device
                // adds nothing.
                if (poolPart?.values == null)
                {
                    continue;
                }

                foreach (SOLNOTECPoolPartValue value in poolPart.values.ToList())
                {
                    // Null and non-settable values are skipped, so values [A settable, null, B not
                    // settable] yield only (device, A).
                    if (value != null && value.canSet)
                    {
                        yield return new KeyValuePair<SOLNOTECBaseDevice, SOLNOTECPoolPartValue>(device, value);
                    }
                }
            }
        }
    }
}
