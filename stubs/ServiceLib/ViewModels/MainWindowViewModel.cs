// Stand-in for the engine library's main view model (ServiceLib.ViewModels): owns the server list and status bar
// view models, restarts the main engine for the active server, applies regional routing presets and opens the
// settings/log folders (the host program's settings dialogs are not rebuilt). Import lives in the .Import part.
using ReactiveUI;
using ReactiveUI.Primitives;
using ServiceLib.Common;
using ServiceLib.Enums;
using ServiceLib.Handler;
using ServiceLib.Manager;
using ServiceLib.Models.Configs;
using ServiceLib.Models.Dto;

namespace ServiceLib.ViewModels;

public partial class MainWindowViewModel : ReactiveObject
{
    private readonly SemaphoreSlim _reloadLock = new(1, 1);
    private int _reloadAsked, _reloadCovered;

    public ProfilesViewModel ProfilesViewModel { get; }
    public StatusBarViewModel StatusBarViewModel { get; }
    public ReactiveCommand<RxVoid, RxVoid> RoutingSettingCmd { get; }
    public ReactiveCommand<RxVoid, RxVoid> DNSSettingCmd { get; }
    public ReactiveCommand<RxVoid, RxVoid> OptionSettingCmd { get; }
    public ReactiveCommand<RxVoid, RxVoid> SubSettingCmd { get; }
    public ReactiveCommand<RxVoid, RxVoid> OpenTheFileLocationCmd { get; }

    private static Config Config => AppManager.Instance.Config;

    public MainWindowViewModel()
    {
        ProfilesViewModel = new ProfilesViewModel(this);
        StatusBarViewModel = new StatusBarViewModel(this);
        // The host program's settings dialogs edit files in guiConfigs/; the stand-in opens that folder.
        RoutingSettingCmd = ReactiveCommand.Create(OpenConfigFolder);
        DNSSettingCmd = ReactiveCommand.Create(OpenConfigFolder);
        OptionSettingCmd = ReactiveCommand.Create(OpenConfigFolder);
        SubSettingCmd = ReactiveCommand.Create(OpenConfigFolder);
        OpenTheFileLocationCmd = ReactiveCommand.Create(() => ProcUtils.ProcessStart(Utils.GetLogPath(""), ""));
    }

    private static void OpenConfigFolder() => ProcUtils.ProcessStart(Utils.GetConfigPath(""), "");

    /// <summary>Starts or restarts the main engine for the active server. Calls made while one runs are served by
    /// one more run after it; nothing happens while CoreManager.StartGate says no. Awaits here do not come back to the
    /// caller's context: the lock must not wait on a busy (or gone) UI thread.</summary>
    public async Task Reload()
    {
        var ticket = Interlocked.Increment(ref _reloadAsked);
        await _reloadLock.WaitAsync().ConfigureAwait(false);
        try
        {
            if (ticket <= _reloadCovered)
                return;
            _reloadCovered = Volatile.Read(ref _reloadAsked);
            if (CoreManager.StartGate?.Invoke() == false)
                return;
            await CoreManager.Instance.LoadCore(await AppManager.Instance.GetProfileItem(Config.IndexId).ConfigureAwait(false)).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Logging.SaveLog("Reload", ex);
        }
        finally
        {
            _reloadLock.Release();
        }
    }

    /// <summary>Makes the region's rules the default routing's own (region and private addresses direct, the rest
    /// through the proxy; earlier preset rules replaced, other rules kept ahead of them), saves it and reloads.</summary>
    public async Task ApplyRegionalPreset(EPresetType type)
    {
        var routing = await ConfigHandler.GetDefaultRouting(Config);
        if (routing == null)
            return;
        var (name, domains, ip) = type switch
        {
            EPresetType.Russia => ("russia", new List<string> { "regexp:\\.ru$", "regexp:\\.su$", "geosite:category-ru" }, "geoip:ru"),
            EPresetType.Iran => ("iran", ["regexp:\\.ir$", "geosite:category-ir"], "geoip:ir"),
            _ => ("china", ["regexp:\\.cn$", "geosite:cn"], "geoip:cn"),
        };
        var mark = "preset:" + name;
        var rules = (JsonUtils.Deserialize<List<RulesItem>>(routing.RuleSet) ?? [])
            .Where(r => r.Remarks?.StartsWith("preset:") != true).ToList();
        rules.AddRange(
        [
            new() { Id = Utils.GetGuid(false), Remarks = mark, OutboundTag = "direct", Domain = domains },
            new() { Id = Utils.GetGuid(false), Remarks = mark, OutboundTag = "direct", Ip = [ip, "geoip:private"] },
            new() { Id = Utils.GetGuid(false), Remarks = mark, OutboundTag = "proxy", Port = "0-65535" },
        ]);
        routing.Remarks = name;
        routing.RuleSet = JsonUtils.Serialize(rules, false, false);
        routing.RuleNum = rules.Count;
        await ConfigHandler.SaveRoutingItem(Config, routing);
        await Reload();
    }
}
