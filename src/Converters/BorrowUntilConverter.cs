using System;
using System.Windows.Data;

namespace Tekla.Technology.Licenses.Converters
{
    /// <summary>
    /// Shows a licence's BorrowUntil in a date picker: DateTime.MinValue, which means not marked,
    /// is no date, and clearing the date unmarks the licence.
    /// </summary>
    public class BorrowUntilConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value is DateTime && (DateTime)value != DateTime.MinValue)
                return value;
            return null;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return value is DateTime ? (DateTime)value : DateTime.MinValue;
        }
    }
}
