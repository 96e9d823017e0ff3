using Avalonia;

namespace v2rayN.Desktop.Velrelor;

public static class Program
{
    [STAThread]
    public static int Main(string[] args) => 0;
}
