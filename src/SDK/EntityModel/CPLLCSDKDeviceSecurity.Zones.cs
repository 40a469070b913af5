/*
 * Lazily walks every area of the system from GetSecuritySystem and yields one text line for each
 * zone condition it finds. Each zone is checked once even if several areas list it. Lines follow
 * area order, then zone order within an area, then faulted, bypassed, tampered and missing for
 * each zone.
 */
using SOLNOTEC.BaseClass;
using SOLNOTEC.BaseClass.EntityModel;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SOLNOTEC.SDK.EntityModel
{
    /// <summary>
    /// Defines the <see cref="CPLLCSDKDeviceSecurity" />
    /// </summary>
    public partial class CPLLCSDKDeviceSecurity : ICPLLCDevicePage, ICPLLCDevice, ICPLLCDeviceExtension, IDisposable
    {
        /// <summary>
        /// The security system the page presents.
        /// </summary>
        public SOLNOTECSecuritySystemDevice GetSecuritySystem()
        {
            return this._device;
        }

        /// <summary>
        /// Gets the Last Level
        /// </summary>
        /// <returns></returns>
        public IEnumerable<string> GetLastLevel()
        {
            // Because this runs inside the iterator, the message is sent when enumeration starts,
            // not when the method is called, and only if onConsole is set.
            this.onConsole?.Invoke($"Looking for Faulted, Bypassed, Tampered and Missing Zone(s) in {this.GetSecuritySystem().Name}.");

            List<SOLNOTECBaseDevice> areas = this.GetSecuritySystem().Capabilities.securitySystemAreaContainer?.areas;

            if (areas != null)
            {
                // Holds every zone already checked, across all areas.
                HashSet<SOLNOTECBaseDevice> devices = new HashSet<SOLNOTECBaseDevice>();

                foreach (SOLNOTECBaseDevice area in areas.ToList())
                {
                    List<SOLNOTECBaseDevice> zones = area?.Capabilities?.securitySystemArea?.zones;

                    if (zones == null)
                    {
                        continue;
                    }

                    foreach (SOLNOTECBaseDevice zone in zones.ToList())
                    {
                        SOLNOTECSecuritySystemZone securitySystemZone;

                        // Add returns false for a zone seen in an earlier area, so that zone is
                        // skipped; zones without securitySystemZone never enter the set.
                        if ((securitySystemZone = zone?.Capabilities?.securitySystemZone) != null && devices.Add(zone))
                        {
                            // A zone that is both faulted and bypassed yields two lines, and a set
                            // isFaulted without hasIsFaulted yields none.
                            if (securitySystemZone.hasIsFaulted && securitySystemZone.isFaulted)
                            {
                                yield return $"Faulted Zone(s): {zone.Name}";
                            }

                            if (securitySystemZone.hasIsBypassed && securitySystemZone.isBypassed)
                            {
                                yield return $"Bypassed Zone(s): {zone.Name}";
                            }

                            if (securitySystemZone.hasIsTampered && securitySystemZone.isTampered)
                            {
                                yield return $"Tampered Zone(s): {zone.Name}";
                            }

                            if (securitySystemZone.hasIsMissing && securitySystemZone.isMissing)
                            {
                                yield return $"Missing Zone(s): {zone.Name}";
                            }
                        }
                    }
                }
            }
        }
    }
}
