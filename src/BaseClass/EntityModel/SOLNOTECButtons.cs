/*
 * The remote's button groups: menu navigation, the numeric keypad, channel stepping and the media
 * menu with its colour buttons. Each has flags for the optional buttons and a callback per button.
 */
using System;

namespace SOLNOTEC.BaseClass.EntityModel
{
    /// <summary>
    /// Every callback in these classes takes a SOLNOTECCommandFunction, so one press arrives as a
    /// single Pulse call and a hold arrives as a High call followed by a Low call.
    /// </summary>
    public class SOLNOTECMenuButton
    {
        /// <summary>
        /// Optional buttons the device may offer; all of them are false on a new object until they
        /// are set.
        /// </summary>
        public bool hasClear { get; set; }
        public bool hasPageDown { get; set; }
        public bool hasPageUp { get; set; }
        public bool hasPopupMenu { get; set; }
        public bool hasSearch { get; set; }
        public bool hasSettings { get; set; }
        public bool hasTopMenu { get; set; }

        public Action<SOLNOTECCommandFunction> onUp;
        public Action<SOLNOTECCommandFunction> onDown;
        public Action<SOLNOTECCommandFunction> onLeft;
        public Action<SOLNOTECCommandFunction> onRight;
        public Action<SOLNOTECCommandFunction> onSelect;
        public Action<SOLNOTECCommandFunction> onBack;
        public Action<SOLNOTECCommandFunction> onHome;
        public Action<SOLNOTECCommandFunction> onMenu;
        public Action<SOLNOTECCommandFunction> onExit;
        public Action<SOLNOTECCommandFunction> onInfo;
        public Action<SOLNOTECCommandFunction> onOptions;
    }

    /// <summary>
    /// The keypad's optional keys and text entry are flags, while the numbers themselves arrive
    /// through onNumber.
    /// </summary>
    public class SOLNOTECNumericKeypad
    {
        public bool hasText { get; set; }
        public bool hasAsterisk { get; set; }
        public bool hasBackspace { get; set; }
        public bool hasClear { get; set; }
        public bool hasComma { get; set; }
        public bool hasHyphen { get; set; }
        public bool hasPeriod { get; set; }
        public bool hasPound { get; set; }

        /// <summary>
        /// Gets the number as a long together with the function, so a single press of 5 is
        /// onNumber(5, Pulse).
        /// </summary>
        public Action<long, SOLNOTECCommandFunction> onNumber;
        public Action<SOLNOTECCommandFunction> onEnter;
    }

    /// <summary>
    /// Channel stepping; the has flags say whether the current channel, its name and direct setting
    /// are offered.
    /// </summary>
    public class SOLNOTECMediaChannel
    {
        public bool hasCurrent { get; set; }
        public bool hasName { get; set; }
        public bool hasSet { get; set; }

        public Action<SOLNOTECCommandFunction> onUp;
        public Action<SOLNOTECCommandFunction> onDown;
        public Action<SOLNOTECCommandFunction> onLast;
    }

    /// <summary>
    /// The has flags cover audio, video, on-demand and the four letter buttons; guide, subtitle and
    /// the four colour buttons have callbacks instead.
    /// </summary>
    public class SOLNOTECMediaMenuButton
    {
        public bool hasAudio { get; set; }
        public bool hasLetterButtonA { get; set; }
        public bool hasLetterButtonB { get; set; }
        public bool hasLetterButtonC { get; set; }
        public bool hasLetterButtonD { get; set; }
        public bool hasOnDemand { get; set; }
        public bool hasVideo { get; set; }

        public Action<SOLNOTECCommandFunction> onGuide;
        public Action<SOLNOTECCommandFunction> onSubtitle;
        public Action<SOLNOTECCommandFunction> onColorButtonRed;
        public Action<SOLNOTECCommandFunction> onColorButtonGreen;
        public Action<SOLNOTECCommandFunction> onColorButtonYellow;
        public Action<SOLNOTECCommandFunction> onColorButtonBlue;
    }
}
