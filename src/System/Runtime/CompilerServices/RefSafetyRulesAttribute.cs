/*
 * Defines an internal attribute that stores one integer version, allowed once per module and not
 * inherited.
 */
using System;

namespace System.Runtime.CompilerServices
{
    [AttributeUsage(AttributeTargets.Module, AllowMultiple = false, Inherited = false)]
    internal sealed partial class RefSafetyRulesAttribute : Attribute
    {
        public int Version { get; }

        public RefSafetyRulesAttribute(int version)
        {
            Version = version;
        }
    }
}
