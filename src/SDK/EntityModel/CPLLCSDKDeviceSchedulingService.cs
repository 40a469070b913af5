/*
 * Gives scheduling service devices their own entity model type, with all behavior inherited from
 * CPLLCSDKDeviceModel.
 */
namespace SOLNOTEC.SDK.EntityModel
{
    /// <summary>
    /// The constructor accepts only a scheduling service device, so it fixes the device kind the
    /// base model receives.
    /// </summary>
    public class CPLLCSDKDeviceSchedulingService : CPLLCSDKDeviceModel
    {

        #region Constructors


        /// <summary>
        /// Constructor for CPLLCSDKDeviceSchedulingService class
        /// </summary>
        public CPLLCSDKDeviceSchedulingService(ICPLLCOwner owner, BaseClass.EntityModel.SOLNOTECSchedulingServiceDevice device) : base(owner, device)
        {
        }

        #endregion
    }
}
