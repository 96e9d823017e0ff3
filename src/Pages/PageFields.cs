using Avalonia.Controls;

namespace v2rayN.Desktop.Velrelor.Pages;

public partial class SecurityPage
{
    readonly Button _run;
}

public partial class SubsPage
{
    readonly Button _allBtn;
}
