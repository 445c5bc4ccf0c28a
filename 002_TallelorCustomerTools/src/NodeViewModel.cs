using System.Linq;
using Avalonia.Media;
using Tallelor.Services.Can;
using Tallelor.Utility;

namespace Tallelor.CustomerTools
{
    /// <summary>
    /// One node of a CAN calibration in the node list and its edit form. A new node is added to the
    /// calibration here, since RemoveItem and Save work on the calibration's list.
    /// </summary>
    internal class NodeViewModel : ChildViewModelBase<MainViewModel>
    {
        bool isSelected;

        public NodeViewModel(MainViewModel parentViewModel, CanSetupViewModel canSetup, NodeDefinition definition) : base(parentViewModel)
        {
            if (definition == null)
            {
                var nodes = canSetup.CanClientCalibration.Nodes;
                definition = new NodeDefinition() { Id = nodes.Count == 0 ? 1 : nodes.Max(x => x.Id) + 1 };
                definition.Name = $"Node{definition.Id}";
                nodes.Add(definition);
            }
            NodeDefinition = definition;
        }

        internal NodeDefinition NodeDefinition { get; }

        public bool IsSelected { get => isSelected; set { isSelected = value; OnPropertyChanged(); OnPropertyChanged(nameof(IconColor)); OnPropertyChanged(nameof(BackColor)); } }
        public IBrush IconColor => IsSelected ? Brushes.White : Brushes.DimGray;
        public IBrush BackColor => IsSelected ? Brushes.SteelBlue : Brushes.WhiteSmoke;

        public int Id { get => NodeDefinition.Id; set { NodeDefinition.Id = value; OnPropertyChanged(); } }
        public string Name { get => NodeDefinition.Name; set { NodeDefinition.Name = value; OnPropertyChanged(); } }
        public string Comment { get => NodeDefinition.Comment; set { NodeDefinition.Comment = value; OnPropertyChanged(); } }
        public bool IsSelf { get => NodeDefinition.IsSelf; set { NodeDefinition.IsSelf = value; OnPropertyChanged(); } }
    }
}
