/*
 * Keeps console output scrolled to the bottom: when the data context is a ConsoleViewModel, the
 * view listens for ConsoleOutput changes and then scrolls the control named Scroller to its end.
 */
using System;
using Avalonia.Controls;
using Avalonia.LogicalTree;
using Avalonia.Markup.Xaml;
using Tallelor.CustomerTools.ViewModel;
using System.ComponentModel;
using System.Threading.Tasks;
using Avalonia.Threading;

namespace Tallelor.CustomerTools.Views
{
    public class ConsoleView : UserControl
    {
        public ConsoleView()
        {
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }

        protected override void OnDataContextEndUpdate()
        {
            base.OnDataContextEndUpdate();
            if (DataContext is ConsoleViewModel vm)
            {
                vm.PropertyChanged += Vm_PropertyChanged;
            }
        }
        private async void Vm_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(ConsoleViewModel.ConsoleOutput))
            {
                // After the 100 ms delay the continuation runs on a pool thread, so scrolling is
                // sent back to the UI thread.
                await Task.Delay(100).ContinueWith(t => Dispatcher.UIThread.InvokeAsync(() =>
                {
                    this.Get<ScrollViewer>("Scroller")?.ScrollToEnd();
                }));
            }
        }


    }
}
