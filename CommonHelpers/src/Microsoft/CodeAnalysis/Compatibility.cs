// Required for nullable attribute usage
using System.Diagnostics.CodeAnalysis;

namespace Microsoft.CodeAnalysis
{
    /// <summary>
    /// This class is written to prevent compiler from throwing embeddded attribute hiding issue when there is 
    /// an embedded attribute compiled in any of the dependent DLL in the framework assemblies.
    /// </summary>
    internal sealed class EmbeddedAttribute : System.Attribute
    {
    }
}

namespace System.Runtime.CompilerServices
{
    /// <summary>
    /// This class is written to prevent compiler from throwing embeddded attribute hiding issue when there is 
    /// an embedded attribute compiled in any of the dependent DLL in the framework assemblies.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class |
        AttributeTargets.Event | AttributeTargets.Property | AttributeTargets.Field |
        AttributeTargets.Parameter | AttributeTargets.ReturnValue |
        AttributeTargets.GenericParameter, AllowMultiple = false, Inherited = false)]
    internal sealed partial class NullableAttribute : Attribute
    {
        public readonly byte[] NullableFlags;

        /// <summary>
        /// One flag applies to the whole type. The array form gives one flag per nested type
        /// position.
        /// </summary>
        public NullableAttribute(byte a) { NullableFlags = new byte[] { a }; }
        public NullableAttribute(byte[] a) => NullableFlags = a;
    }

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct |
        AttributeTargets.Method | AttributeTargets.Interface | AttributeTargets.Delegate,
        AllowMultiple = false, Inherited = false)]
    internal sealed partial class NullableContextAttribute : Attribute
    {
        public readonly byte Flag;

        /// <summary>
        /// Sets the default nullability flag for members inside the annotated scope.
        /// </summary>
        public NullableContextAttribute(byte a) => Flag = a;
    }
}
