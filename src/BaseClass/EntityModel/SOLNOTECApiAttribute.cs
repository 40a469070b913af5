/*
 * Names the capability a class stands for in the host's API, as in [SOLNOTECApi("webConfigurable")].
 */
using System;

namespace SOLNOTEC.BaseClass.EntityModel
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class SOLNOTECApiAttribute : Attribute
    {
        public SOLNOTECApiAttribute(string name)
        {
            this.name = name;
        }

        public string name { get; }
    }
}
