// Test-build stand-in for WPF's DispatcherTimer (WPF cannot load on Linux): ticks from a System.Threading.Timer.
namespace System.Windows.Threading
{
    public class DispatcherTimer
    {
        private System.Threading.Timer? m_timer;

        public TimeSpan Interval { get; set; }

        public event EventHandler? Tick;

        public void Start()
        {
            m_timer?.Dispose();
            m_timer = new System.Threading.Timer(_ => Tick?.Invoke(this, EventArgs.Empty), null, Interval, Interval);
        }

        public void Stop()
        {
            m_timer?.Dispose();
            m_timer = null;
        }
    }
}
