using System.Windows;

namespace TorteFen
{
    public partial class App : Application
    {
        public App()
        {
            // The log listener is attached before DPI init so the monitor and awareness lines from
            // DpiHelper.Init reach the log file.
            InitDebugLog();

            // Detect clean DPI on process start (logs all monitors with their DPIs)
            WindowManagement.DpiHelper.Init();
        }
    }
}
