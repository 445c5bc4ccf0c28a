using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Tallelor.CustomerTools.Views
{
    /// <summary>
    /// Dependencies screen; layout and bindings come from XAML.
    /// </summary>
    public class DependenciesView : UserControl
    {
        public DependenciesView()
        {
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
