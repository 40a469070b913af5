/*
 * A part of a pool system (a pump, heater or light, say) and the values it reports, each telling
 * whether it can be set.
 */
using System.Collections.Generic;

namespace SOLNOTEC.BaseClass.EntityModel
{
    public class SOLNOTECPoolPart
    {
        public List<SOLNOTECPoolPartValue> values { get; set; }
    }

    public class SOLNOTECPoolPartValue
    {
        public string name { get; set; }
        public bool canSet { get; set; }
    }
}
