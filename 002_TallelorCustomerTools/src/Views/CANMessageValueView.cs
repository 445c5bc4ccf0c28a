/*
 * Loads the matching Avalonia XAML layout into this user control at construction; nothing else.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Tallelor.CustomerTools.Views
{
    public class CANMessageValueView : UserControl
    {
        public CANMessageValueView()
        {
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
