// Stand-in, for the test project only: WPF's System.Windows.Input.CommandManager, which RelayCommand
// (src/Shell/ViewModels) names. The machine that runs the tests has no WPF runtime and no input to
// requery on; the app uses the real CommandManager.
namespace System.Windows.Input
{
    public static class CommandManager
    {
        public static event EventHandler? RequerySuggested;

        public static void InvalidateRequerySuggested() => RequerySuggested?.Invoke(null, EventArgs.Empty);
    }
}
