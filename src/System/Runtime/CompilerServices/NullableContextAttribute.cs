/*
 * Defines an internal attribute holding one byte flag, allowed once on a class, struct, method,
 * interface or delegate, and not inherited.
 */
using System;

namespace System.Runtime.CompilerServices
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Method | AttributeTargets.Interface | AttributeTargets.Delegate, AllowMultiple = false, Inherited = false)]
    internal sealed partial class NullableContextAttribute : Attribute
    {
        public byte Flag { get; }

        public NullableContextAttribute(byte flag)
        {
            Flag = flag;
        }
    }
}
