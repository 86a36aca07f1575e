// Stand-in for the Notification Services engine's assembly: only the types the plug-in and the host's part use.
using System;
using System.Collections.Specialized;

namespace Microsoft.SqlServer.NotificationServices
{
    /// <summary>
    /// What the engine calls on a delivery protocol.
    /// </summary>
    public interface IDeliveryProtocol
    {
        void Initialize(StringDictionary channelArgs, bool multicast, NotificationStatusCallback notificationStatusCallback);
        void DeliverNotification(NotificationHeaders[] notificationHeaders, String body);
        void Flush();
        void Close();
    }

    /// <summary>
    /// Receives the delivery outcome of notifications.
    /// </summary>
    public delegate void NotificationStatusCallback(NotificationStatus[] notificationStatus);

    /// <summary>
    /// One notification handed to the protocol.
    /// </summary>
    public class NotificationHeaders
    {
        public object NotificationState { get; set; }
        public StringDictionary ProtocolFields { get; set; }
    }

    /// <summary>
    /// Delivery outcome of one notification.
    /// </summary>
    public class NotificationStatus
    {
        public NotificationStatus(object notificationState, bool successfulDelivery, string failureDescription, string failureData, DateTime statusReportTimestamp)
        {
            NotificationState = notificationState;
            SuccessfulDelivery = successfulDelivery;
            FailureDescription = failureDescription;
            FailureData = failureData;
        }

        public object NotificationState { get; }
        public bool SuccessfulDelivery { get; }
        public string FailureDescription { get; }
        public string FailureData { get; }
    }
}
