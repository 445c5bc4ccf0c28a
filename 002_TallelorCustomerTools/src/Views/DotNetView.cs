using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Tallelor.CustomerTools.Views
{
    /// <summary>
    /// .NET project settings screen; layout comes from XAML.
    /// </summary>
    public class DotNetView : UserControl
    {
        public DotNetView()
        {
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
