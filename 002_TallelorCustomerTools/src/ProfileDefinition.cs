/*
 * Holds one selectable developer profile: its name, its description and the tag used to filter
 * tools, plus selection and launch flags. Setting IsSelected also notifies IconColor and
 * BackColor. These are white on steel blue when the profile is selected and dim gray on white
 * smoke otherwise.
 */
using Avalonia.Media;
using Avalonia.Styling;

namespace Tallelor.CustomerTools
{
    internal class ProfileDefinition : Utility.ViewModelBase
    {
        bool isSelected = false;
        bool canLaunch = false;
        public bool IsSelected { get => isSelected; set { isSelected = value; OnPropertyChanged(nameof(IsSelected)); OnPropertyChanged(nameof(IconColor)); OnPropertyChanged(nameof(BackColor)); } }
        public bool CanLaunch { get => canLaunch; set { canLaunch = value; OnPropertyChanged(nameof(CanLaunch)); } }
        public IBrush IconColor { get => IsSelected ? Brushes.White : Brushes.DimGray; set {; } }
        public IBrush BackColor { get => IsSelected ? Brushes.SteelBlue : Brushes.WhiteSmoke; set {; } }
        internal string ProfileName { get; set; }
        internal string ProfileDescription { get; set; }
        internal string ProfileTag { get; set; }
    }
}
