/*
 * Marks a type that can build its own CAN message data object.
 */
namespace Tallelor.Services.Can
{
    public interface IHasCanData
    {
        CanMessageData CreateCanMessageData();
    }
}
