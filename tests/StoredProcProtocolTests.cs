using System;
using System.Collections.Specialized;
using Lime.Notifications.MyDeliveryProtocol;
using Xunit;

public class StoredProcProtocolTests
{
    static StringDictionary Channel(params string[] pairs)
    {
        StringDictionary channelArgs = new StringDictionary();
        foreach (string pair in pairs)
            channelArgs[pair.Split('=')[0]] = pair.Split('=')[1];
        return channelArgs;
    }

    [Fact]
    public void InitializeChecksTheChannelArguments()
    {
        StoredProcProtocol protocol = new StoredProcProtocol();
        ArgumentException tooFew = Assert.Throws<ArgumentException>(() => protocol.Initialize(Channel("Server=s", "Database=d", "storedProc=p", "AppName=a"), false, null));
        Assert.Equal("Inadequate number of arguments supplied.", tooFew.Message);
        Assert.Throws<FormatException>(() => protocol.Initialize(Channel("Server=s", "Database=d", "storedProc=p", "AppName=a", "CommandTimeout=abc"), false, null));
    }
}
