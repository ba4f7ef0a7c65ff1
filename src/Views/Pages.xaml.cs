using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using EdefterGoruntuleyici.Models;
using EdefterGoruntuleyici.ViewModels;

namespace EdefterGoruntuleyici.Views;

/// <summary>
/// Sayfa şablonlarının (Pages.xaml) olay işleyicileri: bağlamayla yapılamayan küçük işler.
/// App.xaml merges an instance of this class, so the template events reach these handlers.
/// </summary>
public partial class Pages : ResourceDictionary
{
    public Pages() => InitializeComponent();

    /// <summary>Muavin's account box (Tag="search") takes the keyboard focus when the page is shown (Ctrl+F relies on it).</summary>
    private void FocusSearchOnLoad(object sender, RoutedEventArgs e)
    {
        // Posted so the focus moves after the navigation click has finished with its own focus.
        var root = (DependencyObject)sender;
        root.Dispatcher.BeginInvoke(() => FindTagged(root, "search")?.Focus(), DispatcherPriority.Input);
    }

    /// <summary>Ctrl+F inside the Muavin or Fiş page moves the focus to the page's search box (Tag="search").</summary>
    private void FocusSearchOnCtrlF(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.F || Keyboard.Modifiers != ModifierKeys.Control) return;
        if (FindTagged((DependencyObject)sender, "search") is { } box) box.Focus();
    }

    private static DependencyObject? Parent(DependencyObject d) =>
        d is Visual or System.Windows.Media.Media3D.Visual3D ? VisualTreeHelper.GetParent(d) : LogicalTreeHelper.GetParent(d);

    private static UIElement? FindTagged(DependencyObject parent, string tag)
    {
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            if (child is FrameworkElement { Tag: string t } fe && t == tag) return fe;
            if (FindTagged(child, tag) is { } found) return found;
        }
        return null;
    }

    /// <summary>Scrolls the Fiş list to its selected entry, e.g. one opened from Muavin.</summary>
    private void ScrollSelectionIntoView(object sender, RoutedEventArgs e)
    {
        var grid = (DataGrid)sender;
        // Posted: on Loaded (page just shown) the rows are not laid out yet.
        grid.Dispatcher.BeginInvoke(() =>
        {
            if (grid.SelectedItem is { } item) grid.ScrollIntoView(item);
        }, DispatcherPriority.Background);
    }

    /// <summary>TreeView.SelectedItem is read-only, so the chart of accounts' selection is copied here.</summary>
    private void TreeSelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
    {
        if (sender is FrameworkElement { DataContext: HesapPlaniViewModel vm })
            vm.SelectedNode = e.NewValue as AccountNode;
    }

    /// <summary>A double click on an account opens its muavin (not on the scroll bar or empty space).</summary>
    private void TreeMouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (sender is not FrameworkElement { DataContext: HesapPlaniViewModel vm }) return;
        for (var d = e.OriginalSource as DependencyObject; d != null && d != sender; d = Parent(d))
        {
            if (d is TreeViewItem)
            {
                if (vm.OpenMuavinCommand.CanExecute(null)) vm.OpenMuavinCommand.Execute(null);
                e.Handled = true;
                return;
            }
        }
    }
}
