/*
 * Code-behind for the Spark team edit view; the constructor loads the paired XAML with
 * AvaloniaXamlLoader.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;


namespace Tallelor.CustomerTools.Views
{
    public class SparkTeamEditView : UserControl
    {
        public SparkTeamEditView()
        {
            this.InitializeComponent();
        }

        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
