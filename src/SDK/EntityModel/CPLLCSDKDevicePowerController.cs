/*
 * Gives power controller devices their own entity model type, with all behavior inherited from
 * CPLLCSDKDeviceModel.
 */
namespace SOLNOTEC.SDK.EntityModel
{
    /// <summary>
    /// The constructor accepts only a power controller device, so it fixes the device kind the base
    /// model receives.
    /// </summary>
    public class CPLLCSDKDevicePowerController : CPLLCSDKDeviceModel
    {

        #region Constructors


        /// <summary>
        /// Constructor for CPLLCSDKDevicePowerController class
        /// </summary>
        public CPLLCSDKDevicePowerController(ICPLLCOwner owner, BaseClass.EntityModel.SOLNOTECPowerControllerDevice device) : base(owner, device)
        {
        }

        #endregion
    }
}
