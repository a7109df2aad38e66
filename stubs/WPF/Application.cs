// Test-build stand-in for WPF's Application.Current.Dispatcher (WPF cannot load on Linux): BeginInvoke runs the delegate at once.
namespace System.Windows
{
    public class Application
    {
        public static Application Current { get; } = new();

        public Threading.Dispatcher Dispatcher { get; } = new();
    }
}

namespace System.Windows.Threading
{
    public class Dispatcher
    {
        public void BeginInvoke(Delegate method) => method.DynamicInvoke();
    }
}
