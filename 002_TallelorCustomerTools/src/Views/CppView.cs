using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Tallelor.CustomerTools.Views
{
    /// <summary>
    /// C++ project settings screen; layout comes from XAML.
    /// </summary>
    public class CppView : UserControl
    {
        public CppView()
        {
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
