/*
 * Code-behind for the Spark change-password view; the constructor loads its XAML layout through
 * AvaloniaXamlLoader.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Tallelor.CustomerTools.Views
{
    public class SparkChangePasswordView : UserControl
    {
        public SparkChangePasswordView()
        {
            this.InitializeComponent();
        }

        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
