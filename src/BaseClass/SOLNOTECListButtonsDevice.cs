/*
 * A device that offers a list of buttons, by label, and is told which one is pressed.
 */
using System;
using System.Collections.Generic;

namespace SOLNOTEC.BaseClass
{
    public class SOLNOTECListButtonsDevice : SOLNOTECBaseDevice
    {
        public List<string> buttons { get; set; } = new List<string>();

        public Action<string> onButtonPressed;
    }
}
