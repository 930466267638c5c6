using Avalonia.Controls;

namespace DorvoVo.Views;

public partial class MainWindow : Window
{
}
