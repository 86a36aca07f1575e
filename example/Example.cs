/*
 * Reads name=value channel arguments from the command line and notifications from standard input,
 * one per line, each line holding semicolon-separated name=value fields. It builds one
 * NotificationHeaders per non-empty line and initializes a StoredProcProtocol with a callback that
 * prints each reported status. It then delivers all notifications in one call, before Flush and
 * Close.
 */
using System;
using System.Collections.Specialized;
using Lime.Notifications.MyDeliveryProtocol;
using Microsoft.SqlServer.NotificationServices;

/// <summary>
/// Does the engine's part: channel arguments from the command line, one notification per input line.
/// </summary>
public static class Example
{
    public static void Main(string[] args)
    {
        StringDictionary channelArgs = new StringDictionary();
        // Splitting at the first '=' only keeps any later '=' in the value, so "AppName=a=b" gives
        // "a=b"; an argument without '=' throws.
        foreach (string arg in args)
            channelArgs[arg.Split('=', 2)[0]] = arg.Split('=', 2)[1];

        string body = Console.In.ReadToEnd();
        string[] lines = body.Split('\n', StringSplitOptions.RemoveEmptyEntries);
        NotificationHeaders[] notifications = new NotificationHeaders[lines.Length];
        for (int i = 0; i < lines.Length; i++)
        {
            notifications[i] = new NotificationHeaders { NotificationState = i + 1, ProtocolFields = new StringDictionary() };
            // Trim strips the '\r' that splitting Windows line endings on '\n' alone leaves
            // behind.
            foreach (string field in lines[i].Trim().Split(';', StringSplitOptions.RemoveEmptyEntries))
                notifications[i].ProtocolFields[field.Split('=', 2)[0]] = field.Split('=', 2)[1];
        }

        StoredProcProtocol protocol = new StoredProcProtocol();
        protocol.Initialize(channelArgs, false, statuses =>
        {
            foreach (NotificationStatus status in statuses)
                Console.WriteLine("{0} {1} {2}", status.NotificationState, status.SuccessfulDelivery ? "delivered" : "failed", status.FailureDescription);
        });
        protocol.DeliverNotification(notifications, body);
        protocol.Flush();
        protocol.Close();
    }
}
