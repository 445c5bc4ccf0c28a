/*
 * On close, asks the data context for unsaved package changes; if there are any, the close is
 * cancelled, IsExit is set and the save prompt starts. After the window closes, the Tallelor
 * runtime is shut down.
 */
using System;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Tallelor.CustomerTools.Views;
using Tallelor.ServiceFramework;
using System.ComponentModel;
using Avalonia.Threading;


namespace Tallelor.CustomerTools.Views
{
    public class MainWindow : Avalonia.Controls.Window
    {
        public MainWindow()
        {
            InitializeComponent();
        }
        protected override void OnClosing(WindowClosingEventArgs e)
        {

            // A DataContext of another type throws InvalidCastException here; MainView sets the
            // expected one.
            MainViewModel vm = (MainViewModel)DataContext;
            if (vm.CheckForPackageChanges())
            {
                e.Cancel = true;
                vm.IsExit = true;
                vm.PromptSave();
            }
            else
                base.OnClosing(e);
        }
        protected override void OnClosed(EventArgs e)
        {

            base.OnClosed(e);
            TallelorRuntime.ShutdownAll();
        }
        private void InitializeComponent()
        {
            
            this.Width = 900;
            AvaloniaXamlLoader.Load(this);
        }
    }
}
