/*
 * Keeps a Grid whose children are the open popup controls, stacked in the order they were added.
 * Showing a popup first hides the console and updates panels with no delay. Dismissing removes
 * either one given control or every child.
 */
using Avalonia.Controls;
using System;
using System.Collections.Generic;
using System.Linq;
using Tallelor.Utility;
using Avalonia;

namespace Tallelor.CustomerTools.ViewModel
{
    internal class PopupViewModel : ViewModelBase
    {
		private MainViewModel parentViewModel;

		private Grid popupUserControl;

        public void ShowPopup(UserControl popupControl)
		{
			if (parentViewModel.Console.ConsoleVisible)
				parentViewModel.Console.HideConsole(0);

			if (parentViewModel.Updates.UpdatesVisible)
				parentViewModel.Updates.HideUpdates(0);

			PopupUserControl.Children.Add(popupControl);
		}

		public void DismissPopup(UserControl popupControl = null)
		{ 
			if (popupControl != null)
				PopupUserControl?.Children.Remove(popupControl);
			else
			{
				// Iterates over a copy, because removing items from Children while enumerating it
				// directly would change the collection mid-loop.
				foreach (var item in PopupUserControl.Children.ToArray())
				{
					PopupUserControl?.Children.Remove(item);
				}
			}
		}

		public UserControl RootPopup 
		{ 
			get { 
				// With no popups open, a new empty UserControl is returned. A first child that is
				// not a UserControl gives null.
				return PopupUserControl.Children.Count > 0 ? PopupUserControl.Children.First() as UserControl : new UserControl(); }
		}
	

        public Grid PopupUserControl
		{
			get { return popupUserControl; }
			private set 
			{ 
				popupUserControl = value; 
				OnPropertyChanged("PopupUserControl"); 
			}
        }

        public PopupViewModel(MainViewModel parentViewModel) 
		{
			PopupUserControl = new Grid();
			this.parentViewModel = parentViewModel;
		}
    }
}
