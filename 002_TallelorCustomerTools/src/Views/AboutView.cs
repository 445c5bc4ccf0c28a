/*
 * Loads the matching Avalonia XAML layout into this user control when it is constructed.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Tallelor.CustomerTools.Views
{
    public class AboutView : UserControl
    {
        public AboutView()
        {
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
