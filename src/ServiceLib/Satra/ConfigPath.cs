/*
 * Walks a dotted path through public instance properties with reflection, and indexes into IList
 * values where a segment has [n]. Resolve returns the object that holds the last property. KindOf
 * sorts that property's type into bool, number or text so that Get can format the value and Set
 * can parse one.
 */
using System.Collections;
using System.Globalization;
using System.Reflection;
using ServiceLib.Models.Configs;

namespace ServiceLib.Satra;

/// <summary>
/// Reads and writes a <see cref="Config"/> field by dotted path with list indexers, e.g.
/// "Inbound[0].LocalPort". Setting does not save; the caller does.
/// </summary>
public static class ConfigPath
{
    /// <summary>
    /// Missing covers both a path that does not resolve and a property type that is not supported.
    /// </summary>
    public enum Kind { Missing, Bool, Text, Number }

    /// <summary>
    /// The property types that Set parses as numbers, with their nullable forms.
    /// </summary>
    private static readonly Type[] Numbers = [typeof(int), typeof(long), typeof(short), typeof(double), typeof(float), typeof(decimal), typeof(uint), typeof(ulong)];

    public static Kind KindOf(Config cfg, string path) => Resolve(cfg, path) is { } r ? KindOf(r.Prop.PropertyType) : Kind.Missing;

    /// <summary>
    /// A missing path, or a value that is null or false, gives false.
    /// </summary>
    public static bool GetBool(Config cfg, string path) => Resolve(cfg, path) is { } r && r.Prop.GetValue(r.Owner) is true;

    /// <summary>The value as text: "" for null or missing, lists comma-joined, numbers invariant.</summary>
    public static string Get(Config cfg, string path)
    {
        if (Resolve(cfg, path) is not { } r) return "";
        return r.Prop.GetValue(r.Owner) switch
        {
            null => "",
            bool b => b ? "true" : "false",
            string s => s,
            IEnumerable e => string.Join(",", e.Cast<object?>()),
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            var o => o.ToString() ?? "",
        };
    }

    /// <summary>
    /// Writes a value given as text. False for a missing field or an unparsable or out-of-range
    /// value; "" sets a nullable number to null.
    /// </summary>
    public static bool Set(Config cfg, string path, string value, double? min = null, double? max = null)
    {
        // A read-only property fails like a missing one.
        if (Resolve(cfg, path) is not { } r || !r.Prop.CanWrite) return false;
        var t = r.Prop.PropertyType;
        var u = Nullable.GetUnderlyingType(t) ?? t;
        object? v;
        value = value.Trim();
        switch (KindOf(t))
        {
            case Kind.Bool:
                if (!bool.TryParse(value, out var b)) return false;
                v = b;
                break;
            case Kind.Number:
                // "" clears only a nullable number. For a plain int it falls through to parsing
                // and fails.
                if (value.Length == 0 && u != t) { v = null; break; }
                // The range check uses the double value before conversion. Example: "70000" with
                // max 65535 returns false.
                if (!double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var d)
                    || (min is { } lo && d < lo) || (max is { } hi && d > hi)) return false;
                // ChangeType parses the original text, so "1.5" for an int throws and gives false.
                try { v = Convert.ChangeType(value, u, CultureInfo.InvariantCulture); }
                catch { return false; }
                break;
            case Kind.Text when u.IsEnum:
                if (!Enum.TryParse(u, value, true, out v)) return false;
                break;
            // A string array or list. Example: "a, b,,c" becomes a, b, c.
            case Kind.Text when t != typeof(string):
                var items = value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                v = t.IsArray ? items : new List<string>(items);
                break;
            case Kind.Text:
                v = value;
                break;
            default:
                return false;
        }
        r.Prop.SetValue(r.Owner, v);
        return true;
    }

    private static Kind KindOf(Type t)
    {
        var u = Nullable.GetUnderlyingType(t) ?? t;
        if (u == typeof(bool)) return Kind.Bool;
        if (Numbers.Contains(u)) return Kind.Number;
        // Any list-like type that a List<string> can be assigned to counts as text.
        if (u == typeof(string) || u.IsEnum || t == typeof(string[]) || t.IsAssignableFrom(typeof(List<string>))) return Kind.Text;
        return Kind.Missing;
    }

    /// <summary>The object holding the last segment and its property; null when any step is missing or null.</summary>
    private static (object Owner, PropertyInfo Prop)? Resolve(object cfg, string path)
    {
        object? cur = cfg;
        var parts = path.Split('.');
        for (var i = 0; i < parts.Length; i++)
        {
            var seg = parts[i];
            int? index = null;
            var br = seg.IndexOf('[');
            // "Inbound[0]" becomes the name Inbound with index 0. A segment starting with "[" or
            // with a non-number index stays whole, so the property lookup fails.
            if (br > 0 && seg.EndsWith(']') && int.TryParse(seg[(br + 1)..^1], out var n)) { index = n; seg = seg[..br]; }
            if (cur is null) return null;
            var prop = cur.GetType().GetProperty(seg, BindingFlags.Public | BindingFlags.Instance);
            // Indexer properties are refused, since they cannot be read without arguments.
            if (prop is null || prop.GetIndexParameters().Length > 0) return null;
            if (i == parts.Length - 1 && index is null) return (cur, prop);
            cur = prop.GetValue(cur);
            if (index is { } k)
            {
                // A value that is not a list, or an index out of range, ends the walk.
                if (cur is not IList list || k < 0 || k >= list.Count) return null;
                cur = list[k];
                // A path ending in an index names a list element, not a property, so it cannot be
                // read or written here.
                if (i == parts.Length - 1) return null;
            }
        }
        return null;
    }
}
