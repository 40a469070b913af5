/*
 * A flat-panel display: a device whose power and source-routing capabilities come already made;
 * the others are set by the code that builds the display.
 */
using SOLNOTEC.BaseClass;

namespace SOLNOTEC.BaseClass.EntityModel.AV
{
    public class SOLNOTECFlatPanelDisplayDevice : SOLNOTECBaseDevice
    {
        public SOLNOTECFlatPanelDisplayDevice()
        {
            Capabilities.devicePower = new SOLNOTECDevicePower();
            Capabilities.mediaDevice = new SOLNOTECMediaDevice();
        }
    }
}
