/*
 * Code-behind for the Spark subscription selection view; constructing it loads its XAML markup
 * through AvaloniaXamlLoader.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;


namespace Tallelor.CustomerTools.Views
{
    public class SparkSubscriptionSelectionView : UserControl
    {
        public SparkSubscriptionSelectionView()
        {
            this.InitializeComponent();
        }

        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
