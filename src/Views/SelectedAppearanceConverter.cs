/*
 * Turns a bound bool into a button appearance: only a boxed true gives Primary, while false, null
 * or any other type gives Secondary. Conversion back is not supported.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using Wpf.Ui.Controls;

namespace PCSolver.Views
{
    /// <summary>
    /// 선택된 사이드바 메뉴를 Primary(강조), 나머지를 Secondary로 바꾸는 변환기.
    /// </summary>
    public class SelectedAppearanceConverter : System.Windows.Data.IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return (value is bool && (bool)value) ? ControlAppearance.Primary : ControlAppearance.Secondary;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
