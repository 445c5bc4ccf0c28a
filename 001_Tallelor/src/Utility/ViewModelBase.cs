/*
 * Base for view models that raise PropertyChanged only when a property's backing field actually
 * changes, with the property name filled in by the compiler from the calling member. Setters pass
 * their field by ref so one helper call compares, stores and notifies.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Tallelor.Utility
{
    public class ViewModelBase : INotifyPropertyChanged
    {
        //##############################################################################
        #region event handling

        public event PropertyChangedEventHandler? PropertyChanged;

        protected virtual void OnPropertyChanged([CallerMemberName] string memberName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(memberName));
        }

        protected void OnSetValue<T>(ref T baseValue, T newValue, [CallerMemberName] string memberName = "") where T : struct
        {
            // An equal value leaves the field as it is and raises no event.
            if (!baseValue.Equals(newValue))
            {
                baseValue = newValue;
                OnPropertyChanged(memberName);
            }
        }

        protected void OnSetObject<T>(ref T baseValue, T newValue, [CallerMemberName] string memberName = "") where T : class
        {
            // A null current value yields a null result here, which counts as a change, so setting
            // null over null still stores and raises the event.
            var eq = baseValue?.Equals(newValue);
            if (!(eq ?? false))
            {
                baseValue = newValue;
                OnPropertyChanged(memberName);
            }
        }

        #endregion
        //##############################################################################

    }   //  end of class
}
