/*
 * Maps a RowTone value to a frozen brush pair for a pill badge. It returns the background brush
 * when the converter parameter is exactly "Back", and the text brush otherwise. All brushes are
 * built once as static fields and shared by every binding.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;
using PCSolver.Core;

namespace PCSolver.Views
{
    /// <summary>
    /// RowTone 하나 → 알약 브러시(글자 브러시의 알약용 쌍). 파라미터 "Back"이면 배경색, 아니면 글자색.
    /// 중성회색 계열 + 의미색 계열.
    /// </summary>
    public class PillBrushConverter : IValueConverter
    {
        private static Brush Make(byte r, byte g, byte b)
        {
            var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
            // Freezing makes the shared static brush read-only, so one instance can serve any
            // binding, including across threads.
            brush.Freeze();
            return brush;
        }

        private static readonly Brush RedBack = Make(0xFD, 0xE7, 0xE9);
        private static readonly Brush RedInk = Make(0xA4, 0x26, 0x2C);
        private static readonly Brush AmberBack = Make(0xFF, 0xF4, 0xCE);
        private static readonly Brush AmberInk = Make(0x8A, 0x53, 0x00);
        private static readonly Brush GreenBack = Make(0xDF, 0xF6, 0xDD);
        private static readonly Brush GreenInk = Make(0x0E, 0x70, 0x0E);
        private static readonly Brush BlueBack = Make(0xE5, 0xF1, 0xFB);
        private static readonly Brush BlueInk = Make(0x0F, 0x54, 0x8C);
        private static readonly Brush GreyBack = Make(0xF0, 0xF0, 0xF0);
        private static readonly Brush GreyInk = Make(0x5C, 0x5C, 0x5C);

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The comparison is ordinal and case-sensitive, so a parameter of "back" or null
            // yields the text brush.
            bool wantBack = string.Equals(parameter as string, "Back", StringComparison.Ordinal);
            // A value that is not a RowTone, including null, is treated as Guide and gets the Blue
            // pair. Grey is reached only by RowTone members not listed below.
            RowTone tone = value is RowTone ? (RowTone)value : RowTone.Guide;
            switch (tone)
            {
                case RowTone.Danger:
                case RowTone.Failed: return wantBack ? RedBack : RedInk;
                case RowTone.Caution: return wantBack ? AmberBack : AmberInk;
                case RowTone.Fixed: return wantBack ? GreenBack : GreenInk;
                case RowTone.Guide: return wantBack ? BlueBack : BlueInk;
                default: return wantBack ? GreyBack : GreyInk;
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
