using System;
using System.Collections.Generic;
using Sellevan.Notifications.Engine.Delivery;
using Sellevan.Notifications.Engine.Inbox;
using Sellevan.Notifications.Engine.Settings;

namespace Sellevan.Notifications.Engine.Api
{
    /// <summary>The host side of the driver.</summary>
    public interface IApiHost
    {
        string DriverVersion { get; }
        bool Licensed { get; }
        string StandbyReason { get; }
        NotificationSettings Settings { get; }
        string InstancePath { get; }
        string ProcessorAddress { get; }

        CommissioningStatus GetStatus();
        IReadOnlyList<EventLogEntry> GetEventLog();

        TileSettings GetTileSettings();
        TileSettings SetTileSettings(TileSettings settings);

        NotificationSettings GetConfig();
        /// <summary>
        /// Returns a list of problems. An empty list means the config was saved.
        /// </summary>
        IList<string> SaveConfig(NotificationSettings settings);

        TestSendResult TestSend(TestSendRequest request);

        /// <summary>
        /// Hands over a plan already accepted by SendRoute, together with the name used for the log
        /// and the inbox.
        /// </summary>
        SendAnswer Accept(DeliveryPlan plan, string what);
        SendLogView GetSendLog();

        InboxView GetInbox();
        /// <summary>Marks one message read, or all of them when id is null. Returns how many changed.</summary>
        int MarkRead(int? id);
        /// <summary>Clears one message, unless it is protected and the code is wrong.</summary>
        ClearOutcome ClearMessage(int id, string code);
        /// <summary>Clears everything left in the inbox; returns how many went.</summary>
        int ClearAll();
        /// <summary>Makes a new token for the send API and returns it.</summary>
        string NewSendToken();

        /// <summary>
        /// Adds one line to the driver's event log.
        /// </summary>
        void Note(string line);
    }

    /// <summary>The JSON round trip the driver uses.</summary>
    public interface IJsonCodec
    {
        string Serialize(object value);
        object Deserialize(string json, Type type);
    }
}
