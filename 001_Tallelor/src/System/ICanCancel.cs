/*
 * Contract for objects whose ongoing work can be stopped by calling Cancel.
 */
namespace Tallelor.System
{
    public interface ICanCancel
    {
        void Cancel();
    }
}
