using System;

namespace Microsoft.CodeAnalysis
{
    // ReSharper disable once CheckNamespace
    internal sealed class EmbeddedAttribute : Attribute
    {

    }
}
