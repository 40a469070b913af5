/*
 * The devices of a pool system, as the caller hands them in, and the values of their pool parts
 * that can be set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SOLNOTEC.BaseClass;
using SOLNOTEC.BaseClass.EntityModel;

namespace SOLNOTEC.SDK.EntityModel
{
    public partial class CPLLCSDKDevicePool
    {
        readonly List<SOLNOTECBaseDevice> devices;

        public CPLLCSDKDevicePool(IEnumerable<SOLNOTECBaseDevice> devices)
        {
            this.devices = (devices ?? Enumerable.Empty<SOLNOTECBaseDevice>()).ToList();
        }

        public IEnumerable<SOLNOTECBaseDevice> GetPoolDevices()
        {
            return this.devices;
        }

        public void Dispose()
        {
            this.devices.Clear();
        }
    }
}
