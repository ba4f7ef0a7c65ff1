using System.Globalization;
using System.Windows.Data;

namespace EdefterGoruntuleyici.Views;

/// <summary>
/// İki bağlı değer aynı metinse true döndürür; sol menüde seçili sayfanın
/// düğmesini (SelectedNav = CommandParameter) vurgulamak için kullanılır.
/// </summary>
public sealed class EqualsConverter : IMultiValueConverter
{
    public object Convert(object[] values, Type targetType, object? parameter, CultureInfo culture) =>
        // An unresolved binding gives UnsetValue rather than a string, so it never counts as equal.
        values.Length == 2 && values[0] is string a && a == values[1] as string;

    public object[] ConvertBack(object value, Type[] targetTypes, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
