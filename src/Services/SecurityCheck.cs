/*
 * Audits the proxy exit under review by running a fixed, ordered set of checks and turning their
 * results into a score. Fresh builds one CheckResult row for each Plan entry. RunAsync resets
 * those rows, gets a proxy for the profile, and starts a direct IP lookup and a lookup through the
 * exit. It then runs each check through a local Step wrapper that marks the row Running, records a
 * verdict and calls update so the caller can redraw. Later checks reuse the lookups captured by
 * the first check, and the DNS check fills a static country list that the DNS-location check
 * reads, so the written order matters. Helpers provide proxied HTTP clients, a raw SOCKS5 CONNECT,
 * a TLS handshake probe and a STUN query.
 */
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Net.Security;
using System.Security.Cryptography;
using System.Text;
using ServiceLib.Models.Entities;
using ServiceLib.Satra;

namespace v2rayN.Desktop.Velrelor.Services;

/// <summary>
/// The exit anonymity audit.
///
/// Every network check measures something with a fingerprint, and that
/// fingerprint must point at the exit under review. So the audit runs through
/// a proxy for that exit, and the answers are judged against that same exit.
/// </summary>
public static class SecurityCheck
{
    // Grading lives on ServiceLib.Satra.ConfigAudit. The plan only stamps each
    // check's key, category and weight onto the result, in display order.
    public static readonly string[] Cats = ["leak", "tls", "sys", "tor"];
    /// <summary>
    /// Each tuple holds the row key, its category from Cats, and the weight that ends up as Max and
    /// is handed to ConfigAudit.Score. Every key that RunAsync passes to Step must exist in the row
    /// list. Step looks rows up with First outside its try block, so a missing key throws out of
    /// RunAsync.
    /// </summary>
    public static readonly (string Key, string Cat, int Max)[] Plan =
    [
        ("sc_ip", "leak", 25), ("sc_dns", "leak", 20), ("sc_webrtc", "leak", 15),
        ("sc_ipv6", "leak", 10), ("sc_exit2", "leak", 4), ("sc_dnsloc", "leak", 3),
        ("sc_headers", "leak", 4), ("sc_poison", "leak", 3), ("sc_lan", "leak", 4),
        ("sc_geo", "leak", 2),
        ("sc_tls", "tls", 20), ("sc_cert", "tls", 5), ("sc_fp", "tls", 4),
        ("sc_sni", "tls", 3), ("sc_cipher", "tls", 5), ("sc_flow", "tls", 2),
        ("sc_handshake", "tls", 4), ("sc_port", "tls", 2), ("sc_alpn", "tls", 1),
        ("sc_transport", "tls", 3),
        ("sc_core", "sys", 10), ("sc_singbox", "sys", 3), ("sc_app", "sys", 4),
        ("sc_geodata", "sys", 3), ("sc_api", "sys", 3), ("sc_perm", "sys", 3),
        ("sc_root", "sys", 2), ("sc_autoupd", "sys", 2), ("sc_kill", "sys", 0),
        ("sc_cover", "sys", 0),
        ("sc_tor_exit", "tor", 0), ("sc_tor_relay", "tor", 0), ("sc_tor_api", "tor", 0),
        ("sc_tor_reach", "tor", 0), ("sc_tor_local", "tor", 0), ("sc_tor_list", "tor", 0)
    ];

    /// <summary>
    /// Each call returns new, independent rows in Plan order with default state, ready to pass to
    /// RunAsync.
    /// </summary>
    public static List<CheckResult> Fresh() =>
        Plan.Select(p => new CheckResult { Key = p.Key, Cat = p.Cat, Max = p.Max }).ToList();

    /// <summary>
    /// Rows whose Done is false are passed with a null state, so ConfigAudit decides how unfinished
    /// rows count. Finished rows have their state translated by ToAudit.
    /// </summary>
    public static int Score(IEnumerable<CheckResult> res) =>
        ConfigAudit.Score(res.Select(r => (r.Max, r.Done ? (AuditState?)ToAudit(r.State) : null)));

    /// <summary>
    /// Only Pass, Warn and Fail carry over. Every other state, including Unknown, Pending and
    /// Running, becomes Info.
    /// </summary>
    private static AuditState ToAudit(CheckState s) => s switch
    {
        CheckState.Pass => AuditState.Pass,
        CheckState.Warn => AuditState.Warn,
        CheckState.Fail => AuditState.Fail,
        _ => AuditState.Info
    };
    /// <summary>
    /// Reverse mapping for ConfigAudit items. Any audit state other than the three verdicts, such
    /// as Info, shows as Unknown.
    /// </summary>
    private static CheckState FromAudit(AuditState s) => s switch
    {
        AuditState.Pass => CheckState.Pass,
        AuditState.Warn => CheckState.Warn,
        AuditState.Fail => CheckState.Fail,
        _ => CheckState.Unknown
    };

    /// <summary>
    /// Sets verdict and detail together. It does not call update; Step does that after the check
    /// body returns.
    /// </summary>
    internal static void Mark(CheckResult r, CheckState s, string d)
    {
        r.State = s;
        r.Detail = d;
    }

    // ---- network --------------------------------------------------------

    /// <summary>
    /// An HTTP client that goes out through the exit's local SOCKS port, or -
    /// with no port - directly, bypassing any proxy.
    /// </summary>
    private static HttpClient Client(int? port, int timeout = 12)
    {
        // The connect timeout covers only opening the connection. The whole request is bounded
        // separately by the timeout argument set on the client below.
        var h = new SocketsHttpHandler { ConnectTimeout = TimeSpan.FromSeconds(8) };
        if (port is int p)
        {
            // All requests from this handler go through the local SOCKS5 listener for the exit, so
            // every lookup made with it measures the exit's address.
            h.Proxy = new WebProxy($"socks5://127.0.0.1:{p}");
            h.UseProxy = true;
        }
        else
        {
            // Turning the proxy off also ignores any system proxy, so the client measures this
            // machine's own route.
            h.UseProxy = false;
        }
        var c = new HttpClient(h) { Timeout = TimeSpan.FromSeconds(timeout) };
        c.DefaultRequestHeaders.UserAgent.ParseAdd("curl/8.5");
        return c;
    }

