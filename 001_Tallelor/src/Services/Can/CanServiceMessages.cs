/*
 * Builds the message table for the CAN service: the constructor registers each message id with its
 * payload types. Requests get two types and notifications get one. Nothing else happens here, so
 * the table is complete once the constructor returns.
 */
using Tallelor.ServiceFramework;
using Tallelor.System;


namespace Tallelor.Services.Can;

internal class CanServiceMessages : Tallelor.ServiceFramework.TallelorMessagesBase
{
    public CanServiceMessages()
    {
        // Opening the channel takes the empty type but pairs it with the calibration type, unlike
        // closing, which uses the empty type in both places.
        RegisterServiceRequest(CanMessageTypes.Ids.OpenCommuncationChannel, typeof(EmptyNotification), typeof(CanApplicationCalibration));
        RegisterServiceRequest(CanMessageTypes.Ids.CloseCommuncationChannel, typeof(EmptyNotification), typeof(EmptyNotification));
        RegisterServiceRequest(CanMessageTypes.Ids.SendCanMessages, typeof(CanMessageDataCollection), typeof(CanMessageResult));
        RegisterServiceRequest(CanMessageTypes.Ids.SendRecurringCanMessage, typeof(RecurringCanMessage), typeof(CanMessageResult));
        // Received frames use the same collection type that the send request takes, so one type
        // covers both directions.
        RegisterServiceNotification(CanMessageTypes.Ids.CanMessagesReceived, typeof(CanMessageDataCollection));
        RegisterServiceNotification(CanMessageTypes.Ids.NetworkStateChanged, typeof(CanState));
        RegisterServiceRequest(CanMessageTypes.Ids.ApplyMessageFilter, typeof(ClientCanFilter), typeof(EmptyNotification));
        RegisterServiceNotification(CanMessageTypes.Ids.CanServiceIsReadyNotification, typeof(EmptyNotification));
        RegisterServiceNotification(CanMessageTypes.Ids.CoprocessorIsReadyNotification, typeof(EmptyNotification));
        RegisterServiceRequest(CanMessageTypes.Ids.CoprocessorHeartbeat, typeof(EmptyNotification), typeof(EmptyNotification));
    }
}
