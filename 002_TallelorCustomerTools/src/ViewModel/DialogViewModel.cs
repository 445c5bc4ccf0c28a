/*
 * Shows one prompt at a time through bound properties and hands the user's answer back as a
 * Task<bool>. ShowDialog fills in the title, text and button labels, then starts a pool task that
 * blocks on an AutoResetEvent. AcceptMessage or CancelMessage records dialogResult, hides the
 * dialog and sets the current event, which releases that task. All calls share the event and
 * dialogResult, so only the most recent ShowDialog can receive the user's answer.
 */
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Tallelor.Utility;

namespace Tallelor.CustomerTools.ViewModel
{
    internal class DialogViewModel : ViewModelBase
    {
		private MainViewModel parentViewModel;

		private string dialogText;
		public string DialogText
		{
			get { return dialogText; }
			set{ dialogText = value; 
				OnPropertyChanged("DialogText"); }
		}

        private string dialogTitle;
        public string DialogTitle
        {
            get { return dialogTitle; }
            set
            {
                dialogTitle = value;
                OnPropertyChanged("DialogTitle");
            }
        }

        private string dialogAcceptText;
        public string DialogAcceptText
        {
            get { return dialogAcceptText; }
            set
            {
                dialogAcceptText = value;
                OnPropertyChanged("DialogAcceptText");
            }
        }

        private string dialogRejectText;
        public string DialogRejectText
        {
            get { return dialogRejectText; }
            set
            {
                dialogRejectText = value;
                OnPropertyChanged("DialogRejectText");
            }
        }

		private bool dialogVisible = false;
		public bool DialogVisible
		{
			get { return dialogVisible; }
			set { dialogVisible = value; 
				OnPropertyChanged("DialogVisible"); }
		}

        private bool showReject = false;
        public bool ShowReject
        {
            get { return showReject; }
            set { showReject = value;
                OnPropertyChanged("ShowReject"); }
        }

        /// <summary>
        /// The event the pending dialog's task waits on. ShowDialog replaces it on each call, and
        /// AcceptMessage and CancelMessage set whichever event is current.
        /// </summary>
        AutoResetEvent autoResetEvent = new AutoResetEvent(false);
		/// <summary>
		/// The answer the waiting task reads once its event fires: true after accept, false after
		/// cancel.
		/// </summary>
		bool dialogResult = true;

		public DialogViewModel(MainViewModel parentViewModel) 
		{
			this.parentViewModel= parentViewModel;
        }


		internal Task<bool> ShowDialog(string dialogTitle, string dialogText, string dialogAcceptText, string dialogRejectText)
		{
			// A dialog still open is answered "no", so its caller is not left waiting.
			var resetEvent = new AutoResetEvent(false);
			var replaced = autoResetEvent;
			autoResetEvent = resetEvent;
			replaced.Set();
			DialogVisible = true;
			DialogTitle = dialogTitle;
			DialogText = dialogText;
			DialogAcceptText = dialogAcceptText;
			DialogRejectText = dialogRejectText;
            // The reject button shows only when its label is non-empty. The three-argument
            // overload passes an empty string, so it gives a single-button dialog.
            if (!string.IsNullOrEmpty(dialogRejectText))
                ShowReject= true;
            else
				ShowReject = false;

            return Task.Run(() =>
			{
				resetEvent.WaitOne();
				// A task woken because a newer dialog replaced its event no longer matches the
				// current event, so it returns false whatever dialogResult holds. For example,
				// dialog A is open and B is shown: A's task wakes and yields false while B keeps
				// waiting.
				return resetEvent == autoResetEvent && dialogResult;	
			});
		}

		internal Task<bool> ShowDialog(string dialogTitle, string dialogText, string dialogAcceptText)
		{
			return ShowDialog(dialogTitle, dialogText, dialogAcceptText, "");
		}

        internal void AcceptMessage()
        {
            DialogVisible = false;
			dialogResult = true;
            autoResetEvent.Set();
        }

		internal void CancelMessage()
		{
			DialogVisible= false; 
			dialogResult = false;
			autoResetEvent?.Set();
		}
    }
}
