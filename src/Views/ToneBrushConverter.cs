/*
 * Maps a RowTone value to one of four frozen, shared text brushes, with Danger and Failed sharing
 * Red.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;
using PCSolver.Core;

namespace PCSolver.Views
{
    /// <summary>
    /// RowTone 하나 → 글자 브러시. 위험 빨강·주의 호박·안내 파랑·정상 초록.
    /// </summary>
    public class ToneBrushConverter : IValueConverter
    {
        private static Brush Make(byte r, byte g, byte b)
        {
            var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
            brush.Freeze();
            return brush;
        }

        private static readonly Brush Red = Make(0xD1, 0x34, 0x38);
        private static readonly Brush Amber = Make(0xC8, 0x7F, 0x0A);
        private static readonly Brush Green = Make(0x10, 0x7C, 0x10);
        private static readonly Brush Blue = Make(0x0F, 0x6C, 0xBD);

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // A null or non-RowTone value gets the system gray brush, whereas PillBrushConverter
            // treats such a value as Guide.
            if (!(value is RowTone))
                return Brushes.Gray;
            switch ((RowTone)value)
            {
                case RowTone.Danger:
                case RowTone.Failed: return Red;
                case RowTone.Caution: return Amber;
                case RowTone.Guide: return Blue;
                // Every remaining member falls to Green, including any not listed here, so a new
                // tone shows as Green until it gets its own case.
                default: return Green;
            }
        }

        /// <summary>
        /// Binding back is unsupported, so this converter suits only one-way bindings.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