    private static async Task<(string Ip, string CC)?> LookupAsync(int? port, params string[] urls)
    {
        using var c = Client(port, 9);
        foreach (var u in urls)
        {
            try
            {
                var j = System.Text.Json.Nodes.JsonNode.Parse(await c.GetStringAsync(u))!;
                var ip = j["ip"]?.ToString();
                var cc = (j["country_code"] ?? j["country"])?.ToString();
                if (!string.IsNullOrEmpty(ip))
                {
                    return (ip, cc?.ToUpperInvariant() ?? "");
                }
            }
            catch { }
        }
        return null;
    }

    /// <summary>
    /// Runs every check in sequence against the rows in res and returns the graded score plus how
    /// the exit was reached. A cancellation of ct propagates out of the run. The temporary proxy is
    /// released when the method exits either way.
    /// </summary>
    public static async Task<(int Score, Ctx Ctx)> RunAsync(List<CheckResult> res, Action update, ProfileItemModel? want, CancellationToken ct = default)
    {
        foreach (var r in res)
        {
            // Resetting every row lets the same list be audited again without stale verdicts
            // showing.
            r.State = CheckState.Pending;
            r.Detail = "";
        }
        // The country list is cleared here so sc_dnsloc cannot read resolvers collected in an
        // earlier run.
        _dnsCountries = [];
        update();

        // tun is true only when TUN is enabled in config and the core is connected. Several checks
        // raise a Warn to a Fail when it is set.
        bool tun = AppManager.Instance.Config.TunModeItem.EnableTun && SatraCore.I.Phase == ConnPhase.On;

        // Every fingerprint must go out through the exit under review, not
        // through whatever the system currently routes, so a proxy for that
        // exit is acquired for the duration of the audit.
        await using var proxy = await TempProxy.AcquireAsync(want, ct: ct);
        // port stays null when no proxy could be acquired. Checks that need the exit then report
        // that there is no exit.
        int? port = proxy?.Port;
        // The profile shown is the proxy's own if one was acquired, otherwise the requested one,
        // otherwise the active one.
        var ctx = new Ctx(proxy?.Profile ?? want ?? SatraCore.I.Active, proxy?.Temporary == true, tun);
        // The full profile item is reloaded by IndexId. It stays null without a config, which
        // makes the config-based TLS rows report no server.
        var prof = ctx.Config is null ? null :
            await AppManager.Instance.GetProfileItem(ctx.Config.IndexId);

        // The first two lookups are shared by many checks; they are started
        // up front and the first check waits for both.
        var directT = LookupAsync(null, "https://api.ip.sb/geoip", "https://ipwho.is/", "https://api.country.is/");
        // Without a port, this completes immediately with null, so sc_ip fails with the no-exit
        // message.
        var exitT = port is int pp ? ExitProbe.LookupAsync(pp, ct) : Task.FromResult<(string Ip, string CC)?>(null);
        (string Ip, string CC)? direct = null, exit = null;

        // Runs one check, and never lets one throw take the whole panel down:
        // a crashed check becomes an explicit Unknown row, a cancellation
        // propagates, and if it returned early without a verdict the state is
        // forced off Running.
        async Task Step(string k, Func<CheckResult, Task> body)
        {
            // The row is looked up before the try block, so an unknown key throws out of RunAsync
            // instead of becoming an Unknown row.
            var r = res.First(x => x.Key == k);
            r.State = CheckState.Running;
            update();
            var t0 = Environment.TickCount64;
            try
            {
                await body(r);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception e)
            {
                r.State = CheckState.Unknown;
                r.Detail = L.S("sc_unknown");
                Logging.SaveLog("security " + k, e);
            }
            // A body that returns without calling Mark would leave the row spinning, so it is
            // settled as Unknown here.
            if (r.State == CheckState.Running)
            {
                r.State = CheckState.Unknown;
            }
            // Minimum visible time per check: the wait is what remains of
            // 260ms after the check itself ran.
            var gapLeft = Math.Max(0L, 260L - (Environment.TickCount64 - t0));
            // For example, a check that took 100 ms waits another 160 ms, and one that took 400 ms
            // does not wait. The delay takes ct, so a cancellation also ends the run here.
            if (gapLeft > 0)
                await Task.Delay((int)gapLeft, ct);
            update();
        }

        // Besides its own verdict, this step publishes direct and exit for every later check. If
        // the exit lookup throws, direct and exit both stay null and the dependent checks fall
        // back to Unknown or their no-exit branches.
        await Step("sc_ip", async r =>
        {
            await Task.WhenAll(directT, exitT);
            direct = await directT;
            exit = await exitT;
            // No proxy port and a failed exit lookup are reported the same way, as a failure with
            // the no-exit message.
            if (port is null) { Mark(r, CheckState.Fail, L.S("sc_no_exit")); return; }
            if (exit is null) { Mark(r, CheckState.Fail, L.S("sc_no_exit")); return; }
            var (ip, cc) = exit.Value;
            // If the direct lookup failed, no comparison is possible and a working exit passes.
            // Seeing the same address on both routes means traffic does not actually leave through
            // the exit.
            if (direct is { } d && d.Ip == ip)
            {
                Mark(r, CheckState.Fail, L.F("sc_ip_same", Ui.Ltr(ip)));
                return;
            }
            Mark(r, CheckState.Pass, NetBadges.Flag(cc) + " " + Ui.Ltr(Mask(ip)));
        });

        // Gets a test id from the DNS-leak service, resolves six subdomains of it, then reads back
        // which resolvers queried those names. A failure fetching the id throws and leaves the row
        // Unknown.
        await Step("sc_dns", async r =>
        {
            if (port is null) { Mark(r, CheckState.Unknown, L.S("sc_no_exit")); return; }
            using var c = Client(port);
            var id = await c.GetStringAsync("https://bash.ws/id", ct);
            id = id.Trim();
            // The probes run concurrently, so they all land while the test id
            // is still collecting resolvers.
            await Task.WhenAll(Enumerable.Range(1, 6).Select(async i =>
            {
                try
                {
                    // Under TUN every other probe goes through the system
                    // resolver instead of the HTTP client.
                    if (tun && i % 2 == 0)
                    {
                        // Even-numbered names go through the OS resolver and odd-numbered ones
                        // through the proxied HTTP client. Failures of single probes are ignored,
                        // because only the resolver queries they cause matter.
                        await Dns.GetHostAddressesAsync($"{i}.{id}.bash.ws", ct);
                    }
                    else
                    {
                        await c.GetAsync($"http://{i}.{id}.bash.ws", ct);
                    }
                }
                catch { }
            }));
            // A fixed 450 ms pause comes before the results are fetched. A cancellation during it
            // ends the run.
            await Task.Delay(450, ct);
            var doc = System.Text.Json.Nodes.JsonNode.Parse(await c.GetStringAsync($"https://bash.ws/dnsleak/test/{id}?json", ct))!.AsArray();
            // Only entries of type "dns" count as resolvers; other entry types in the response are
            // ignored.
            var all = doc.Where(x => x?["type"]?.ToString() == "dns").ToList();
            // Distinct, non-empty resolver countries are stored in the shared static list that
            // sc_dnsloc reads after this step.
            _dnsCountries = all.Select(x => x?["country"]?.ToString() ?? "").Where(x => x.Length > 0).Distinct().ToList();
            var home = direct?.CC;
            // A resolver counts as a home resolver only when the direct lookup gave a country, the
            // resolver's country matches it ignoring case, and the exit is in a different country.
            // For example, home "DE", exit "NL" and a resolver in "de" counts and fails the check.
            // If the exit were also "DE", nothing would count.
            var homeResolvers = all.Where(x => !string.IsNullOrEmpty(home) &&
                string.Equals(x?["country"]?.ToString(), home, StringComparison.OrdinalIgnoreCase) &&
                home != exit?.CC).ToList();
            // This check runs after the lists are built. An answer with no dns entries cannot be
            // judged, so the row is Unknown.
            if (all.Count == 0) { Mark(r, CheckState.Unknown, L.S("sc_unknown")); return; }
            if (homeResolvers.Count > 0) { Mark(r, CheckState.Fail, L.F("sc_dns_leak", homeResolvers.Count)); return; }
            // The pass text shows the resolver count and flags for at most the first four
            // countries.
            Mark(r, CheckState.Pass, L.F("sc_dns_ok", all.Count,
                string.Join(" ", _dnsCountries.Take(4).Select(NetBadges.Flag))));
        });

        // The STUN query goes straight out over UDP, not through the proxy. With no answer, TUN
        // mode reads that as blocked and passes; otherwise the result is Unknown. A leak means the
        // reflexive address equals the direct address and is not the exit's. It fails under TUN
        // and warns otherwise.
        await Step("sc_webrtc", async r =>
        {
            var stun = await StunAsync();
            if (stun is null) { Mark(r, tun ? CheckState.Pass : CheckState.Unknown, L.S(tun ? "sc_rtc_blocked" : "sc_unknown")); return; }
            // When the direct lookup failed, leak is false and the row passes.
            var leak = direct is { } d && stun == d.Ip;
            var bypassesExit = exit is null || exit.Value.Ip != stun;
            Mark(r, leak && bypassesExit ? (tun ? CheckState.Fail : CheckState.Warn) : CheckState.Pass,
                L.S(leak && bypassesExit ? (tun ? "sc_rtc_leak" : "sc_rtc_ports") : "sc_rtc_ok"));
        });

        await Step("sc_ipv6", async r =>
        {
            string? v6 = null;
            try
            {
                using var c = Client(null, 6);
                v6 = (await c.GetStringAsync("https://api6.ipify.org", ct)).Trim();
            }
            catch { }
            if (v6 is { Length: > 0 } && v6.Contains(':') && (exit is null || exit.Value.Ip != v6))
            {
                Mark(r, tun ? CheckState.Fail : CheckState.Warn, L.S("sc_v6_leak")); return;
            }
            Mark(r, CheckState.Pass, L.S("sc_v6_ok"));
        });

        // A second lookup through the same port, using different services than the first one,
        // checks that the exit address stays stable. A different address only warns and shows it
        // masked.
        await Step("sc_exit2", async r =>
        {
            if (port is null || exit is null) { Mark(r, CheckState.Unknown, L.S("sc_no_exit")); return; }
            var again = await LookupAsync(port, "https://ipwho.is/", "https://api.country.is/");
            if (again is null) { Mark(r, CheckState.Unknown, L.S("sc_unknown")); return; }
            if (again.Value.Ip == exit.Value.Ip)
            {
                Mark(r, CheckState.Pass, L.S("sc_exit2_ok"));
            }
            else
            {
                Mark(r, CheckState.Warn, L.F("sc_exit2_diff", Ui.Ltr(Mask(again.Value.Ip))));
            }
        });

        // This check depends on the list filled by sc_dns. If that step failed before storing
        // countries, the list is empty and this row is Unknown.
        await Step("sc_dnsloc", r =>
        {
            if (_dnsCountries.Count == 0 || exit is null) { Mark(r, CheckState.Unknown, L.S("sc_unknown")); return Task.CompletedTask; }
            var home = direct?.CC;
            // Membership ignores case, but the comparison with the exit's country is ordinal. The
            // rule matches the home-resolver rule in sc_dns.
            var hit = home is { Length: > 0 } && _dnsCountries.Contains(home, StringComparer.OrdinalIgnoreCase) && home != exit.Value.CC;
            Mark(r, hit ? CheckState.Fail : CheckState.Pass, hit
                ? L.F("sc_dnsloc_home", NetBadges.Flag(home!))
                : string.Join(" ", _dnsCountries.Take(4).Select(NetBadges.Flag)));
            return Task.CompletedTask;
        });

        // Asks a header-echo service, through the exit, which request headers arrived. It then
        // picks out the listed forwarding headers, matching these exact names.
        await Step("sc_headers", async r =>
        {
            if (port is null) { Mark(r, CheckState.Unknown, L.S("sc_no_exit")); return; }
            using var c = Client(port, 10);
            var h = System.Text.Json.Nodes.JsonNode.Parse(await c.GetStringAsync("https://httpbin.org/headers", ct))!["headers"]!.AsObject();
            var fwd = h.Where(kv => kv.Key is "X-Forwarded-For" or "Via" or "X-Real-Ip" or "Forwarded" or "X-Client-Ip").ToList();
            // When the direct address is unknown, the search string is a NUL character, which
            // ordinary header values do not contain, so nothing matches. Forwarding headers that
            // do not carry the home address only warn and are listed by name.
            if (fwd.Any(kv => (kv.Value?.ToString() ?? "").Contains(direct?.Ip ?? "\0")))
            { Mark(r, CheckState.Fail, L.S("sc_headers_leak")); return; }
            if (fwd.Count > 0) { Mark(r, CheckState.Warn, string.Join(", ", fwd.Select(kv => kv.Key))); return; }
            Mark(r, CheckState.Pass, L.S("sc_headers_ok"));
        });

        // Resolves three well-known hostnames for IPv4 through the OS resolver, each capped at 4
        // seconds. A host is bad when any returned address is one ConfigAudit.IsPoisoned flags.
        // Failed lookups are skipped, including ones cut off by ct. Only when none succeeds is the
        // row Unknown.
        await Step("sc_poison", async r =>
        {
            var probes = new[] { "www.youtube.com", "twitter.com", "www.instagram.com" };
            var bad = new List<string>();
            var ok = 0;
            foreach (var h in probes)
            {
                try
                {
                    using var qcts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                    qcts.CancelAfter(4000);
                    var addrs = await Dns.GetHostAddressesAsync(h, AddressFamily.InterNetwork, qcts.Token);
                    ok++;
                    if (addrs.Any(ConfigAudit.IsPoisoned)) { bad.Add(h); }
                }
                catch { }
            }
            if (ok == 0) { Mark(r, CheckState.Unknown, L.S("sc_unknown")); return; }
            if (bad.Count > 0) { Mark(r, tun ? CheckState.Fail : CheckState.Warn, L.F("sc_poison_bad", bad.Count)); return; }
            Mark(r, CheckState.Pass, L.S("sc_poison_ok"));
        });

        // Only the first configured inbound is judged. LAN access without a set user name and
        // password warns; LAN access with both, or no LAN access at all, passes.
        await Step("sc_lan", r =>
        {
            var ib = AppManager.Instance.Config.Inbound.FirstOrDefault();
            if (ib is null) { Mark(r, CheckState.Unknown, ""); return Task.CompletedTask; }
            if (!ib.AllowLANConn) { Mark(r, CheckState.Pass, L.S("sc_lan_local")); return Task.CompletedTask; }
            Mark(r, !string.IsNullOrEmpty(ib.User) && !string.IsNullOrEmpty(ib.Pass)
                ? CheckState.Pass
                : CheckState.Warn, L.S(!string.IsNullOrEmpty(ib.User) && !string.IsNullOrEmpty(ib.Pass) ? "sc_lan_auth" : "sc_lan_open"));
            return Task.CompletedTask;
        });

        // A country that is the same on both routes only warns, since the exit then reveals no
        // more than the home address's country.
        await Step("sc_geo", r =>
        {
            if (exit is null || direct is null) { Mark(r, CheckState.Unknown, L.S("sc_unknown")); return Task.CompletedTask; }
            if (exit.Value.CC == direct.Value.CC) { Mark(r, CheckState.Warn, L.F("sc_geo_same", NetBadges.Flag(exit.Value.CC))); return Task.CompletedTask; }
            Mark(r, CheckState.Pass, $"{NetBadges.Flag(direct.Value.CC)} → {NetBadges.Flag(exit.Value.CC)}");
            return Task.CompletedTask;
        });

        // TLS family: the config checks are graded by ConfigAudit.
        var audit = prof is null ? new List<ConfigAudit.Item>()
            : ConfigAudit.Run(prof);

        // The cases are checked in order: REALITY, verified TLS, TLS with insecure certificates
        // allowed, then protocols listed here that encrypt on their own. Anything else warns. The
        // "chrome" shown for a blank REALITY fingerprint is display text only.
        await Step("sc_tls", r =>
        {
            if (prof is null) { Mark(r, CheckState.Unknown, L.S("no_server")); return Task.CompletedTask; }
            var sec = prof.StreamSecurity ?? "";
            if (sec == "reality")
            {
                Mark(r, CheckState.Pass, "REALITY · " + (string.IsNullOrEmpty(prof.Fingerprint) ? "chrome" : prof.Fingerprint));
            }
            else if (sec == "tls" && !prof.GetAllowInsecure())
            {
                Mark(r, CheckState.Pass, "TLS · " + L.S("sc_cert_ok"));
            }
            else if (sec == "tls")
            {
                Mark(r, CheckState.Warn, "TLS · " + L.S("sc_insecure"));
            }
            else if (prof.ConfigType is EConfigType.Shadowsocks or EConfigType.Hysteria2 or EConfigType.TUIC or EConfigType.WireGuard)
            {
                Mark(r, CheckState.Pass, L.S("sc_proto_enc"));
            }
            else
            {
                Mark(r, CheckState.Warn, L.S("sc_no_tls"));
            }
            return Task.CompletedTask;
        });
        // These rows copy the verdict and detail of the ConfigAudit item with the same key.
        // Without a profile the audit list is empty, so every row here becomes Unknown with the
        // no-server text. The loop is split around sc_handshake so rows run in Plan order.
        foreach (var k in new[] { "sc_cert", "sc_fp", "sc_sni", "sc_cipher", "sc_flow" })
        {
            await Step(k, r =>
            {
                var item = audit.FirstOrDefault(a => a.Key == k);
                if (item is not null)
                {
                    Mark(r, FromAudit(item.State), item.Detail);
                }
                else
                {
                    Mark(r, CheckState.Unknown, L.S("no_server"));
                }
                return Task.CompletedTask;
            });
        }

        // Profiles without TLS have no handshake to test and are marked passed with "n/a".
        await Step("sc_handshake", async r =>
        {
            if (prof is null || !ConfigAudit.IsTls(prof)) { Mark(r, CheckState.Pass, "n/a"); return; }
            var (st, det) = await HandshakeAsync(prof, port, ct);
            Mark(r, st, det);
        });
        foreach (var k in new[] { "sc_port", "sc_alpn", "sc_transport" })
        {
            await Step(k, r =>
            {
                var item = audit.FirstOrDefault(a => a.Key == k);
                if (item is not null)
                {
                    Mark(r, FromAudit(item.State), item.Detail);
                }
                else
                {
                    Mark(r, CheckState.Unknown, L.S("no_server"));
                }
                return Task.CompletedTask;
            });
        }

        // The latest tag is fetched through the exit, or directly without a port, before the
        // installed version is checked. "?" from CoreVersionAsync means the installed version is
        // unknown. When the latest tag cannot be fetched, the installed core passes without the
        // "latest" suffix.
        await Step("sc_core", async r =>
        {
            // Compared against the upstream's latest release, not a pinned number.
            var cur = await AssetUpdates.CoreVersionAsync(AssetUpdates.Kind.Xray);
            var lat = await LatestTag("XTLS/Xray-core", port, anyKind: true);
            if (cur == "?") { Mark(r, CheckState.Unknown, L.S("sc_unknown")); return; }
            if (lat is null || !VelrelorAppUpdate.IsNewer(lat, cur)) { Mark(r, CheckState.Pass, "Xray " + cur + (lat is null ? "" : " · " + L.S("sc_latest"))); return; }
            Mark(r, CheckState.Warn, L.F("sc_core_old", cur, lat));
        });

        await Step("sc_singbox", async r =>
        {
            var cur = await AssetUpdates.CoreVersionAsync(AssetUpdates.Kind.SingBox);
            // Unlike the Xray check, only stable releases are compared here.
            var lat = await LatestTag("SagerNet/sing-box", port, false);
            if (cur == "?") { Mark(r, CheckState.Unknown, L.S("sc_unknown")); return; }
            if (lat is null || !VelrelorAppUpdate.IsNewer(lat, cur)) { Mark(r, CheckState.Pass, "sing-box " + cur + (lat is null ? "" : " · " + L.S("sc_latest"))); return; }
            Mark(r, CheckState.Warn, L.F("sc_core_old", cur, lat));
        });

        // If no latest tag was found, the app version is shown as Unknown. Otherwise the row warns
        // when an update exists, showing the newer version or the raw tag.
        await Step("sc_app", async r =>
        {
            var upd = await VelrelorAppUpdate.CheckAsync(ct);
            if (upd.LatestTag is null)
            {
                Mark(r, CheckState.Unknown, "SatraN " + Identity.Version);
            }
            else if (upd.HasUpdate)
            {
                Mark(r, CheckState.Warn, L.F("sc_core_old", Identity.Version, upd.Version ?? upd.LatestTag));
            }
            else
            {
                Mark(r, CheckState.Pass, "SatraN " + Identity.Version + " · " + L.S("sc_latest"));
            }
        });

        // Age is measured from the file's last write time. Up to 30 days passes, up to 90 warns,
        // and older fails. For example, 45.7 days warns and shows 45. A missing file warns.
        await Step("sc_geodata", r =>
        {
            var p = Utils.GetBinPath("geosite.dat");
            if (!File.Exists(p)) { Mark(r, CheckState.Warn, L.S("sc_geodata_missing")); return Task.CompletedTask; }
            var days = (DateTime.Now - File.GetLastWriteTime(p)).TotalDays;
            Mark(r, days <= 30 ? CheckState.Pass : days <= 90 ? CheckState.Warn : CheckState.Fail, L.F("sc_days", (int)days));
            return Task.CompletedTask;
        });

        // Tries a TCP connection to each API inbound port on each LAN address, at most 700 ms per
        // attempt. A port open on two addresses is recorded twice but listed once because of
        // Distinct. With no LAN addresses, nothing is tried and the row passes.
        await Step("sc_api", async r =>
        {
            // An API port that answers on one of this machine's LAN addresses
            // is an open door to other machines on the network.
            var open = new List<int>();
            foreach (var proto in new[] { EInboundProtocol.api, EInboundProtocol.api2 })
            {
                var p = AppManager.Instance.GetLocalPort(proto);
                foreach (var a in LanAddresses())
                {
                    try
                    {
                        using var c = new TcpClient();
                        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                        cts.CancelAfter(700);
                        await c.ConnectAsync(a, p, cts.Token);
                        open.Add(p);
                    }
                    catch { }
                }
            }
            Mark(r, open.Count == 0 ? CheckState.Pass : CheckState.Fail,
                open.Count == 0 ? L.S("sc_api_ok")
                    : L.F("sc_api_open", string.Join(",", open.Distinct())));
        });

        // On Windows the row passes without inspecting anything. Elsewhere the database file is
        // checked, or failing that the JSON config. Any world-readable or world-writable bit
        // warns: mode 0644 warns because of OtherRead, while 0600 passes.
        await Step("sc_perm", r =>
        {
            if (OperatingSystem.IsWindows()) { Mark(r, CheckState.Pass, L.S("sc_perm_ok")); return Task.CompletedTask; }
            var p = Utils.GetConfigPath("guiNDB.db");
            if (!File.Exists(p)) p = Utils.GetConfigPath("guiNConfig.json");
            if (!File.Exists(p)) { Mark(r, CheckState.Unknown, ""); return Task.CompletedTask; }
            var mode = File.GetUnixFileMode(p);
            var leaky = (mode & (UnixFileMode.OtherWrite | UnixFileMode.OtherRead)) != 0;
            Mark(r, leaky ? CheckState.Warn : CheckState.Pass, L.S(leaky ? "sc_perm_world" : "sc_perm_ok"));
            return Task.CompletedTask;
        });

        // Outside Windows, root is detected by user name alone.
        await Step("sc_root", r =>
        {
            bool root = OperatingSystem.IsWindows() ? Utils.IsAdministrator()
                                                    : Environment.UserName == "root";
            Mark(r, root ? CheckState.Warn : CheckState.Pass, L.S(root ? "sc_root_yes" : "sc_root_no"));
            return Task.CompletedTask;
        });

        await Step("sc_autoupd", r =>
        {
            // Both the auto-update switch and a non-zero update mode are needed to pass.
            var on = VelrelorState.I.AutoUpdate && VelrelorState.I.AppUpdateMode > 0;
            Mark(r, on ? CheckState.Pass : CheckState.Warn, L.S(on ? "sc_autoupd_on" : "sc_autoupd_off"));
            return Task.CompletedTask;
        });

        await Step("sc_kill", r =>
        {
            // A disabled kill switch is reported as Unknown rather than as a warning, and the
            // row's Plan weight is 0.
            var on = VelrelorState.I.KillSwitch;
            Mark(r, on ? CheckState.Pass : CheckState.Unknown, L.S(on ? "sc_kill_on" : "sc_kill_off"));
            return Task.CompletedTask;
        });

        await Step("sc_cover", r =>
        {
            // Only TUN passes. Otherwise the text tells a temporary proxy apart from the regular
            // local ports, and the row stays Unknown.
            Mark(r, tun ? CheckState.Pass : CheckState.Unknown, L.S(tun
                ? "sc_cover_tun" : ctx.Temporary ? "sc_cover_temp" : "sc_cover_ports"));
            return Task.CompletedTask;
        });

        // ---------------- Tor checks ----------
        var tor = await TorExits.GetAsync(port, ct);
        // The exit list is fetched once and shared by sc_tor_exit and sc_tor_list. isExit needs a
        // known exit address that is in the set.
        var isExit = exit is { } me && tor.Set.Contains(me.Ip);

        await Step("sc_tor_exit", r =>
        {
            // An empty set means the list could not be loaded, so membership cannot be judged.
            if (exit is null || tor.Set.Count == 0) { Mark(r, CheckState.Unknown, L.S("sc_unknown")); return Task.CompletedTask; }
            Mark(r, isExit ? CheckState.Warn : CheckState.Pass, L.S(isExit ? "sc_tor_exit_yes" : "sc_tor_exit_no"));
            return Task.CompletedTask;
        });

        // Searches the relay directory for the exit address. No match passes. A match warns with
        // the first relay's nickname and at most five of its flags.
        await Step("sc_tor_relay", async r =>
        {
            if (exit is null) { Mark(r, CheckState.Unknown, L.S("sc_unknown")); return; }
            using var c = Client(port, 12);
            var j = System.Text.Json.Nodes.JsonNode.Parse(await c.GetStringAsync(
                $"https://onionoo.torproject.org/details?search={exit.Value.Ip}&fields=nickname,flags,running", ct))!;
            var relays = j["relays"]?.AsArray() ?? new System.Text.Json.Nodes.JsonArray();
            if (relays.Count == 0) { Mark(r, CheckState.Pass, L.S("sc_tor_relay_no")); return; }
            var one = relays[0];
            var flags = string.Join(" ", (one!["flags"]?.AsArray() ?? new System.Text.Json.Nodes.JsonArray()).Select(f => f?.ToString()).Take(5));
            Mark(r, CheckState.Warn, $"{one["nickname"]} · {flags}");
        });

        await Step("sc_tor_api", async r =>
        {
            if (port is null) { Mark(r, CheckState.Unknown, L.S("sc_no_exit")); return; }
            using var c = Client(port, 12);
            var j = System.Text.Json.Nodes.JsonNode.Parse(await c.GetStringAsync("https://check.torproject.org/api/ip", ct))!;
            // A missing IsTor field counts as false and passes.
            var isTor = j["IsTor"]?.GetValue<bool>() ?? false;
            Mark(r, isTor ? CheckState.Warn : CheckState.Pass, L.S(isTor ? "sc_tor_api_yes" : "sc_tor_api_no"));
        });

        await Step("sc_tor_reach", async r =>
        {
            if (port is null) { Mark(r, CheckState.Unknown, L.S("sc_no_exit")); return; }
            using var c = Client(port, 10);
            // Only the response headers are awaited. A non-success status is shown as its number
            // and left Unknown, and a network error becomes Unknown through Step.
            using var rsp = await c.GetAsync("https://www.torproject.org/", HttpCompletionOption.ResponseHeadersRead, ct);
            Mark(r, rsp.IsSuccessStatusCode ? CheckState.Pass : CheckState.Unknown,
                rsp.IsSuccessStatusCode ? L.S("sc_tor_reach_ok") : ((int)rsp.StatusCode).ToString());
        });

        // Probes two fixed loopback ports with a 500 ms connect cap each. Any that accept a
        // connection are listed and pass; none leaves the row Unknown.
        await Step("sc_tor_local", async r =>
        {
            var found = new List<int>();
            foreach (var lport in new[] { 9050, 9150 })
            {
                try
                {
                    using var c = new TcpClient();
                    using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                    cts.CancelAfter(500);
                    await c.ConnectAsync(IPAddress.Loopback, lport, cts.Token);
                    found.Add(lport);
                }
                catch { }
            }
            Mark(r, found.Count > 0 ? CheckState.Pass : CheckState.Unknown,
                found.Count > 0 ? L.F("sc_tor_local_yes", string.Join(",", found)) : L.S("sc_tor_local_no"));
        });

        await Step("sc_tor_list", r =>
        {
            // The age is in whole hours, floored at 0 so a timestamp in the future never shows as
            // negative. For example, a list fetched 3.6 hours ago shows 3.
            Mark(r, tor.Set.Count > 0 ? CheckState.Pass : CheckState.Unknown,
                tor.Set.Count > 0 ? L.F("sc_tor_list_fmt", tor.Set.Count,
                    Math.Max(0, (int)(DateTime.UtcNow - tor.At).TotalHours))
                    : L.S("sc_unknown"));
            return Task.CompletedTask;
        });

        // The score is computed only after every row has been settled. The proxy is released after
        // this return through await using.
        return (Score(res), ctx);
    }

