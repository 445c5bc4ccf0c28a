using Tallelor.Utility;

namespace Tallelor.Storyboard
{
  /// <summary>
  /// Base class used for storyboard classes which automatically supports INotifyPropertyChanged.
  /// Derive your class from this to inherit the ability to store message variables.
  /// </summary>
  public class StoryboardViewModel : ViewModelBase
  {
    /// <summary>
    /// Generated message classes derive from this unless the generator is given another base class.
    /// </summary>
    public StoryboardViewModel() : base() { }
  }
}
