// Stand-in for the WPF-UI library (Wpf.Ui.Controls): the few controls PCSolver's windows use,
// in their plainest working form. The windows keep the system caption; the title bar shows its
// Title; a Primary button looks like the default action.
using System.Windows;
using System.Windows.Markup;
using System.Windows.Media;

[assembly: XmlnsDefinition("http://schemas.lepo.co/wpfui/2022/xaml", "Wpf.Ui.Controls")]

namespace Wpf.Ui.Controls
{
    public enum ControlAppearance { Primary, Secondary }

    public class FluentWindow : Window
    {
        // The real library draws its own caption; here the system caption stays, so the flag is kept only.
        public bool ExtendsContentIntoTitleBar { get; set; }
    }

    public class TitleBar : System.Windows.Controls.Label
    {
        public static readonly DependencyProperty TitleProperty = DependencyProperty.Register(
            nameof(Title), typeof(string), typeof(TitleBar),
            new PropertyMetadata(null, (d, e) => ((TitleBar)d).Content = e.NewValue));

        public TitleBar()
        {
            FontWeight = FontWeights.SemiBold;
            Loaded += (_, _) =>
            {
                var w = Window.GetWindow(this);
                if (w == null) return;
                if (!ShowMaximize) w.ResizeMode = ShowMinimize ? ResizeMode.CanMinimize : ResizeMode.NoResize;
            };
        }

        public string Title
        {
            get => (string)GetValue(TitleProperty);
            set => SetValue(TitleProperty, value);
        }

        public bool ShowMinimize { get; set; } = true;
        public bool ShowMaximize { get; set; } = true;
    }

    public class Button : System.Windows.Controls.Button
    {
        public static readonly DependencyProperty AppearanceProperty = DependencyProperty.Register(
            nameof(Appearance), typeof(ControlAppearance), typeof(Button),
            new PropertyMetadata(ControlAppearance.Secondary, (d, e) => ((Button)d).Paint()));

        public Button() { Loaded += (_, _) => Paint(); }

        public ControlAppearance Appearance
        {
            get => (ControlAppearance)GetValue(AppearanceProperty);
            set => SetValue(AppearanceProperty, value);
        }

        private void Paint()
        {
            if (Appearance == ControlAppearance.Primary)
            {
                Background = SystemColors.HighlightBrush;
                Foreground = SystemColors.HighlightTextBrush;
            }
            else
            {
                ClearValue(BackgroundProperty);
                ClearValue(ForegroundProperty);
            }
        }
    }

    public class TextBox : System.Windows.Controls.TextBox { }

    public class Card : System.Windows.Controls.Border
    {
        public Card()
        {
            Padding = new Thickness(12);
            CornerRadius = new CornerRadius(6);
            Background = new SolidColorBrush(Color.FromArgb(0x10, 0, 0, 0));
        }
    }
}
