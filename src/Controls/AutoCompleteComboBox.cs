/*
 * A ComboBox that narrows its drop-down as the user types, matching accounts by code prefix or by
 * name. SourceItems is wrapped in a collection view whose filter reads the box's current Text.
 * Each edit in the template's text box refreshes that view and opens the list. Choosing an
 * AccountItem queues SelectionCommand on the dispatcher.
 */
using EdefterGoruntuleyici.Models;
using EdefterGoruntuleyici.Services;
using System.Collections;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;

namespace EdefterGoruntuleyici.Controls;

/// <summary>
/// Yazı yazıldıkça hesap koduna veya adına göre filtreleyen ComboBox.
/// </summary>
public sealed class AutoCompleteComboBox : ComboBox
{
    /// <summary>Kaynak öge dizisi bağımlılık özelliği.</summary>
    public static readonly DependencyProperty SourceItemsProperty =
        DependencyProperty.Register(nameof(SourceItems), typeof(IEnumerable), typeof(AutoCompleteComboBox),
            new PropertyMetadata(null, OnSourceItemsChanged));

    /// <summary>Kaynak dizisi.</summary>
    public IEnumerable? SourceItems
    {
        get => (IEnumerable?)GetValue(SourceItemsProperty);
        set => SetValue(SourceItemsProperty, value);
    }

    /// <summary>Komut özelliği.</summary>
    public static readonly DependencyProperty SelectionCommandProperty =
        DependencyProperty.Register(nameof(SelectionCommand), typeof(ICommand), typeof(AutoCompleteComboBox));

    /// <summary>Seçim komutu.</summary>
    public ICommand? SelectionCommand
    {
        get => (ICommand?)GetValue(SelectionCommandProperty);
        set => SetValue(SelectionCommandProperty, value);
    }

    private TextBox? _editBox;
    private ICollectionView? _view;

    /// <summary>Yapılandırıcı: editlenebilir ve filtreleme moduyla başlat.</summary>
    public AutoCompleteComboBox()
    {
        IsEditable = true;
        // Built-in text search is off, so typed text is matched only through FilterItem.
        IsTextSearchEnabled = false;
        StaysOpenOnEdit = true;
    }

    private static void OnSourceItemsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var box = (AutoCompleteComboBox)d;
        if (e.NewValue is IEnumerable items)
        {
            // The items are given to ItemsSource through this filtered view rather than as the raw
            // sequence, so that refreshing the view re-filters the list.
            var cvs = new CollectionViewSource { Source = items };
            box._view = cvs.View;
            box._view.Filter = box.FilterItem;
            box.ItemsSource = box._view;
        }
        else
        {
            box._view = null;
            box.ItemsSource = null;
        }
    }

    /// <inheritdoc />
    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        // The handler is detached from any previous text box first, so a reapplied template leaves
        // exactly one subscription.
        if (_editBox is not null) _editBox.TextChanged -= OnEditTextChanged;
        _editBox = GetTemplateChild("PART_EditableTextBox") as TextBox;
        if (_editBox is not null) _editBox.TextChanged += OnEditTextChanged;
    }

    /// <summary>Metni eşleşen filtreleme yapar.</summary>
    private bool FilterItem(object obj)
    {
        var raw = Text?.Trim();
        if (string.IsNullOrEmpty(raw)) return true;
        // Objects that are not AccountItem always pass, and so does empty or whitespace-only text.
        if (obj is not AccountItem acct) return true;

        // kod önek
        var key = TextUtil.AccountKey(raw);
        // The length check matters: any code starts with an empty key, so text whose key comes out
        // empty would otherwise match every account.
        if (key.Length > 0 && TextUtil.AccountKey(acct.Code).StartsWith(key, StringComparison.Ordinal))
            return true;

        // alt dizgi
        return TextUtil.Fold(acct.Name).Contains(TextUtil.Fold(raw));
    }

    private void OnEditTextChanged(object sender, TextChangedEventArgs e)
    {
        if (_view is null) return;
        // Refresh re-runs FilterItem on every item against the new Text.
        _view.Refresh();
        // The list opens only while the text box has keyboard focus and holds text.
        if (_editBox?.IsKeyboardFocusWithin == true && _editBox.Text.Length > 0)
            IsDropDownOpen = true;
    }

    /// <inheritdoc />
    protected override void OnSelectionChanged(SelectionChangedEventArgs e)
    {
        base.OnSelectionChanged(e);
        if (SelectedItem is not AccountItem) return;
        // Execution is deferred to Background priority, so the command runs after the current
        // selection processing finishes; it is called with a null parameter.
        _ = Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
        {
            if (SelectionCommand?.CanExecute(null) == true)
                SelectionCommand.Execute(null);
        }));
    }
}
