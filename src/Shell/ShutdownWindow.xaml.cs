using System.Windows;

namespace TorteFen.Shell
{
    /// <summary>
    /// The small popup that stays on screen while MainWindow.RunShutdownAsync tears the hub down
    /// (the main window is hidden meanwhile): a title and one progress line.
    /// </summary>
    public partial class ShutdownWindow : Window
    {
        public ShutdownWindow()
        {
            InitializeComponent();
        }

        public void UpdateSubtext(string text) => SubtextText.Text = text;
    }
}
