/*
 * Loads its layout and makes a double-tap on the FileList control call OpenExisting on the data
 * context, which must be the MainViewModel; other data contexts are ignored.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;

namespace Tallelor.CustomerTools.Views
{
    public class OpenPackageView : UserControl
    {
        public OpenPackageView()
        {
            InitializeComponent();
            this.FindControl<Control>("FileList").DoubleTapped += OpenPackageView_DoubleTapped;
        }

        private void OpenPackageView_DoubleTapped(object sender, RoutedEventArgs e)
        {
            var vm = this.DataContext as MainViewModel;
            vm?.OpenExisting();
        }

        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