    /// <summary>
    /// A snapshot of how the audited exit was reached: the profile, whether the
    /// proxy was a temporary one, and whether TUN was up.
    /// </summary>
    public sealed record Ctx(ProfileItemModel? Config, bool Temporary, bool Tun);

    /// <summary>
    /// Collects IPv4 unicast addresses of interfaces that are up and not loopback, keeping at most
    /// three. That limits sc_api to 2 ports × 3 addresses × 700 ms, 4.2 seconds at most. An error
    /// while enumerating keeps whatever was already collected.
    /// </summary>
    private static IEnumerable<System.Net.IPAddress> LanAddresses()
    {
        var list = new List<System.Net.IPAddress>();
        try
        {
            foreach (var n in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
            {
                if (n.OperationalStatus != System.Net.NetworkInformation.OperationalStatus.Up) continue;
                if (n.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Loopback) continue;
                list.AddRange(n.GetIPProperties().UnicastAddresses
                    .Select(a => a.Address)
                    .Where(a => a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork));
            }
        }
        catch { }
        return list.Take(3);
    }

    /// <summary>
    /// Latest release tag of an upstream repo, ordered by version rather than
    /// by publish time. Pre-releases only count when asked.
    /// </summary>
    private static async Task<string?> LatestTag(string repo, int? port, bool anyKind)
    {
        // Reads only the eight newest releases the API returns, strips a leading "v", and drops
        // tags that System.Version cannot parse. For example, "v1.8.24" becomes "1.8.24", while
        // "1.10.0-beta.1" is dropped even when anyKind is true. Any failure returns null, which
        // the callers treat as "latest unknown".
        try
        {
            using var c = Client(port, 10);
            var arr = System.Text.Json.Nodes.JsonNode.Parse(
                await c.GetStringAsync($"https://api.github.com/repos/{repo}/releases?per_page=8"))!.AsArray();
            return arr.Where(x => anyKind || (x?["prerelease"]?.GetValue<bool>() != true))
                .Select(x => x?["tag_name"]?.ToString()?.TrimStart('v'))
                .Where(x => Version.TryParse(x, out _))
                .OrderByDescending(x => Version.Parse(x!))
                .FirstOrDefault();
        }
        catch { return null; }
    }

    /// <summary>
    /// Static, so one list exists per process. sc_dns writes it and sc_dnsloc reads it, and
    /// RunAsync clears it at the start of each run.
    /// </summary>
    private static List<string> _dnsCountries = [];

    // ---------------- TLS handshake ----------------

    // The server is tried directly first, then through the audit's proxy. A
    // plain TLS handshake must verify against the row's SNI; REALITY has no
    // certificate identity of its own to verify.
    private static async Task<(CheckState St, string Det)> HandshakeAsync(ProfileItem p, int? port, CancellationToken ct)
    {
        // A blank SNI falls back to the server address for both the handshake and the name check.
        var sni = string.IsNullOrWhiteSpace(p.Sni) ? p.Address : p.Sni;
        var reality = p.StreamSecurity == "reality";
        // The direct attempt comes first. The proxied attempt runs only if the direct one failed
        // for a reason other than a certificate rejection.
        foreach (var direct in new[] { true, false })
        {
            try
            {
                using var qcts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                // Each attempt, connect and handshake together, is capped at 6 seconds and still
                // follows ct.
                qcts.CancelAfter(6000);
                var cct = qcts.Token;
                using var tcp = new TcpClient();
                Stream st;
                if (direct)
                {
                    await tcp.ConnectAsync(p.Address, p.Port, cct);
                    st = tcp.GetStream();
                }
                else
                {
                    // With no proxy port there is no second route, so the loop ends and the result
                    // is Unknown.
                    if (port is not int pp) break;
                    await tcp.ConnectAsync(IPAddress.Loopback, pp, cct);
                    st = tcp.GetStream();
                    // The local proxy is asked to open a tunnel to the real server, so the TLS
                    // handshake below reaches the server and not the proxy.
                    await Socks5Connect(st, p.Address, p.Port, cct);
                }
                // For REALITY any certificate is accepted. Otherwise only a certificate with no
                // policy errors is. A rejection raises AuthenticationException, which the
                // non-REALITY catch turns into a Fail straight away.
                await using var ssl = new SslStream(st, false, (_, _, _, errors) => reality || errors == SslPolicyErrors.None);
                // ALPN offers only HTTP/1.1.
                await ssl.AuthenticateAsClientAsync(new SslClientAuthenticationOptions
                {
                    TargetHost = sni,
                    ApplicationProtocols = [SslApplicationProtocol.Http11]
                }, cct);
                tcp.Dispose();
                // The detail shows the negotiated protocol version, such as Tls13, followed by
                // REALITY or the certificate-ok text.
                return (CheckState.Pass, $"{ssl.SslProtocol} · {(reality ? "REALITY" : L.S("sc_cert_ok"))}");
            }
            catch (System.Security.Authentication.AuthenticationException) when (!reality)
            {
                // a genuine certificate failure - said plainly, fixable
                return (CheckState.Fail, L.S("sc_handshake_cert"));
            }
            catch { }
        }
        // Both routes failed for reasons other than a certificate rejection, for example timeouts,
        // refused connections or SOCKS errors.
        return (CheckState.Unknown, L.S("sc_handshake_na"));
    }

    /// <summary>
    /// Sends a no-auth greeting and a CONNECT request that uses the domain-name address type. The
    /// host is given as length byte plus ASCII bytes, and the port is big-endian. For example, host
    /// "a.b" on port 443 makes a 10-byte request ending in 0x01 0xBB. A non-zero reply code throws
    /// IOException. Otherwise the bound address and port are read off, so the stream is left at the
    /// start of the tunneled data.
    /// </summary>
    private static async Task Socks5Connect(Stream s, string host, int port, CancellationToken ct)
    {
        await s.WriteAsync(new byte[] { 5, 1, 0 }, ct);
        var resp = new byte[2];
        await s.ReadExactlyAsync(resp, ct);
        var hb = Encoding.ASCII.GetBytes(host);
        var req = new byte[7 + hb.Length];
        req[0] = 5; req[1] = 1; req[2] = 0; req[3] = 3; req[4] = (byte)hb.Length;
        hb.CopyTo(req, 5);
        req[^2] = (byte)(port >> 8); req[^1] = (byte)port;
        await s.WriteAsync(req, ct);
        var head = new byte[4];
        await s.ReadExactlyAsync(head, ct);
        if (head[1] != 0) throw new IOException("socks " + head[1]);
        // Address type 1 is IPv4 with 4 bytes and 4 is IPv6 with 16; 3 is a domain name whose
        // length comes in the next byte. Any other type is read as 4 bytes.
        int alen = head[3] == 1 ? 4 : head[3] == 4 ? 16 : head[3] == 3 ? -1 : 4;
        if (alen == -1) { var l = new byte[1]; await s.ReadExactlyAsync(l, ct); alen = l[0]; }
        await s.ReadExactlyAsync(new byte[alen + 2], ct);
    }

    private static string Mask(string ip)
    {
        var i = ip.LastIndexOfAny(['.', ':']);
        return i > 0 ? ip[..(i + 1)] + "•••" : ip;
    }

    /// <summary>
    /// A STUN Binding Request, parsed without a library. RFC 5389: twenty bytes
    /// of header, then attributes; the reflexive address lives in
    /// XOR‑MAPPED‑ADDRESS (0x0020) or the older MAPPED‑ADDRESS (0x0001).
    /// </summary>
    public static async Task<string?> StunAsync()
    {
        // The servers are tried in order, and the first IPv4 reflexive address found wins. Any
        // error, including the 3-second receive timeout, moves on to the next server.
        foreach (var (host, port) in new[] {
            ("stun.l.google.com", 19302), ("stun.cloudflare.com", 3478) })
        {
            try
            {
                using var udp = new UdpClient(AddressFamily.InterNetwork);
                // Twelve random bytes form the transaction id, which completes the 20-byte header
                // after type, length and magic cookie.
                var txn = RandomNumberGenerator.GetBytes(12);
                // Message type 0x0001 (Binding Request), body length 0, then the four magic cookie
                // bytes.
                var req = new List<byte> { 0, 1, 0, 0, 0x21, 0x12, 0xA4, 0x42 };
                req.AddRange(txn);
                // Only the server's first IPv4 address is used. A name with none makes First
                // throw, which skips to the next server.
                var ep = new IPEndPoint((await Dns.GetHostAddressesAsync(host))
                    .First(x => x.AddressFamily == AddressFamily.InterNetwork), port);
                await udp.SendAsync(req.ToArray(), ep);
                using var t = new CancellationTokenSource(TimeSpan.FromSeconds(3));
                var r = await udp.ReceiveAsync(t.Token);
                var d = r.Buffer;
                var i = 20;
                while (i + 4 <= d.Length)
                {
                    var type = (d[i] << 8) | d[i + 1];
                    var alen = (d[i + 2] << 8) | d[i + 3];
                    // Either attribute is accepted when it is at least 8 bytes long and its family
                    // byte is 1 (IPv4). The address starts 8 bytes into the attribute, after the
                    // 4-byte attribute header, the reserved byte, the family byte and the 2-byte
                    // port.
                    if ((type == 0x0020 || type == 0x0001) && alen >= 8 && d[i + 5] == 1)
                    {
                        var ip = d.AsSpan(i + 8, 4).ToArray();
                        if (type == 0x0020)
                        {
                            // In XOR-MAPPED-ADDRESS the IPv4 bytes are XORed with the magic
                            // cookie, so applying the same XOR restores the address.
                            ip[0] ^= 0x21; ip[1] ^= 0x12; ip[2] ^= 0xA4; ip[3] ^= 0x42;
                        }
                        return new IPAddress(ip).ToString();
                    }
                    // Skips the 4-byte attribute header and the value padded up to a multiple of
                    // 4. For example, a value length of 5 advances by 4 + 5 + 3 = 12.
                    i += 4 + alen + ((4 - alen % 4) % 4);
                }
            }
            catch { }
        }
        // Null means neither server gave a usable IPv4 address. sc_webrtc reads that as blocked
        // under TUN and as Unknown otherwise.
        return null;
    }
}
