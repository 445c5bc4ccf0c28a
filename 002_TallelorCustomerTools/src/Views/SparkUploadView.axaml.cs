/*
 * Code-behind for the Spark upload view; its constructor loads the matching XAML via
 * AvaloniaXamlLoader.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Tallelor.CustomerTools.Views
{
    public class SparkUploadView : UserControl
    {
        public SparkUploadView()
        {
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
