/*
 * The base of every device a driver models: its identity, availability and power flag, the
 * capabilities it offers and the logging callbacks its code writes to. Capabilities that a device
 * does not offer stay null.
 */
using System;
using SOLNOTEC.BaseClass.EntityModel;

namespace SOLNOTEC.BaseClass
{
    public class SOLNOTECBaseDevice
    {
        public SOLNOTECBaseDevice()
        {
        }

        public Action<string> onConsole;
        public Action<string, Exception> onException;

        public string Name { get; set; } = string.Empty;
        public string Manufacturer { get; set; } = string.Empty;
        public string Model { get; set; } = string.Empty;
        public int Number { get; set; }
        public string URL { get; set; } = string.Empty;
        public bool isAvailable { get; set; }
        public bool isOn { get; set; }
        public SOLNOTECCapabilities Capabilities { get; } = new SOLNOTECCapabilities();
    }
}
