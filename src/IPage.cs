using Avalonia.Controls;

namespace v2rayN.Desktop.Velrelor;

/// <summary>A sidebar page: SatraShell keys each by name, shows View and calls Refresh on open and
/// on connection changes.</summary>
public interface IPage
{
    Control View { get; }
    void Refresh();
}
