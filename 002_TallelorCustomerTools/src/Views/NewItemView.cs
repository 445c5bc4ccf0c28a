/*
 * Wires keyboard handling for the ItemText text box: it takes focus when attached, Enter or Return
 * copies its text into the NewItemViewModel and calls Accept, and Escape calls Cancel.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Interactivity;
using Tallelor.CustomerTools.ViewModel;
using Avalonia.Input;
using Avalonia;

namespace Tallelor.CustomerTools.Views
{
    public class NewItemView : UserControl
    {
        public NewItemView()
        {
            InitializeComponent();
            var hostTb = this.FindControl<TextBox>("ItemText");
            // With no ItemText control in the layout, no handlers are attached and keys do
            // nothing.
            if (hostTb != null)
            {
                hostTb.AttachedToVisualTree += (s, e) => hostTb.Focus();
                hostTb.KeyDown += (s, e) =>
                {
                    var vm = this.DataContext as NewItemViewModel;
                    if (e.Key == Key.Return || e.Key == Key.Enter)
                    {
                        if (vm != null)
                            vm.ItemText = hostTb.Text;
                        vm?.Accept();
                    }
                    else if (e.Key == Key.Escape)
                        vm?.Cancel();
                };
            }
        }

        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
