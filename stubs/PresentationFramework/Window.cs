// Stand-in for WPF's System.Windows.Window, for processes off Windows only. IKktModule names Window
// in CurrentWindow and CreateWindow; loading KktModule matches those signatures, which needs the
// type to resolve. No window is ever made or shown through it.
namespace System.Windows
{
    public class Window
    {
    }
}
