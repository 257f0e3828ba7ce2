using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace PCSolver.Views
{
    /// <summary>
    /// 바인딩 값이 true이면 지정한 *-비율의 Star, 아니면 Auto로 변환한다.
    /// 펼침 토글 상태(true/false) 하나를 열의 GridLength로 바꾸는 데 쓴다.
    /// ConverterParameter에 비율(예: 2 또는 1.2)을, 생략하면 1을 쓴다.
    /// </summary>
    public class StarWhenTrueConverter : System.Windows.Data.IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            double ratio;
            string raw = parameter as string;
            // The invariant culture means "1.2" always parses with a dot; an unparsable parameter
            // falls back to 1.
            if (raw == null || !double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out ratio))
                ratio = 1.0;
            // Only a boxed true gives Star; false, null or non-bool values give Auto.
            return value is bool && (bool)value ? new GridLength(ratio, GridUnitType.Star) : GridLength.Auto;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
