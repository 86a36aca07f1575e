/*
 * Tests StoredProcProtocol against a local listener served by SqlServerStandIn. Deliver points the
 * Server argument at a loopback port, delivers one notification per field, and returns both the
 * served text and the statuses passed to the callback. The tests check argument validation, one
 * EXEC per notification with lowercase parameter names, and that one bad field fails the whole
 * batch.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Lime.Notifications.MyDeliveryProtocol;
using Microsoft.SqlServer.NotificationServices;
using Xunit;

public class StoredProcProtocolTests
{
    /// <summary>
    /// Splits at every '=' and keeps only the second piece, so "a=b=c" stores "b"; StringDictionary
    /// lowercases keys.
    /// </summary>
    static StringDictionary Pairs(params string[] pairs)
    {
        StringDictionary dictionary = new StringDictionary();
        foreach (string pair in pairs)
            dictionary[pair.Split('=')[0]] = pair.Split('=')[1];
        return dictionary;
    }

    /// <summary>
    /// Delivers one notification per field, body "body", to a stand-in SQL Server; returns what it printed.
    /// </summary>
    static string Deliver(out NotificationStatus[] statuses, params string[] fields)
    {
        // Port 0 lets the system pick a free port, which is read back from LocalEndpoint for the
        // Server argument.
        TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        StringWriter output = new StringWriter();
        // Serve runs on another thread, so its writes go through a synchronized writer.
        Task.Run(() => SqlServerStandIn.Serve(listener, TextWriter.Synchronized(output)));

        NotificationStatus[] reported = null;
        StoredProcProtocol protocol = new StoredProcProtocol();
        protocol.Initialize(Pairs("Server=127.0.0.1," + ((IPEndPoint)listener.LocalEndpoint).Port, "Database=Alerts", "storedProc=dbo.Alert", "AppName=Tests", "CommandTimeout=30"), false, s => reported = s);
        protocol.DeliverNotification(Array.ConvertAll(fields, f => new NotificationHeaders { NotificationState = f, ProtocolFields = Pairs(f, "Kind=alert") }), "body");
        // Read as soon as DeliverNotification returns, so the assertions rely on the callback
        // having run by then; otherwise it stays null.
        statuses = reported;
        return output.ToString();
    }

    [Fact]
    public void InitializeChecksTheChannelArguments()
    {
        StoredProcProtocol protocol = new StoredProcProtocol();
        ArgumentException tooFew = Assert.Throws<ArgumentException>(() => protocol.Initialize(Pairs("Server=s", "Database=d", "storedProc=p", "AppName=a"), false, null));
        Assert.Equal("Inadequate number of arguments supplied.", tooFew.Message);
        Assert.Throws<FormatException>(() => protocol.Initialize(Pairs("Server=s", "Database=d", "storedProc=p", "AppName=a", "CommandTimeout=abc"), false, null));
    }

    [Fact]
    public void DeliverCallsTheProcedurePerNotification()
    {
        string printed = Deliver(out NotificationStatus[] statuses, "Message=Disk full", "Message=Fan stopped");

        Assert.StartsWith("login database=Alerts app=Tests", printed);
        Assert.Contains("@message=N'Disk full'", printed);
        Assert.Contains("@message=N'Fan stopped'", printed);
        // Splitting on the marker yields one more piece than there are occurrences, so two
        // notifications give three pieces.
        Assert.Equal(2, printed.Split("EXEC dbo.Alert ").Length - 1);
        Assert.Equal(2, printed.Split("@kind=N'alert'").Length - 1);
        Assert.Equal(new object[] { "Message=Disk full", "Message=Fan stopped" }, Array.ConvertAll(statuses, s => s.NotificationState));
        Assert.All(statuses, s => Assert.True(s.SuccessfulDelivery));
    }

    [Fact]
    public void DeliverReportsAFailedBatch()
    {
        // The 129-character field name is one over the limit, and both notifications, including
        // the valid one, are expected to fail with the body as FailureData.
        Deliver(out NotificationStatus[] statuses, "Message=Disk full", new string('a', 129) + "=x");

        Assert.Equal(2, statuses.Length);
        Assert.All(statuses, s => Assert.False(s.SuccessfulDelivery));
        Assert.All(statuses, s => Assert.Contains("exceeds the limit of 128 characters", s.FailureDescription));
        Assert.All(statuses, s => Assert.Equal("body", s.FailureData));
    }
}
