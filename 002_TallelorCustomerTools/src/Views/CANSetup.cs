/*
 * Loads its XAML layout, then gives the NodeList and MessageList list boxes item templates built
 * in code. Each item becomes a new CANNodeView or CANMessageView with a white background and a
 * margin of -12, which pushes it 12 units outward on every side.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Markup.Xaml;
using Avalonia.Media;

namespace Tallelor.CustomerTools.Views
{
    public class CANSetup : UserControl
    {
        public CANSetup()
        {
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
            this.FindControl<ListBox>("NodeList").ItemTemplate = new FuncDataTemplate<object>((_, _) => BuildNodeTemplate());
            this.FindControl<ListBox>("MessageList").ItemTemplate = new FuncDataTemplate<object>((_, _) => BuildMessageTemplate());
        }

        internal static Control BuildNodeTemplate()
        {
            return new CANNodeView()
            {
                Margin = new Thickness(-12),
                Background = Brushes.White
            };
        }

        internal static Control BuildMessageTemplate()
        {
            return new CANMessageView()
            {
                Margin = new Thickness(-12),
                Background = Brushes.White
            };
        }
    }
}
