/*
 * Routes user-initiated pings through a check on whether a TUN-mode connection is up; when it is,
 * the ping runs directly, runs with the connection paused around it, or waits for the user's
 * answer in a sheet. One and All wrap the ping engine calls in Run, which reads the saved
 * PingChoice and a per-session flag. The sheet's Done callback may persist the answer, closes the
 * sheet and completes a TaskCompletionSource that Run awaits.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace v2rayN.Desktop.Velrelor.Services;

/// <summary>
/// Pinging while connected in TUN mode affects the running connection, so the
/// user is asked whether to ping anyway or pause the connection for it. The
/// choice can be remembered.
/// </summary>
public static class PingGuard
{
    /// <summary>
    /// Set after any sheet answer, cancel included; a saved "anyway" only skips the question once
    /// this is true, so each new session asks again.
    /// </summary>
    private static bool _askedThisSession;

    /// <summary>True while connected in TUN mode.</summary>
    public static bool Matters =>
        SatraCore.I.Phase == ConnPhase.On && VelrelorState.I.Mode == "tun";

    /// <summary>Wraps user-initiated pings so the rule has one home.</summary>
    public static Task One(ServiceLib.Models.Dto.ProfileItemModel p) => Run(() => PingEngine.I.PingOneAsync(p));
    public static Task All(IList<ServiceLib.Models.Dto.ProfileItemModel> items) => Run(() => PingEngine.I.PingAllAsync(items));

    private static async Task Run(Func<Task> ping)
    {
        if (!Matters || (_askedThisSession && VelrelorState.I.PingChoice == "anyway"))
        {
            await ping();
        }
        else if (VelrelorState.I.PingChoice == "pause")
        {
            // A saved "pause" applies even before the sheet has been shown this session, unlike
            // "anyway".
            await PausedAsync(ping);
        }
        else
        {
            var tcs = new TaskCompletionSource<string?>();
            // A no-op until the sheet's closer is assigned below; Done reads the variable when it
            // runs, so it gets the real closer.
            Action close = () => { };
            CheckBox remember = new()
            {
                Content = Ui.T(L.S("pg_remember"), 12.5, FontWeight.Regular, P.Text2)
            };
            void Done(string? v)
            {
                // Cancel (null) is never remembered, and nothing is saved unless the box is
                // checked.
                if (v is not null && remember.IsChecked == true)
                {
                    VelrelorState.I.PingChoice = v;
                    VelrelorState.Save();
                }
                close();
                tcs.TrySetResult(v);
            }

            var panel = Ui.V(14,
                Ui.H(12, Ui.T("◎", 22, FontWeight.Regular, P.Info), Ui.Caption(L.S("pg_body"))),
                Ui.Card(Ui.V(6,
                    Ui.T(L.S("pg_pause"), 14),
                    Ui.Caption(L.S("pg_pause_d"), P.Text3)),
                    pad: new Thickness(14, 10), bg: P.Raised),
                remember,
                Ui.Row(Ui.Btn(L.S("pg_anyway"), Ui.Kind.Ghost, () => Done("anyway")),
                    Ui.H(8, Ui.Btn(L.S("cancel"), Ui.Kind.Ghost, () => Done(null)),
                        Ui.Btn(L.S("pg_pause_btn"), Ui.Kind.Primary, () => Done("pause"))), 12));
            close = SatraShell.I.Sheet(L.S("pg_title"), panel, 480);
            var choice = await tcs.Task;
            _askedThisSession = true;
            // On cancel the choice is null and no ping runs.
            if (choice == "anyway")
            {
                await ping();
            }
            else if (choice == "pause")
            {
                await PausedAsync(ping);
            }
        }
    }

    private static async Task PausedAsync(Func<Task> ping)
    {
        var core = SatraCore.I;
        core.Notify(L.S("pg_pausing"));
        await core.DisconnectAsync();
        try
        {
            await ping();
        }
        finally
        {
            // Reconnects in finally, so a ping that throws still gets the connection restored.
            await core.ConnectAsync(false);
            core.Notify(L.S("pg_restored"));
        }
    }
}
