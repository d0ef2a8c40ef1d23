#nullable enable
namespace Microsoft.CodeAnalysis
{
    /// <summary>
    /// Indicates that the compiler can emit the attribute type into the assembly's metadata.
    /// </summary>
    internal sealed class EmbeddedAttribute : System.Attribute
    {
    }
}
