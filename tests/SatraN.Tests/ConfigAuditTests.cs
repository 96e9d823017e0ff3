/*
 * Tests for ConfigAudit: how it weighs graded rows into a score, the state it gives each row key
 * for a range of profiles, and its sinkhole-address and exit-list helpers. Each audit test builds
 * a ProfileItem, runs the audit through the Run helper and asserts the state per key. It then
 * often changes one field and runs again.
 */
using System.Net;
using ServiceLib.Enums;
using ServiceLib.Models.Entities;
using ServiceLib.Satra;
using Xunit;

namespace SatraN.Tests;

public class ConfigAuditTests
{
    /// <summary>
    /// Turns the audit rows into a key-to-state map for lookups by key. ToDictionary throws on a
    /// repeated key, so every test here also checks that keys are unique.
    /// </summary>
    private static Dictionary<string, AuditState> Run(ProfileItem p) => ConfigAudit.Run(p).ToDictionary(i => i.Key, i => i.State);

    [Fact]
    public void ScoreGivesWarnHalfAndSkipsUngradedRows()
    {
        // The ungraded row (null state) and the zero-weight Fail row take nothing from the total,
        // and the Info row does not lower it, so only full marks remain.
        Assert.Equal(100, ConfigAudit.Score([(25, AuditState.Pass), (10, null), (4, AuditState.Info), (0, AuditState.Fail)]));
        // 20 + 5/2=2 + 0 of 20 + 5 + 5 -> 22 of 30
        Assert.Equal(73, ConfigAudit.Score([(20, AuditState.Pass), (5, AuditState.Warn), (5, AuditState.Fail)]));
        // With no graded weight at all the score is 0, not a division by zero.
        Assert.Equal(0, ConfigAudit.Score([(3, null)]));
    }

    [Fact]
    public void RealityVisionOnTcpPassesEveryCheck()
    {
        var p = new ProfileItem { ConfigType = EConfigType.VLESS, Address = "1.2.3.4", Port = 443, Network = "tcp",
            StreamSecurity = "reality", Sni = "www.microsoft.com", Flow = "xtls-rprx-vision" };
        var r = Run(p);
        // The keys are compared in enumeration order. For a dictionary built once with no
        // removals, that order follows the order of the rows Run returns.
        Assert.Equal(["sc_cert", "sc_fp", "sc_sni", "sc_cipher", "sc_flow", "sc_port", "sc_alpn", "sc_transport"], r.Keys);
        // sc_alpn is not asserted for this profile, which sets no Alpn.
        Assert.All(r.Where(kv => kv.Key != "sc_alpn"), kv => Assert.Equal(AuditState.Pass, kv.Value));
        Assert.True(ConfigAudit.IsTls(p));
        // With the vision flow cleared, the same REALITY profile drops sc_flow from Pass to Warn.
        p.Flow = "";
        Assert.Equal(AuditState.Warn, Run(p)["sc_flow"]);
    }

    [Fact]
    public void WeakTlsConfigIsFlaggedRowByRow()
    {
        var p = new ProfileItem { ConfigType = EConfigType.Trojan, Address = "5.6.7.8", Port = 2443, Network = "ws",
            StreamSecurity = "tls", AllowInsecure = "true", Alpn = "h3" };
        var r = Run(p);
        Assert.Equal(AuditState.Fail, r["sc_cert"]);
        Assert.Equal(AuditState.Warn, r["sc_fp"]);   // no browser fingerprint
        Assert.Equal(AuditState.Warn, r["sc_sni"]);  // bare IP as SNI
        Assert.Equal(AuditState.Warn, r["sc_port"]);
        Assert.Equal(AuditState.Warn, r["sc_alpn"]);
        Assert.Equal(AuditState.Info, r["sc_flow"]);
        Assert.Equal(AuditState.Pass, r["sc_transport"]);
        // Each setting that was flagged is corrected in turn. Port 8443 passes where 2443 warned.
        p.AllowInsecure = "false"; p.Fingerprint = "chrome"; p.Sni = "cdn.example.com"; p.Port = 8443; p.Alpn = "h2,http/1.1";
        Assert.All(Run(p).Where(kv => kv.Key != "sc_flow"), kv => Assert.Equal(AuditState.Pass, kv.Value));
    }

    [Fact]
    public void PlainAndLegacyConfigsFailCipherAndTransport()
    {
        // No StreamSecurity set: the traffic is unencrypted, so cipher and transport fail and the
        // certificate row is only informational.
        var vless = new ProfileItem { ConfigType = EConfigType.VLESS, Address = "h.example", Port = 80, Network = "tcp" };
        var r = Run(vless);
        Assert.Equal((AuditState.Fail, AuditState.Fail), (r["sc_cipher"], r["sc_transport"]));
        Assert.Equal(AuditState.Info, r["sc_cert"]);
        Assert.False(ConfigAudit.IsTls(vless));

        // A legacy stream cipher fails the cipher row. The 2022 AEAD method below passes both
        // cipher and transport.
        var ss = new ProfileItem { ConfigType = EConfigType.Shadowsocks, Address = "h", Port = 8388, Security = "aes-256-cfb" };
        Assert.Equal(AuditState.Fail, Run(ss)["sc_cipher"]);
        ss.Security = "2022-blake3-aes-256-gcm";
        Assert.Equal((AuditState.Pass, AuditState.Pass), (Run(ss)["sc_cipher"], Run(ss)["sc_transport"]));

        // VMess with a non-zero AlterId and "auto" security is only warned on, not failed.
        var vmess = new ProfileItem { ConfigType = EConfigType.VMess, Address = "h", Port = 10086, AlterId = 64, Security = "auto" };
        Assert.Equal((AuditState.Warn, AuditState.Warn), (Run(vmess)["sc_cipher"], Run(vmess)["sc_transport"]));
        // Hysteria2 carries TLS over QUIC: graded for its certificate, but not a TCP TLS stream.
        var hy2 = new ProfileItem { ConfigType = EConfigType.Hysteria2, Address = "h.example", Port = 443, StreamSecurity = "tls" };
        Assert.False(ConfigAudit.IsTls(hy2));
        Assert.Equal(AuditState.Pass, Run(hy2)["sc_cert"]);
    }

    [Fact]
    public void SinkholeAnswersAndTorListParse()
    {
        Assert.True(ConfigAudit.IsPoisoned(IPAddress.Parse("10.10.34.35")));
        // The IPv4-mapped IPv6 form is matched the same as the plain IPv4 address.
        Assert.True(ConfigAudit.IsPoisoned(IPAddress.Parse("::ffff:10.10.34.36")));
        Assert.False(ConfigAudit.IsPoisoned(IPAddress.Parse("10.10.35.1")));
        Assert.False(ConfigAudit.IsPoisoned(IPAddress.Parse("142.250.1.1")));

        // Comment and blank lines are dropped, CRLF endings and surrounding spaces are trimmed,
        // and lines that are not IPs are skipped. The repeated address is kept once, and the IPv6
        // address comes back in lowercase compressed form.
        var set = ConfigAudit.ParseTorList("# exit list\n\n185.220.101.1\r\n 2001:DB8:0:0::1 \nnot-an-ip\n185.220.101.1\n");
        Assert.Equal(["185.220.101.1", "2001:db8::1"], set.Order());
    }
}
