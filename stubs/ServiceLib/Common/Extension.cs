// Stand-in for the engine library: ServiceLib.Common.Extension, the extension methods the app calls.
using ServiceLib.Enums;

namespace ServiceLib.Common;

public static class Extension
{
    public static bool IsNotEmpty([System.Diagnostics.CodeAnalysis.NotNullWhen(true)] this string? value) => !string.IsNullOrEmpty(value);

    /// <summary>True for types whose server is a whole engine config rather than address + port (Custom).</summary>
    public static bool IsComplexType(this EConfigType type) => type == EConfigType.Custom;
}
