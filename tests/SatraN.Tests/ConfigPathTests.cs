/*
 * Tests for ConfigPath, which reads and writes Config fields by a dotted path with list indexes.
 * KindOf reports a field's type as Number, Bool, Text or Missing. Get renders the value as a
 * string. Set parses text into the field's type and enforces an optional range. Each test starts
 * from a fresh Config, whose default Inbound list has an entry at index 0.
 */
using ServiceLib.Models.Configs;
using ServiceLib.Satra;
using Xunit;

namespace SatraN.Tests;

public class ConfigPathTests
{
    [Fact]
    public void ReadsKindsAndValuesByPath()
    {
        var cfg = new Config();
        cfg.Inbound[0].LocalPort = 10808;
        // An int property reports as Number, and Get renders it in invariant digits.
        Assert.Equal(ConfigPath.Kind.Number, ConfigPath.KindOf(cfg, "Inbound[0].LocalPort"));
        Assert.Equal("10808", ConfigPath.Get(cfg, "Inbound[0].LocalPort"));
        Assert.Equal(ConfigPath.Kind.Bool, ConfigPath.KindOf(cfg, "Inbound[0].UdpEnabled"));
        Assert.Equal(ConfigPath.Kind.Text, ConfigPath.KindOf(cfg, "TunModeItem.Stack"));
        // A string list reports as Text and is read back as one comma-joined string of the default
        // entries.
        Assert.Equal(ConfigPath.Kind.Text, ConfigPath.KindOf(cfg, "Inbound[0].DestOverride"));
        Assert.Equal("http,tls", ConfigPath.Get(cfg, "Inbound[0].DestOverride"));
        // Unknown fields, out-of-range indexes and null parents are Missing and read as "".
        Assert.Equal(ConfigPath.Kind.Missing, ConfigPath.KindOf(cfg, "TunModeItem.NoSuchField"));
        Assert.Equal(ConfigPath.Kind.Missing, ConfigPath.KindOf(cfg, "Inbound[3].LocalPort"));
        // A null collection on the path is reported as Missing rather than throwing.
        cfg.GlobalHotkeys = null;
        Assert.Equal(ConfigPath.Kind.Missing, ConfigPath.KindOf(cfg, "GlobalHotkeys[0].KeyCode"));
        Assert.Equal("", ConfigPath.Get(cfg, "Nope.Nothing"));
    }

    [Fact]
    public void SetParsesChecksRangeAndClearsNullableNumbers()
    {
        var cfg = new Config();
        Assert.True(ConfigPath.Set(cfg, "Inbound[0].LocalPort", "20000", 1024, 65000));
        Assert.Equal(20000, cfg.Inbound[0].LocalPort);
        // The range bounds are checked: 80 is below the minimum of 1024, so it is rejected.
        Assert.False(ConfigPath.Set(cfg, "Inbound[0].LocalPort", "80", 1024, 65000));
        Assert.False(ConfigPath.Set(cfg, "Inbound[0].LocalPort", "12.5"));
        Assert.False(ConfigPath.Set(cfg, "Inbound[0].LocalPort", "abc"));
        // For a non-nullable int, decimals, letters and empty text are all rejected. The next line
        // checks that the last good value survives.
        Assert.False(ConfigPath.Set(cfg, "Inbound[0].LocalPort", ""));
        Assert.Equal(20000, cfg.Inbound[0].LocalPort);

        // -1 is accepted because the given minimum is -1, so the bounds are inclusive.
        Assert.True(ConfigPath.Set(cfg, "Mux4RayItem.Concurrency", "-1", -1, 1024));
        Assert.Equal(-1, cfg.Mux4RayItem.Concurrency);
        // On a nullable number, empty text is accepted and clears the field to null.
        Assert.True(ConfigPath.Set(cfg, "Mux4RayItem.Concurrency", ""));
        Assert.Null(cfg.Mux4RayItem.Concurrency);

        Assert.True(ConfigPath.Set(cfg, "Inbound[0].UdpEnabled", "false"));
        Assert.False(ConfigPath.GetBool(cfg, "Inbound[0].UdpEnabled"));
        // Only recognisable booleans are accepted for a Bool field.
        Assert.False(ConfigPath.Set(cfg, "Inbound[0].UdpEnabled", "maybe"));
        // List text is split on commas and each item is trimmed.
        Assert.True(ConfigPath.Set(cfg, "Inbound[0].DestOverride", "http, tls,quic"));
        Assert.Equal(["http", "tls", "quic"], cfg.Inbound[0].DestOverride!);
        Assert.True(ConfigPath.Set(cfg, "TunModeItem.Stack", "system"));
        Assert.Equal("system", ConfigPath.Get(cfg, "TunModeItem.Stack"));
        Assert.False(ConfigPath.Set(cfg, "TunModeItem.NoSuchField", "x"));
    }
}
