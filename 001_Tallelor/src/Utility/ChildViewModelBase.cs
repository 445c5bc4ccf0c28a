using Newtonsoft.Json;

namespace Tallelor.Utility
{
    /// <summary>
    /// Similar to the standard ViewModelBase but provides an explicit declaration for a parent view model and the subsequent Parent data type.
    /// Provides relevant constructors.
    /// This type will not serialize parent data as parent data should be serialized within the data type and only the child data should be serialized here.
    /// </summary>
    /// <typeparam name="ParentType">The type for the declared data and view model.</typeparam>
    public class ChildViewModelBase<ParentType> : ViewModelBase
    {
        /// <summary>
        /// Provides the declared type for the parent data type.
        /// </summary>
        [JsonIgnore]
        public ParentType ParentViewModel { get; init; }

        /// <summary>
        /// Initializes a new instance of the <see cref="ChildViewModelBase{ParentType}"/> class.
        /// </summary>
        /// <param name="parentModel">Parent View Model</param>
        public ChildViewModelBase(ParentType parentModel) : base()
        {
            // The parent is fixed at construction. JsonIgnore keeps it out of the child's JSON, so
            // serializing a child never writes its parent back out.
            ParentViewModel = parentModel;
        }
    }
}
