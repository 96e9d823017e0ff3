// Stand-in for the engine library: ServiceLib.Common.JsonUtils, System.Text.Json with the options the app's data needs.
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ServiceLib.Common;

public static class JsonUtils
{
    private static JsonSerializerOptions Opts(bool indented, bool nullValue) => new()
    {
        WriteIndented = indented,
        DefaultIgnoreCondition = nullValue ? JsonIgnoreCondition.Never : JsonIgnoreCondition.WhenWritingNull,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        PropertyNameCaseInsensitive = true,
        NumberHandling = JsonNumberHandling.AllowReadingFromString,
    };

    private static readonly JsonSerializerOptions ReadOptions = Opts(false, false);

    /// <summary>Null on empty or malformed input.</summary>
    public static T? Deserialize<T>(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return default;
        try { return JsonSerializer.Deserialize<T>(json, ReadOptions); }
        catch { return default; }
    }

    /// <summary>indented: pretty print; nullValue: keep null members (otherwise they are left out).</summary>
    public static string Serialize(object? obj, bool indented = true, bool nullValue = false)
        => obj is null ? "" : JsonSerializer.Serialize(obj, obj.GetType(), Opts(indented, nullValue));

    /// <summary>A deep copy through JSON.</summary>
    public static T? DeepCopy<T>(T obj) => Deserialize<T>(Serialize(obj, false, true));
}
