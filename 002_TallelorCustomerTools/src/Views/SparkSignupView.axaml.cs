/*
 * Code-behind for the Spark signup view, loading its paired XAML through AvaloniaXamlLoader on
 * construction.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Tallelor.CustomerTools.Views
{
    public class SparkSignupView : UserControl
    {
        public SparkSignupView()
        {
            this.InitializeComponent();
        }

        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
