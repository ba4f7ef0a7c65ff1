using System.Windows;

namespace EdefterGoruntuleyici;

/// <summary>Ana pencere: sol menü, firma bilgisi ve seçili sayfa; DataContext MainViewModel'dir.</summary>
public sealed partial class MainWindow : Window
{
    public MainWindow() => InitializeComponent();
}
