/*
 * Gives pool controller devices their own entity model type, with all behavior inherited from
 * CPLLCSDKDeviceModel.
 */
namespace SOLNOTEC.SDK.EntityModel
{
    /// <summary>
    /// The constructor accepts only a pool controller device, so it fixes the device kind the base
    /// model receives.
    /// </summary>
    public class CPLLCSDKDevicePoolController : CPLLCSDKDeviceModel
    {

        #region Constructors


        /// <summary>
        /// Constructor for CPLLCSDKDevicePoolController class
        /// </summary>
        public CPLLCSDKDevicePoolController(ICPLLCOwner owner, BaseClass.EntityModel.SOLNOTECPoolControllerDevice device) : base(owner, device)
        {
        }

        #endregion
    }
}
