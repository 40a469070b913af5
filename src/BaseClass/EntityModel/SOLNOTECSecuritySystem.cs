/*
 * A security panel: the arming mode it reports and the operations it supports, custom modes,
 * alarms, entry and exit delays and trouble flags, each with a flag telling whether the panel
 * reports it, and the callbacks that arm and disarm it. Areas hold zones; a zone reports faults,
 * bypass, tamper and loss.
 */
using System;
using System.Collections.Generic;

namespace SOLNOTEC.BaseClass.EntityModel
{
    public class SOLNOTECSecuritySystemDevice : SOLNOTECBaseDevice
    {
    }

    public enum SOLNOTECSecuritySystemArmingMode
    {
        None,
        Disarmed,
        Away,
        ForceAway,
        Stay,
        ForceStay,
        Custom
    }

    public enum SOLNOTECSecuritySystemArmingOperation
    {
        Disarm,
        Away,
        ForceAway,
        AwayInstant,
        ForceAwayInstant,
        ForceAwayBypass,
        Stay,
        ForceStay,
        StayInstant,
        ForceStayInstant
    }

    public class SOLNOTECSecuritySystem
    {
        public bool hasArmingMode { get; set; }
        public SOLNOTECSecuritySystemArmingMode armingMode { get; set; }
        public bool hasSupportedArmingOperations { get; set; }
        public List<SOLNOTECSecuritySystemArmingOperation> supportedArmingOperations { get; set; }
        public bool hasSetCustomArmingMode { get; set; }
        public List<string> customArmingOperations { get; set; }
        public string customArmingMode { get; set; }

        public bool hasIsAlarmActive { get; set; }
        public bool isAlarmActive { get; set; }
        public bool hasIsBurglarAlarmActive { get; set; }
        public bool isBurglarAlarmActive { get; set; }
        public bool hasIsFireAlarmActive { get; set; }
        public bool isFireAlarmActive { get; set; }
        public bool hasIsMedicalAlarmActive { get; set; }
        public bool isMedicalAlarmActive { get; set; }
        public bool hasIsTamperAlarmActive { get; set; }
        public bool isTamperAlarmActive { get; set; }
        public bool hasIsEntryDelayActive { get; set; }
        public bool isEntryDelayActive { get; set; }
        public bool hasIsExitDelayActive { get; set; }
        public bool isExitDelayActive { get; set; }
        public bool hasIsReady { get; set; }
        public bool isReady { get; set; }
        public bool hasIsPowerFailure { get; set; }
        public bool isPowerFailure { get; set; }
        public bool hasIsTelcoFailure { get; set; }
        public bool isTelcoFailure { get; set; }

        /// <summary>
        /// The operation and the user's code, null when none is set.
        /// </summary>
        public Action<SOLNOTECSecuritySystemArmingOperation, string> onSetArmingMode;
        /// <summary>
        /// The custom mode's name and the user's code.
        /// </summary>
        public Action<string, string> onSetCustomArmingMode;
    }

    public class SOLNOTECSecuritySystemAreaContainer
    {
        public List<SOLNOTECBaseDevice> areas { get; set; }
    }

    public class SOLNOTECSecuritySystemArea
    {
        public List<SOLNOTECBaseDevice> zones { get; set; }
    }

    public class SOLNOTECSecuritySystemZone
    {
        public bool hasIsFaulted { get; set; }
        public bool isFaulted { get; set; }
        public bool hasIsBypassed { get; set; }
        public bool isBypassed { get; set; }
        public bool hasIsTampered { get; set; }
        public bool isTampered { get; set; }
        public bool hasIsMissing { get; set; }
        public bool isMissing { get; set; }
    }
}
