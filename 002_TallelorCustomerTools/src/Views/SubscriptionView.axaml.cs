/*
 * Code-behind for the subscription view; constructing it loads the paired XAML layout through
 * AvaloniaXamlLoader.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;


namespace Tallelor.CustomerTools.Views
{
    public class SubscriptionView : UserControl
    {
        public SubscriptionView()
        {
            this.InitializeComponent();
        }

        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
