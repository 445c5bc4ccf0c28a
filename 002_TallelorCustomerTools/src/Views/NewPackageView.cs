/*
 * Loads its layout and makes a double-tap on the FileList control call Next on the
 * NewPackageViewModel data context; with any other data context the tap does nothing.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Interactivity;


namespace Tallelor.CustomerTools.Views
{
    public class NewPackageView : UserControl
    {
        public NewPackageView()
        {
            InitializeComponent();
            this.FindControl<Control>("FileList").DoubleTapped += OpenPackageView_DoubleTapped;

        }

        private void OpenPackageView_DoubleTapped(object sender, RoutedEventArgs e)
        {
            var vm = this.DataContext as NewPackageViewModel;
            vm?.Next();
        }

        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
