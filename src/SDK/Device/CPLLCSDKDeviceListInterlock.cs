/*
 * Makes the button-list device use an interlocked list, so that only one button can be active at a
 * time. The overridden newList always returns a CPLLCSDKExtensionUIListInterlock. Current and
 * setMode cast _list back to that type. If _list is null or of another type, Current returns an
 * empty string and setMode does nothing.
 */
namespace SOLNOTEC.SDK.Device
{
    using SOLNOTEC.BaseClass;
    using SOLNOTEC.SDK.Extension;

    /// <summary>
    /// CPLLCSDKDeviceListInterlock
    /// </summary>
    public class CPLLCSDKDeviceListInterlock : CPLLCSDKDeviceButtonList
    {
        #region Constructors

        /// <summary>
        /// Constructor
        /// </summary>
        public CPLLCSDKDeviceListInterlock(ICPLLCOwner owner, SOLNOTECListButtonsDevice device, string item, int number = 10) : base(owner, device, item, number)
        {
        }

        #endregion

        #region Methods

        /// <summary>
        /// Overridden method to allocated a CPLLCSDKExtensionUIListInterlock
        /// </summary>
        protected override CPLLCSDKExtensionUIButtonList newList(string item, int number)
        {
            // The console callback is optional. When nothing is subscribed, no message is written,
            // but the list is still created.
            this.onConsole?.Invoke(string.Format("CPLLCSDKDeviceListInterlock : {0} Item{1}:{2}", this.getDevice().Name, item, number));
            return new CPLLCSDKExtensionUIListInterlock(this.getOwner(), this.getSettings().coverType, 100, item, number);
        }

        #endregion

        #region Properties

        /// <summary>
        /// Gets the name of the currently pressed button.
        /// </summary>
        public string Current { get { return (_list as CPLLCSDKExtensionUIListInterlock)?.Current ?? string.Empty; } }

        #endregion

        /// <summary>
        /// Sets the operating mode.
        /// </summary>
        /// <param name="mode">The desired mode.</param>
        public void setMode(string mode)
        {
            // The log line is written before the mode is forwarded. If _list is not an interlock
            // list, the mode appears in the log but is never applied.
            this.onConsole?.Invoke("CPLLCSDKDeviceListInterlock : " + this.getDevice().Name + " Set Mode:" + mode);
            (_list as CPLLCSDKExtensionUIListInterlock)?.setMode(mode);
        }
    }
}
