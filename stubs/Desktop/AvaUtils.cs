// Stand-in for the desktop host's clipboard helper (v2rayN.Desktop.Common.AvaUtils): reads and writes
// clipboard text through Avalonia's clipboard of the given window's top level.
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input.Platform;

namespace v2rayN.Desktop.Common;

public static class AvaUtils
{
    public static async Task<string?> GetClipboardData(Window owner)
    {
        var clip = TopLevel.GetTopLevel(owner)?.Clipboard;
        return clip == null ? null : await clip.TryGetTextAsync();
    }

    public static async Task SetClipboardData(Visual visual, string text)
    {
        if (TopLevel.GetTopLevel(visual)?.Clipboard is { } clip)
            await clip.SetTextAsync(text);
    }
}
