/*
 * Code-behind for the plugins view, loading its XAML markup through AvaloniaXamlLoader on
 * construction.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Tallelor.CustomerTools.Views
{
    public class PluginsView : UserControl
    {
        public PluginsView()
        {
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
