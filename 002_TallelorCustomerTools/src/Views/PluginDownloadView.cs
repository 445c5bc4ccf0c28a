/*
 * Loads the matching Avalonia XAML layout into this user control at construction; it adds no other
 * behavior.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;

namespace Tallelor.CustomerTools.Views
{
    public class PluginDownloadView : UserControl
    {
        public PluginDownloadView()
        {
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
