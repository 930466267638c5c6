using Avalonia.Controls;

namespace DorvoVo.Views
{
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            // Must run first; named controls like TerminalList are null until then.
            InitializeComponent();
        }
    }
}
