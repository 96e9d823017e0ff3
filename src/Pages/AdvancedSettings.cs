/*
 * Builds the advanced-settings screen from a static table of setting groups and saves each edit
 * right away. Each field carries a dotted path such as "Inbound[0].LocalPort" that ConfigPath
 * resolves against the live Config. View lists the groups with a count of the fields that resolve,
 * and OpenGroup shows a sheet with one editor row per resolvable field, built by FieldRow. Every
 * successful write goes through Changed, which saves the config at once and schedules one
 * debounced core reload that a newer edit cancels. The Kind that ConfigPath reports for a path
 * picks the editor (switch, combo box or text box), and fields whose path is Missing are hidden.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using ServiceLib;
using ServiceLib.Handler;
using ServiceLib.Manager;
using ServiceLib.Models.Configs;
using ServiceLib.Satra;
using v2rayN.Desktop.Velrelor.Services;

namespace v2rayN.Desktop.Velrelor.Pages;

/// Advanced settings as plain language groups, edited in place and saved at
/// once. Fields are addressed by dotted path into the opened <see cref="Config"/>.
public static class AdvancedSettings
{
    /// <summary>
    /// Re-read from AppManager on every access, so reads, writes and SaveConfig all act on whatever
    /// Config object the manager holds at that moment.
    /// </summary>
    static Config Cfg => AppManager.Instance.Config;
    /// <summary>
    /// Token of the most recently scheduled core reload, shared by every group and field, so an
    /// edit anywhere cancels a reload still waiting from an earlier edit.
    /// </summary>
    static CancellationTokenSource? _pendingReload;

    /// A text in English, Persian and Russian; S picks the current language.
    private record LocalText(string En, string Fa, string Ru)
    {
        /// <summary>
        /// Chooses Fa when L.Lang is "fa" and Ru when it is "ru". Any other value, including one
        /// that was never set, falls back to En.
        /// </summary>
        public string S => L.Lang == "fa" ? Fa : L.Lang == "ru" ? Ru : En;
    }

    /// One labelled setting. [Choices] turns a text value into a combo.
    private record SettingField(
        string Path,
        LocalText Label,
        LocalText? Help = null,
        IReadOnlyList<string>? Choices = null,
        double? Min = null,
        double? Max = null,
        string? Hint = null);

    /// <summary>
    /// Id is what DevOpen matches on. Glyph and Tint draw the icon square in the list row and the
    /// sheet header, and Title and Sub supply the row text and the heading.
    /// </summary>
    private record SettingGroup(
        string Id,
        string Glyph,
        Color Tint,
        LocalText Title,
        LocalText Sub,
        SettingField[] Fields);

    /// <summary>
    /// The collection expression spreads Global.Fingerprints into a new array when the type is
    /// initialised, and every combo for the fingerprint field uses that array.
    /// </summary>
    private static readonly string[] FingerprintChoices = [.. Global.Fingerprints];

    // The fields below are ones a non-expert genuinely needs, in the order a
    // visit usually goes: speed/diagnosis first, risky ones later.
    private static readonly SettingGroup[] Groups =
    [
        new("core", "⚙", P.Accent,
            new("Engine", "موتور", "Ядро"),
            new("Logging, TLS fingerprint, user-agent, outgoing interface",
                "لاگ، اثر انگشت TLS، User-Agent، کارت شبکهٔ خروجی",
                "Журнал, TLS-отпечаток, User-Agent, интерфейс"),
            [
                new("CoreBasicItem.LogEnabled",
                    new("Write core log", "ذخیرهٔ لاگ هسته", "Писать журнал ядра"),
                    new("Needed for the Logs page to show core messages",
                        "برای نمایش پیام‌های هسته در صفحهٔ لاگ لازم است",
                        "Нужно для страницы «Журнал»")),
                new("CoreBasicItem.Loglevel",
                    new("Log level", "سطح لاگ", "Уровень журнала"),
                    new("How much the core writes. ‘warning’ is a good default",
                        "هسته چقدر بنویسد. warning پیش‌فرض خوبی است",
                        "Сколько пишет ядро. ‘warning’ — хороший выбор"),
                    Choices: Global.LogLevels),
                new("CoreBasicItem.DefFingerprint",
                    new("TLS fingerprint", "اثر انگشت TLS", "TLS-отпечаток"),
                    new("Makes TLS look like a real browser (chrome is safest)",
                        "TLS را شبیه یک مرورگر واقعی می‌کند (chrome امن‌ترین است)",
                        "Маскирует TLS под браузер (chrome надёжнее)"),
                    Choices: FingerprintChoices),
                new("CoreBasicItem.DefUserAgent",
                    new("User-Agent", "User-Agent", "User-Agent"),
                    new("Sent on HTTP-based transports when a server has none",
                        "روی ترابری‌های HTTP وقتی سرور مقداری ندارد ارسال می‌شود",
                        "Для HTTP-транспортов, если у сервера нет своего"),
                    Hint: "chrome"),
                new("CoreBasicItem.SendThrough",
                    new("Send through (local IP)", "ارسال از آی‌پی محلی", "Исходящий локальный IP"),
                    new("Leave empty unless you have several network cards",
                        "خالی بگذارید مگر چند کارت شبکه دارید",
                        "Оставьте пустым, если одна сеть"), Hint: "0.0.0.0"),
                new("CoreBasicItem.BindInterface",
                    new("Bind to interface", "اتصال به کارت شبکه", "Привязка к интерфейсу"),
                    new("Force outgoing traffic through one adapter (e.g. eth0)",
                        "ترافیک خروجی را از یک کارت شبکهٔ خاص می‌فرستد",
                        "Весь исходящий трафик через один адаптер"), Hint: "eth0"),
                new("CoreBasicItem.EnableCacheFile4Sbox",
                    new("sing-box cache file", "فایل کش sing-box", "Кэш-файл sing-box"),
                    new("Remembers DNS/fake-IP between restarts",
                        "DNS و fake-IP را بین اجراها نگه می‌دارد",
                        "Сохраняет DNS/fake-IP между запусками")),
                new("GuiItem.EnableStatistics",
                    new("Traffic statistics", "آمار ترافیک", "Статистика трафика"),
                    new("Live speed and per-config usage (tiny overhead)",
                        "سرعت زنده و مصرف هر کانفیگ (سربار ناچیز)",
                        "Скорость и трафик по конфигам")),
            ]),

        new("inbound", "⌁", P.Info,
            new("Local proxy", "پروکسی محلی", "Локальный прокси"),
            new("Port, UDP, sniffing, LAN sharing, password",
                "پورت، UDP، شناسایی دامنه، اشتراک در شبکه، رمز",
                "Порт, UDP, sniffing, LAN, пароль"),
            [
                new("Inbound[0].LocalPort",
                    new("Port", "پورت", "Порт"),
                    new("SOCKS5 + HTTP on 127.0.0.1", "SOCKS5 و HTTP روی 127.0.0.1",
                        "SOCKS5 + HTTP на 127.0.0.1"), Min: 1024, Max: 65000),
                new("Inbound[0].UdpEnabled",
                    new("UDP", "UDP", "UDP"),
                    new("Lets games and calls use UDP through the proxy",
                        "اجازهٔ UDP برای بازی و تماس از طریق پروکسی",
                        "UDP для игр и звонков")),
                new("Inbound[0].SniffingEnabled",
                    new("Sniffing", "شناسایی دامنه", "Sniffing"),
                    new("Reads the site name so routing rules work",
                        "نام سایت را می‌خواند تا قوانین مسیریابی کار کنند",
                        "Определяет домен для правил")),
                new("Inbound[0].RouteOnly",
                    new("Sniff for routing only", "شناسایی فقط برای مسیریابی", "Sniffing только для маршрутизации"),
                    new("Keeps the original destination (fixes some apps)",
                        "مقصد اصلی را نگه می‌دارد (برای بعضی برنامه‌ها)",
                        "Сохраняет исходный адрес")),
                new("Inbound[0].DestOverride",
                    new("Sniff protocols", "پروتکل‌های شناسایی", "Протоколы sniffing"),
                    new("Comma separated: http, tls, quic, fakedns",
                        "با کاما: http, tls, quic, fakedns",
                        "Через запятую: http, tls, quic, fakedns")),
                new("Inbound[0].AllowLANConn",
                    new("Allow devices on my network", "اجازه به دستگاه‌های شبکه", "Разрешить устройства в сети"),
                    new("Phones/TVs on your Wi-Fi can use this proxy",
                        "گوشی و تلویزیون روی وای‌فای از این پروکسی استفاده کنند",
                        "Телефоны и ТВ в вашей сети смогут подключаться")),
                new("Inbound[0].NewPort4LAN",
                    new("Separate port for LAN", "پورت جدا برای شبکه", "Отдельный порт для LAN"),
                    new("LAN uses port+2 with optional password",
                        "شبکه از پورت+۲ با رمز اختیاری استفاده می‌کند",
                        "LAN на порту+2 с паролем")),
                new("Inbound[0].User", new("LAN user", "نام کاربری شبکه", "Пользователь LAN")),
                new("Inbound[0].Pass", new("LAN password", "رمز شبکه", "Пароль LAN")),
            ]),

        new("tun", "⛨", P.Success,
            new("Whole device (TUN)", "کل دستگاه (TUN)", "Всё устройство (TUN)"),
            new("Network stack, MTU, strict route, IPv6, excluded addresses",
                "پشتهٔ شبکه، MTU، مسیر سخت‌گیر، IPv6، آدرس‌های مستثنا",
                "Стек, MTU, строгий маршрут, IPv6, исключения"),
            [
                new("TunModeItem.Stack",
                    new("Network stack", "پشتهٔ شبکه", "Сетевой стек"),
                    new("gvisor is most compatible; system is fastest",
                        "gvisor سازگارتر و system سریع‌تر است",
                        "gvisor совместимее, system быстрее"),
                    Choices: Global.TunStacks),
                new("TunModeItem.Mtu",
                    new("MTU", "MTU", "MTU"),
                    new("Lower (1400) if some sites stall",
                        "اگر بعضی سایت‌ها گیر می‌کنند کمتر کنید (۱۴۰۰)",
                        "Уменьшите (1400), если сайты зависают"), Min: 1280, Max: 9000),
                new("TunModeItem.StrictRoute",
                    new("Strict route", "مسیر سخت‌گیر", "Строгий маршрут"),
                    new("Prevents leaks around the tunnel",
                        "از نشت ترافیک بیرون از تونل جلوگیری می‌کند",
                        "Предотвращает утечки мимо туннеля")),
                new("TunModeItem.AutoRoute",
                    new("Automatic routes", "مسیرهای خودکار", "Автомаршруты"),
                    new("Leave on; off only for manual routing setups",
                        "روشن بماند؛ فقط برای تنظیم دستی خاموش کنید",
                        "Оставьте включённым")),
                new("TunModeItem.EnableIPv6Address",
                    new("IPv6 in the tunnel", "IPv6 در تونل", "IPv6 в туннеле"),
                    new("Off avoids IPv6 leaks when the server has no IPv6",
                        "خاموش بودن از نشت IPv6 جلوگیری می‌کند",
                        "Выкл. — нет утечек IPv6")),
                new("TunModeItem.EnableLegacyProtect",
                    new("Legacy protect", "محافظ قدیمی", "Старая защита"),
                    new("Compatibility for older systems",
                        "سازگاری با سیستم‌های قدیمی",
                        "Совместимость со старыми системами")),
                new("TunModeItem.IcmpRouting",
                    new("Ping (ICMP)", "پینگ (ICMP)", "Ping (ICMP)"),
                    new("How ping packets are handled in the tunnel",
                        "پینگ در تونل چگونه رد شود",
                        "Обработка ping в туннеле"), Hint: "default"),
                new("TunModeItem.IPv4Address",
                    new("Tunnel IPv4", "آی‌پی ۴ تونل", "IPv4 туннеля"), Hint: "172.18.0.1/30"),
                new("TunModeItem.IPv6Address",
                    new("Tunnel IPv6", "آی‌پی ۶ تونل", "IPv6 туннеля"), Hint: "fdfe:dcba:9876::1/126"),
                new("TunModeItem.RouteExcludeAddress",
                    new("Never through the tunnel", "هرگز از تونل", "Никогда через туннель"),
                    new("Comma separated IPs/ranges kept on your normal network",
                        "آی‌پی یا رنج‌ها با کاما که از شبکهٔ عادی بروند",
                        "IP/диапазоны через запятую")),
            ]),

        new("mux", "⇶", Color.Parse("#A78BFA"),
            new("Multiplexing & fragment", "Mux و Fragment", "Mux и fragment"),
            new("Mux concurrency, XUDP, TLS fragment against SNI filtering",
                "هم‌زمانی Mux، XUDP، تکه‌تکه کردن TLS برای دور زدن فیلتر SNI",
                "Mux, XUDP, фрагментация TLS"),
            [
                new("Mux4RayItem.Concurrency",
                    new("Xray mux streams", "جریان‌های Mux در Xray", "Потоки mux Xray"),
                    new("Connections shared per tunnel (8 is typical, empty = default)",
                        "تعداد اتصال در هر تونل (معمولاً ۸)",
                        "Соединений на туннель (обычно 8)"), Min: -1, Max: 1024),
                new("Mux4RayItem.XudpConcurrency", new("XUDP streams", "جریان‌های XUDP", "Потоки XUDP"),
                    Min: -1, Max: 1024),
                new("Mux4RayItem.XudpProxyUDP443",
                    new("UDP 443 (QUIC) with mux", "UDP 443 (QUIC) با Mux", "UDP 443 (QUIC) с mux"),
                    new("reject / allow / skip", "reject / allow / skip", "reject / allow / skip"),
                    Choices: ["reject", "allow", "skip", ""]),
                new("Mux4SboxItem.Protocol",
                    new("sing-box mux protocol", "پروتکل Mux در sing-box", "Протокол mux sing-box"),
                    Choices: Global.SingboxMuxs),
                new("Mux4SboxItem.MaxConnections",
                    new("sing-box max connections", "حداکثر اتصال sing-box", "Макс. соединений sing-box"),
                    Min: 0, Max: 64),
                new("CoreBasicItem.EnableFragment",
                    new("TLS fragment", "تکه‌تکه کردن TLS", "Фрагментация TLS"),
                    new("Helps against SNI filtering on some networks",
                        "در بعضی شبکه‌ها فیلتر SNI را دور می‌زند",
                        "Помогает против фильтрации SNI")),
                new("CoreBasicItem.EnableFinalFragment",
                    new("Fragment on final outbound", "Fragment روی خروجی نهایی", "Fragment на финальном выходе")),
                new("Fragment4RayItem.Packets",
                    new("Fragment packets", "بسته‌های Fragment", "Пакеты fragment"), Hint: "tlshello"),
                new("Fragment4RayItem.Lengths",
                    new("Fragment lengths", "طول تکه‌ها", "Длины фрагментов"), Hint: "100-200"),
                new("Fragment4RayItem.Delays",
                    new("Fragment delays (ms)", "تأخیر تکه‌ها (ms)", "Задержки (мс)"), Hint: "10-20"),
                new("Fragment4RayItem.MaxSplit",
                    new("Max split", "حداکثر تقسیم", "Макс. разбиение")),

                new("HysteriaItem.UpMbps",
                    new("Hysteria upload (Mbps)", "آپلود Hysteria (Mbps)", "Hysteria отдача (Мбит/с)"),
                    Min: 0, Max: 100000),
                new("HysteriaItem.DownMbps",
                    new("Hysteria download (Mbps)", "دانلود Hysteria (Mbps)", "Hysteria загрузка (Мбит/с)"),
                    Min: 0, Max: 100000),
                new("HysteriaItem.HopInterval",
                    new("Hysteria port-hop interval (s)", "فاصلهٔ پرش پورت Hysteria (ثانیه)",
                        "Интервал смены порта (с)"), Min: 5, Max: 3600),
            ]),

        new("dns", "◎", P.Warning,
            new("DNS", "DNS", "DNS"),
            new("Direct/remote DNS, fake-IP, IPv6 answers, hosts",
                "DNS مستقیم/راه دور، fake-IP، پاسخ IPv6، hosts",
                "Прямой/удалённый DNS, fake-IP, hosts"),
            [
                new("SimpleDNSItem.RemoteDNS",
                    new("DNS through the VPN", "DNS از داخل VPN", "DNS через VPN"),
                    new("Used for blocked sites (encrypted, e.g. https://1.1.1.1/dns-query)",
                        "برای سایت‌های فیلتر (رمزشده، مثلاً https://1.1.1.1/dns-query)",
                        "Для заблокированных сайтов (DoH)"),
                    Hint: "https://1.1.1.1/dns-query"),
                new("SimpleDNSItem.DirectDNS",
                    new("DNS for direct sites", "DNS برای سایت‌های مستقیم", "DNS для прямых сайтов"),
                    new("Used for local/Iranian sites that go direct",
                        "برای سایت‌های داخلی که مستقیم می‌روند",
                        "Для локальных сайтов"), Hint: "https://dns.alidns.com/dns-query"),
                new("SimpleDNSItem.BootstrapDNS",
                    new("Bootstrap DNS", "DNS راه‌انداز", "Начальный DNS"),
                    new("Plain IP used only to find the DNS servers above",
                        "آی‌پی ساده فقط برای پیدا کردن DNSهای بالا",
                        "Простой IP для поиска DNS выше"), Hint: "223.5.5.5"),
                new("SimpleDNSItem.Strategy4Proxy",
                    new("Remote answers", "پاسخ‌های راه دور", "Ответы удалённого DNS"),
                    new("Which IP family to ask for through the VPN",
                        "نوع آی‌پی درخواستی از داخل VPN",
                        "Какие IP запрашивать через VPN"), Choices: Global.DomainStrategy),
                new("SimpleDNSItem.Strategy4Freedom",
                    new("Direct answers", "پاسخ‌های مستقیم", "Ответы прямого DNS"),
                    Choices: Global.DomainStrategy),
                new("SimpleDNSItem.Strategy4ProxyDial",
                    new("Server address lookup", "پیدا کردن آدرس سرور", "Поиск адреса сервера"),
                    Choices: Global.DomainStrategy),
                new("SimpleDNSItem.FakeIP",
                    new("Fake-IP", "Fake-IP", "Fake-IP"),
                    new("Faster first connection; apps see placeholder IPs",
                        "اتصال اول سریع‌تر؛ برنامه‌ها آی‌پی موقت می‌بینند",
                        "Быстрее первое соединение")),
                new("SimpleDNSItem.GlobalFakeIp",
                    new("Fake-IP for everything", "Fake-IP برای همه", "Fake-IP для всего")),
                new("SimpleDNSItem.FakeIPRange",
                    new("Fake-IP range", "رنج Fake-IP", "Диапазон Fake-IP"), Hint: "198.18.0.0/15"),
                new("SimpleDNSItem.BlockAAAAQuery",
                    new("Block IPv6 answers", "مسدود کردن پاسخ IPv6", "Блокировать IPv6-ответы"),
                    new("Avoids IPv6 leaks on IPv4-only servers",
                        "از نشت IPv6 روی سرورهای بدون IPv6 جلوگیری می‌کند",
                        "Нет утечек IPv6")),
                new("SimpleDNSItem.BlockBindingQuery",
                    new("Block binding queries", "مسدود کردن کوئری‌های SVCB/HTTPS",
                        "Блокировать SVCB/HTTPS")),
                new("SimpleDNSItem.ParallelQuery",
                    new("Ask in parallel", "پرسش هم‌زمان", "Параллельные запросы"),
                    new("Faster answers using all DNS servers at once",
                        "پاسخ سریع‌تر با پرسیدن هم‌زمان",
                        "Быстрее, опрашивая все DNS")),
                new("SimpleDNSItem.ServeStale",
                    new("Serve stale answers", "استفاده از پاسخ قدیمی", "Отдавать устаревшие ответы"),
                    new("Keeps sites opening while DNS is slow",
                        "وقتی DNS کند است سایت‌ها باز می‌مانند",
                        "Сайты открываются при медленном DNS")),
                new("SimpleDNSItem.EnableHappyEyeballs",
                    new("Happy Eyeballs", "Happy Eyeballs", "Happy Eyeballs"),
                    new("Tries IPv4 and IPv6 together, uses the faster",
                        "IPv4 و IPv6 را با هم امتحان می‌کند",
                        "Пробует IPv4 и IPv6 сразу")),
                new("SimpleDNSItem.UseSystemHosts",
                    new("Use system hosts file", "استفاده از فایل hosts سیستم", "Системный hosts")),
                new("SimpleDNSItem.AddCommonHosts",
                    new("Add common hosts", "افزودن hosts رایج", "Добавить общие hosts")),
                new("SimpleDNSItem.Hosts",
                    new("Custom hosts", "hosts سفارشی", "Свои hosts"),
                    new("One per line: domain ip", "هر خط: دامنه آی‌پی", "По строке: домен ip")),
                new("SimpleDNSItem.DirectExpectedIPs",
                    new("Expected direct IPs", "آی‌پی‌های مورد انتظار مستقیم", "Ожидаемые прямые IP"),
                    Hint: "geoip:ir"),
            ]),

        new("sysproxy", "⇄", P.Info,
            new("System proxy", "پروکسی سیستم", "Системный прокси"),
            new("Exceptions, local addresses, PAC", "استثناها، آدرس‌های محلی، PAC",
                "Исключения, локальные адреса, PAC"),
            [
                new("SystemProxyItem.SystemProxyExceptions",
                    new("Don't proxy", "بدون پروکسی", "Без прокси"),
                    new("Hosts the system proxy skips (separated by ;)",
                        "میزبان‌هایی که پروکسی سیستم رد نمی‌کند (با ;)",
                        "Адреса без прокси (через ;)")),
                new("SystemProxyItem.NotProxyLocalAddress",
                    new("Skip local addresses", "رد کردن آدرس‌های محلی", "Пропускать локальные адреса"),
                    new("Router, printers and LAN stay direct", "مودم، پرینتر و شبکهٔ محلی مستقیم بمانند",
                        "Роутер и LAN напрямую")),
                new("SystemProxyItem.SystemProxyAdvancedProtocol",
                    new("Proxy protocol string", "رشتهٔ پروتکل پروکسی", "Строка протокола"),
                    Hint: "{ip}:{http_port}"),
                new("SystemProxyItem.CustomSystemProxyPacPath",
                    new("Custom PAC file", "فایل PAC سفارشی", "Свой PAC-файл")),
                new("SystemProxyItem.CustomSystemProxyScriptPath",
                    new("Custom proxy script", "اسکریپت پروکسی سفارشی", "Свой скрипт прокси")),
            ]),

        new("tests", "◔", P.Accent,
            new("Ping & speed tests", "پینگ و تست سرعت", "Пинг и скорость"),
            new("Test URLs, timeout, how many at once", "آدرس‌های تست، زمان انتظار، تعداد هم‌زمان",
                "URL тестов, таймаут, параллельность"),
            [
                new("SpeedTestItem.SpeedPingTestUrl", new("Ping URL", "آدرس پینگ", "URL пинга"),
                    Choices: Global.SpeedPingTestUrls),
                new("SpeedTestItem.SpeedTestUrl", new("Speed test URL", "آدرس تست سرعت", "URL скорости"),
                    Choices: Global.SpeedTestUrls),
                new("SpeedTestItem.SpeedTestTimeout",
                    new("Timeout (s)", "زمان انتظار (ثانیه)", "Таймаут (с)"), Min: 2, Max: 120),
                new("SpeedTestItem.MixedConcurrencyCount",
                    new("Tests at once", "تعداد تست هم‌زمان", "Тестов одновременно"), Min: 1, Max: 100),
                new("SpeedTestItem.IPAPIUrl", new("Exit-IP lookup URL", "آدرس شناسایی آی‌پی خروجی", "URL определения IP"),
                    Choices: Global.IPAPIUrls),
                new("SpeedTestItem.UdpTestTarget", new("UDP test target", "مقصد تست UDP", "Цель UDP-теста")),
            ]),

        new("ui", "▣", P.Text2,
            new("Interface & startup", "ظاهر و راه‌اندازی", "Интерфейс и запуск"),
            new("Start with the computer, tray, subscription interval", "اجرا با روشن شدن، سینی سیستم، بازهٔ اشتراک",
                "Автозапуск, трей, интервал подписок"),
            [
                new("GuiItem.AutoRun", new("Open at login", "اجرا هنگام ورود", "Запуск при входе")),
                new("UiItem.AutoHideStartup", new("Start hidden in tray", "شروع پنهان در سینی", "Запуск в трее")),
                new("UiItem.Hide2TrayWhenClose",
                    new("Close to tray", "بستن به سینی", "Закрывать в трей"),
                    new("The window's close button keeps SatraN running",
                        "دکمهٔ بستن، SatraN را در پس‌زمینه نگه می‌دارد",
                        "Крестик оставляет SatraN работать")),
                new("GuiItem.TrayMenuServersLimit",
                    new("Servers in tray menu", "تعداد سرور در منوی سینی", "Серверов в меню трея"),
                    Min: 0, Max: 200),
                new("GuiItem.AutoUpdateInterval",
                    new("Subscription refresh (hours)", "بازهٔ به‌روزرسانی اشتراک (ساعت)", "Обновление подписок (ч)"),
                    Min: 0, Max: 720),
                new("GuiItem.KeepOlderDedupl", new("Keep older duplicates", "نگه داشتن تکراری قدیمی‌تر", "Оставлять старые дубликаты")),
                new("GuiItem.EnableHWA",
                    new("Hardware acceleration", "شتاب سخت‌افزاری", "Аппаратное ускорение"),
                    new("Takes effect after restart", "بعد از اجرای دوباره اعمال می‌شود", "После перезапуска")),
                new("GuiItem.EnableLog", new("App log file", "فایل لاگ برنامه", "Журнал приложения")),
            ]),

        new("sources", "⇩", P.Success,
            new("Update sources", "منابع به‌روزرسانی", "Источники обновлений"),
            new("Where geo files, rule sets and subscriptions convert from",
                "منبع فایل‌های geo، قوانین و تبدیل اشتراک",
                "Откуда geo, правила, конвертер"),
            [
                new("ConstItem.GeoSourceUrl",
                    new("Geo files source", "منبع فایل‌های geo", "Источник geo"),
                    new("Empty = default (with Hub fallback)", "خالی = پیش‌فرض (با پشتیبان Hub)",
                        "Пусто = по умолчанию")),
                new("ConstItem.SrsSourceUrl", new("Rule sets source", "منبع قوانین", "Источник правил")),
                new("ConstItem.RouteRulesTemplateSourceUrl",
                    new("Routing template source", "منبع الگوی مسیریابی", "Источник шаблона маршрутов")),
                new("ConstItem.SubConvertUrl", new("Subscription converter", "مبدل اشتراک", "Конвертер подписок")),
                new("CheckUpdateItem.UpdateViaProxy",
                    new("Updates through the VPN", "به‌روزرسانی از طریق VPN", "Обновления через VPN"),
                    new("When connected, downloads go through the tunnel",
                        "وقتی وصل هستید، دانلودها از تونل می‌روند",
                        "При подключении — через туннель")),
            ]),
    ];

    /// <summary>
    /// Counts every declared field in every group, including fields whose path is Missing in the
    /// current config. It can therefore be larger than the sum of the per-group numbers that View
    /// shows.
    /// </summary>
    public static int Count => Groups.Sum(g => g.Fields.Length);

    /// <summary>
    /// Builds one list row per group, in table order. Tapping a row opens that group's sheet
    /// through OpenGroup.
    /// </summary>
    public static Control View(Action rebuild)
    {
        return Ui.Enter(Ui.Group(Groups.Select(g =>
        {
            // Uses the same Missing test as OpenGroup. The number on a row therefore matches how
            // many editors the sheet will show for the config as it is when the list is built.
            var n = g.Fields.Count(f => ConfigPath.KindOf(Cfg, f.Path) != ConfigPath.Kind.Missing);
            // The cast to Control lets the projection produce a Control[] for Ui.Group. The lambda
            // captures g, so each row opens its own group.
            return (Control)Ui.ListRow(g.Title.S, g.Sub.S, Chevron(n), () => OpenGroup(g), g.Glyph, g.Tint);
        }).ToArray()));
    }

    /// <summary>
    /// Trailing part of a group row: the field count n in a pill, followed by an arrow glyph.
    /// </summary>
    private static Control Chevron(int n)
    {
        // The arrow points left when L.Lang is "fa" and right otherwise, so it faces the reading
        // direction.
        var line = Ui.T(L.Lang == "fa" ? "‹" : "›", 18, FontWeight.Bold, P.Text3);
        return Ui.H(8, Ui.Pill(n.ToString(), P.Text3, bg: P.Fill, size: 11), line);
    }

    /// Persist, then let the core pick it up once the user stops typing.
    private static void Changed(string label)
    {
        // Saves before any reload is scheduled, so the file on disk already holds the edit even if
        // the reload is later cancelled or skipped.
        ConfigHandler.SaveConfig(Cfg);
        // Cancels the reload still waiting from the previous edit. For example, three edits 300 ms
        // apart leave only the last delay alive, and at most one reload runs, 900 ms after the
        // last edit.
        _pendingReload?.Cancel();
        // The new source is stored in the shared field before the delay starts, so the next call
        // to Changed can find and cancel it.
        var cts = _pendingReload = new CancellationTokenSource();
        // ContinueWith has no continuation options here, so the continuation runs even when the
        // delay is cancelled. That is why the lambda checks t.IsCanceled itself. The outer result
        // is discarded, and TaskScheduler.Default keeps the continuation off the UI thread.
        _ = Task.Delay(900, cts.Token).ContinueWith(async t =>
        {
            // Reloads only when the delay ran to completion and the core phase is On. When the
            // core is not on, the edit is only saved and nothing is reloaded.
            if (!t.IsCanceled && SatraCore.I.Phase == ConnPhase.On)
                await SatraCore.I.Main.Reload();
        }, TaskScheduler.Default);
        // The toast appears right away and names the edited setting, without waiting for the
        // reload.
        SatraShell.I.Toast(L.S("saved") + " · " + label);
    }

    /// Opens a group programmatically.
    internal static void DevOpen(string id)
    {
        // Looks up a group by its Id in the static table. An id that matches no group does
        // nothing.
        var g = Groups.FirstOrDefault(x => x.Id == id);
        if (g is not null) OpenGroup(g);
    }

    /// <summary>
    /// Builds the group's sheet from the current config each time it opens, so every editor starts
    /// from the value stored at that moment rather than one cached earlier.
    /// </summary>
    private static void OpenGroup(SettingGroup g)
    {
        var list = new StackPanel();
        // Keeps a separator from appearing above the first shown row. For fields [A missing, B, C]
        // the list becomes B, separator, C.
        bool first = true;
        foreach (var f in g.Fields)
        {
            // The Kind is worked out once here and passed to FieldRow, so the editor type matches
            // the check that decided the row is shown.
            var kind = ConfigPath.KindOf(Cfg, f.Path);
            // Fields whose path does not resolve against this config get no row and no separator.
            if (kind == ConfigPath.Kind.Missing) continue;
            // Each separator is a 1-pixel border indented 16 on the left, the same left padding
            // the field rows use.
            if (!first) list.Children.Add(new Border
            {
                Height = 1, Background = P.B(P.Separator), Margin = new Thickness(16, 0, 0, 0),
            });
            // Cleared only after a field is actually added, so skipped Missing fields at the top
            // still leave the next shown field without a separator above it.
            first = false;
            list.Children.Add(FieldRow(f, kind));
        }

        // Note under the list. The sheet has no save button because every editor saves through
        // Changed.
        var doneNote = Ui.Caption(L.S("adv_autosave"), P.Text3);
        var head = Ui.H(12, Glyph(g.Glyph, g.Tint), Ui.V(2, Ui.T(g.Title.S, 17, FontWeight.Bold), Ui.Caption(g.Sub.S, P.Text3)));
        // The list sits inside a ScrollViewer with MaxHeight 470, so a long group such as DNS
        // scrolls inside the sheet while the header and note stay in place.
        SatraShell.I.Sheet(g.Title.S, Ui.V(14, head, new Border
        {
            Background = P.B(P.Surface), CornerRadius = Ui.RCard, ClipToBounds = true,
            Child = new ScrollViewer { MaxHeight = 470, Content = list },
        }, doneNote), width: 640);
    }

    /// <summary>
    /// Draws a 40 by 40 rounded square: the tint at 0.16 opacity as the background, with the glyph
    /// centred on top in the full tint.
    /// </summary>
    private static Control Glyph(string g, Color tint)
    {
        var t = Ui.T(g, 17, FontWeight.Bold, tint);
        // Both alignments are needed to centre the glyph inside the fixed-size border rather than
        // leave it at the top left.
        t.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center;
        t.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center;
        return new Border { Width = 40, Height = 40, CornerRadius = new CornerRadius(11), Background = P.B(tint, .16), Child = t };
    }

    /// One labelled control. Reads the live value and writes it back through
    /// <see cref="ConfigPath"/>.
    private static Control FieldRow(SettingField f, ConfigPath.Kind kind)
    {
        // Assigned on every branch of the switch below: a switch for Bool, a combo for Text with
        // choices, and a text box for everything else.
        Control editor;
        // Only text boxes for kinds other than Number set this. Those rows put the label above a
        // full-width editor, while switches, combos and numbers sit beside their label.
        bool vertical = false;

        switch (kind)
        {
            case ConfigPath.Kind.Bool:
                // The switch starts from GetBool of the current config. Each toggle writes the
                // literal string "true" or "false" through the same Set used for text.
                editor = Ui.Switch(ConfigPath.GetBool(Cfg, f.Path), v =>
                {
                    // Changed runs only when Set reports success, so a failed write neither saves
                    // nor schedules a reload. The switch is not moved back on failure.
                    if (ConfigPath.Set(Cfg, f.Path, v ? "true" : "false")) Changed(f.Label.S);
                });
                break;

            // Only Text fields declared with Choices become combos. Number fields with Min and
            // Max, and Text fields without Choices, fall through to the text box.
            case ConfigPath.Kind.Text when f.Choices is not null:
            {
                // Read once when the row is built, so the combo's extra entry reflects the value
                // at open time.
                var cur = ConfigPath.Get(Cfg, f.Path);
                // Display list: an empty choice is shown under the localised default label instead
                // of as a blank entry.
                var items = f.Choices.Select(c => c == "" ? L.S("adv_default") : c).ToList();
                // A stored value outside the choices is kept selectable by putting it first. For
                // example, with choices [reject, allow, skip, ""] and a stored "foo", the items
                // become [foo, reject, allow, skip, default label].
                if (!f.Choices.Contains(cur)) items.Insert(0, cur == "" ? L.S("adv_default") : cur);
                // vals runs parallel to items, index for index, so the selected index maps back to
                // the real string to store. In the "foo" example vals is [foo, reject, allow,
                // skip, ""], so the default label stores "".
                var vals = f.Choices.Contains(cur) ? f.Choices.ToList() : [cur, .. f.Choices];
                // Math.Max guards the index. Because cur is always present in vals, IndexOf finds
                // it: a stored "" with those choices selects index 3, the default label.
                var box = new ComboBox
                {
                    ItemsSource = items,
                    SelectedIndex = Math.Max(0, vals.IndexOf(cur)),
                    MinWidth = 170, MaxWidth = 260,
                };
                // Setting SelectedIndex in the initialiser happens before this handler is
                // attached, so building the row does not trigger a save.
                box.SelectionChanged += (_, _) =>
                {
                    // The index check skips events where nothing is selected. A successful Set
                    // writes the raw value from vals, never the display label.
                    if (box.SelectedIndex >= 0 && ConfigPath.Set(Cfg, f.Path, vals[box.SelectedIndex]))
                        Changed(f.Label.S);
                };
                editor = box;
                break;
            }

            default:
            {
                // Starts with the current stored text. f.Hint, or an empty string when absent,
                // goes in as the first argument.
                var tb = Ui.Input(f.Hint ?? "", ConfigPath.Get(Cfg, f.Path));
                // The test matches on the path suffix, so any field whose path ends in ".Hosts"
                // gets the multi-line box.
                if (f.Path.EndsWith(".Hosts"))                      // DNS hosts is a block, not a line
                {
                    tb.AcceptsReturn = true;
                    tb.Height = 90;
                    tb.TextWrapping = TextWrapping.Wrap;
                }
                // Number fields stay inline beside the label. Text fields get a row of their own
                // below it.
                vertical = kind != ConfigPath.Kind.Number;
                // NaN means no fixed width in Avalonia, so text boxes take the width the layout
                // gives them, while numbers stay 110 wide.
                tb.Width = kind == ConfigPath.Kind.Number ? 110 : double.NaN;
                // The last committed text. It is compared on each blur, and restored when a write
                // fails.
                var last = tb.Text ?? "";
                // Commits on focus loss rather than on each keystroke, so typing a port such as
                // 10808 makes one write, not five.
                tb.LostFocus += (_, _) =>
                {
                    var text = tb.Text ?? "";
                    // Leaving the box without changing it neither writes, saves nor toasts.
                    if (text == last) return;
                    // Min and Max are passed only on this path. Switches and combos never hand
                    // bounds to Set. A false result means the text was not stored.
                    if (ConfigPath.Set(Cfg, f.Path, text, f.Min, f.Max))
                    {
                        // Re-reads through Get after a successful write, so the box and last show
                        // the value as read back from the config rather than the raw typed text.
                        last = ConfigPath.Get(Cfg, f.Path);
                        tb.Text = last;
                        Changed(f.Label.S);
                        return;
                    }
                    // On a rejected value the box goes back to the last good text, and the config
                    // keeps its previous value.
                    tb.Text = last;
                    SatraShell.I.Toast(L.S("adv_invalid"));
                };
                editor = tb;
                break;
            }
        }

        // The label text comes from the field's own LocalText, in the current language.
        var name = Ui.T(f.Label.S, 14, FontWeight.Medium);
        // A field with Help gets a caption under its name. Without Help the bare name is the
        // label.
        var label = f.Help is null ? (Control)name : Ui.V(2, name, Ui.Caption(f.Help.S, P.Text3));

        // Both layouts use the same padding, 16 horizontal by 11 vertical, so stacked and
        // side-by-side rows line up in the list.
        if (vertical)
            return new Border { Padding = new Thickness(16, 11), Child = Ui.V(8, label, editor) };
        // Used for switches, combos and number boxes, with the label and the editor on one row.
        return new Border { Padding = new Thickness(16, 11), Child = Ui.Row(label, editor) };
    }
}
