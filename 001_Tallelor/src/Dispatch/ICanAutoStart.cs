/*
 * Declares paired start and stop calls, each told which object is asking.
 */
namespace Tallelor.Dispatch
{
    public interface ICanAutoStart
    {
        void AutoStop(object requester);
        void AutoStart(object requester);
    }
}
