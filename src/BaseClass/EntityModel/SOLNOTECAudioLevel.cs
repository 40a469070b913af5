/*
 * Volume and mute of a device: the level as a value in relativeRange, the mute flag, what the
 * device can do, and the callbacks the host's commands arrive through.
 */
using System;

namespace SOLNOTEC.BaseClass.EntityModel
{
    public class SOLNOTECAudioLevel
    {
        public double relative { get; set; }
        public SOLNOTECRange relativeRange { get; set; }
        public bool isMuted { get; set; }

        public bool hasDecibels { get; set; }
        public bool hasSetDecibels { get; set; }
        public bool hasMinIsNegativeInfinity { get; set; }
        public bool hasMode { get; set; }
        public bool hasSetMode { get; set; }
        public bool hasSetToDefault { get; set; }

        public Action<SOLNOTECCommandFunction> onRaise;
        public Action<SOLNOTECCommandFunction> onLower;
        public Action<double> onSetRelative;
        public Action onMute;
        public Action onUnmute;
        public Action onToggleMute;
    }
}
