/*
 * Builds the System service's message table: each request id is registered with the body type it
 * carries and the type of its reply, and the two ignition ids are registered as one-way
 * notifications with empty bodies. Ids absent from this list, such as the reply and
 * pseudo-terminal ids in SystemMessageTypes.Ids, get no registration from this class.
 */
using Tallelor.ServiceFramework;

namespace Tallelor.Services.System
{
    /// <summary>
    /// Messages which a service receives and sends, for the System service.
    /// </summary>
    internal class SystemServiceMessages : TallelorMessagesBase
    {
        public SystemServiceMessages()
        {
            // The reply type registered here matches the generic argument the client passes to
            // SendNotificationWithResponse; for example, Echo pairs EchoValue with EchoValue, as
            // EchoValue() expects.
            RegisterServiceRequest(SystemMessageTypes.Ids.Echo, typeof(EchoValue), typeof(EchoValue));
            RegisterServiceRequest(SystemMessageTypes.Ids.GetServiceInfo, typeof(EmptyNotification), typeof(ServiceInfo));
            RegisterServiceRequest(SystemMessageTypes.Ids.GetHardwareInformation, typeof(EmptyNotification), typeof(GetHardwareInformationReply));
            RegisterServiceRequest(SystemMessageTypes.Ids.LoadApplication, typeof(LoadApplication), typeof(LoadApplicationReply));
            RegisterServiceRequest(SystemMessageTypes.Ids.LoadApplicationData, typeof(LoadApplicationData), typeof(LoadApplicationDataReply));
            // Cancel is registered with LoadApplicationCancelled as both request and reply, so the
            // reply has the same shape, carrying only the upload id.
            RegisterServiceRequest(SystemMessageTypes.Ids.LoadApplicationCancelled, typeof(LoadApplicationCancelled), typeof(LoadApplicationCancelled));
            RegisterServiceRequest(SystemMessageTypes.Ids.GetBrightness, typeof(EmptyNotification), typeof(BrightnessInfo));
            RegisterServiceRequest(SystemMessageTypes.Ids.SetBrightness, typeof(BrightnessInfo), typeof(BrightnessInfo));
            RegisterServiceRequest(SystemMessageTypes.Ids.GetBuzzerConfig, typeof(EmptyNotification), typeof(BuzzerConfig));
            RegisterServiceRequest(SystemMessageTypes.Ids.SetBuzzerConfig, typeof(BuzzerConfig), typeof(EmptyNotification));
            RegisterServiceRequest(SystemMessageTypes.Ids.GetUsbInfo, typeof(EmptyNotification), typeof(UsbInfo));
            RegisterServiceRequest(SystemMessageTypes.Ids.SetUsbInfo, typeof(UsbInfo), typeof(EmptyNotification));
            RegisterServiceRequest(SystemMessageTypes.Ids.SetRS485Config, typeof(RS485ConfigNotification), typeof(EmptyNotification));
            RegisterServiceRequest(SystemMessageTypes.Ids.GetVBat, typeof(EmptyNotification), typeof(VoltageValue));
            RegisterServiceRequest(SystemMessageTypes.Ids.GetIGNPin, typeof(EmptyNotification), typeof(IgnitionState));
            RegisterServiceRequest(SystemMessageTypes.Ids.SetBootLogo, typeof(BootLogoInfo), typeof(EmptyNotification));
            RegisterServiceRequest(SystemMessageTypes.Ids.UpdateTouchscreen, typeof(UpdateTouchscreen), typeof(UpdateTouchscreenReply));
            RegisterServiceRequest(SystemMessageTypes.Ids.RequestShutdown, typeof(ShutdownInformation), typeof(EmptyNotification));
            // Only a body type is given, with no reply type, unlike each RegisterServiceRequest
            // call above.
            RegisterServiceNotification(SystemMessageTypes.Ids.IgnitionOffNotification, typeof(EmptyNotification));
            RegisterServiceNotification(SystemMessageTypes.Ids.IgnitionOnNotification, typeof(EmptyNotification));
        }
    }
}
