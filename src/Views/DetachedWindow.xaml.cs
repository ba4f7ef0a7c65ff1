using System.Windows;

namespace EdefterGoruntuleyici.Views;

/// <summary>
/// Bir sayfayı (ör. muavin, fiş) ana pencereden ayrı, yeniden boyutlandırılabilir
/// bir pencerede gösterir; içerik pencerenin DataContext'idir.
/// </summary>
public sealed partial class DetachedWindow : Window
{
    public DetachedWindow() => InitializeComponent();
}
