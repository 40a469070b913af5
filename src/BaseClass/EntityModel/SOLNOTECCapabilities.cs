/*
 * The capabilities a device can offer, one slot each, with the small types they share: how a
 * command arrives (a pulse, or a key held and released), a numeric range, and the power state.
 */
using System;

namespace SOLNOTEC.BaseClass.EntityModel
{
    public class SOLNOTECCapabilities
    {
        public SOLNOTECDevicePower devicePower { get; set; }
        public SOLNOTECAudioLevel audioLevel { get; set; }
        public SOLNOTECMediaDevice mediaDevice { get; set; }
        public SOLNOTECMenuButton menuButton { get; set; }
        public SOLNOTECNumericKeypad numericKeypad { get; set; }
        public SOLNOTECMediaChannel mediaChannel { get; set; }
        public SOLNOTECMediaMenuButton mediaMenuButton { get; set; }
        public SOLNOTECMediaPlayback mediaPlayback { get; set; }
        public SOLNOTECMediaContentContext mediaContentContext { get; set; }
        public SOLNOTECSecuritySystem securitySystem { get; set; }
        public SOLNOTECSecuritySystemAreaContainer securitySystemAreaContainer { get; set; }
        public SOLNOTECSecuritySystemArea securitySystemArea { get; set; }
        public SOLNOTECSecuritySystemZone securitySystemZone { get; set; }
        public SOLNOTECPoolPart poolPart { get; set; }
    }

    /// <summary>
    /// Pulse is one press; High is a key held down and Low its release.
    /// </summary>
    public enum SOLNOTECCommandFunction
    {
        Pulse,
        High,
        Low
    }

    public enum SOLNOTECDevicePowerState
    {
        Off,
        On
    }

    public class SOLNOTECRange
    {
        public double min { get; set; }
        public double max { get; set; }
        public double step { get; set; }
    }

    public class SOLNOTECDevicePower
    {
        public SOLNOTECDevicePowerState state { get; set; }

        public Action onOn;
        public Action onOff;
        public Action onToggle;
    }
}
