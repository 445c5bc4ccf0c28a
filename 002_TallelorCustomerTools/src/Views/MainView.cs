/*
 * Creates one MainViewModel and makes it this control's data context; once attached to a visual
 * tree whose root is a MainWindow, that window gets the same data context, which MainWindow's
 * closing logic casts to MainViewModel.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Tallelor.CustomerTools;

namespace Tallelor.CustomerTools.Views
{
    public class MainView : UserControl
    {
        readonly MainViewModel viewModel = new MainViewModel();
      
        public MainView()
        {
            InitializeComponent();
            DataContext = viewModel;
        }

        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }

        protected override void OnAttachedToVisualTree(Avalonia.VisualTreeAttachmentEventArgs e)
        {
            base.OnAttachedToVisualTree(e);
            if (e.Root is MainWindow mainWindow)
                mainWindow.DataContext = DataContext;
        }
    }
}
