/*
 * Loads the matching Avalonia XAML layout into this user control when it is constructed.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Tallelor.CustomerTools.Views
{
    public class CANNodeEditView : UserControl
    {
        public CANNodeEditView()
        {
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
