using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using JALMENO.AdsOPC;
using JALMENO.MCP.Service.Beckhoff;
using JALMENO.MCP.Service.Beckhoff.Config;
using TwinCAT.Ads;
using Xunit;

public class OPCServiceTests
{
    /// <summary>
    /// Counter and CounterRead point at the same symbol MAIN.Counter, so a write through Counter is
    /// seen through CounterRead as well. Values has a count of 3, so it is an array item.
    /// </summary>
    private const string Items =
        "<OPCItem ItemName='Counter' OPCItemName='MAIN.Counter,INT,1' ItemType='RW'/>" +
        "<OPCItem ItemName='CounterRead' OPCItemName='MAIN.Counter,INT,1' ItemType='Read'/>" +
        "<OPCItem ItemName='Values' OPCItemName='MAIN.Values,INT,3' ItemType='RW'/>";

    /// <summary>
    /// Wraps the content in a Config root element and returns the path of a new temporary file
    /// holding it.
    /// </summary>
    private static string WriteSettings(string content)
    {
        string file = Path.GetTempFileName();
        File.WriteAllText(file, "<Config>" + content + "</Config>");
        return file;
    }

    /// <summary>
    /// UpdateRate 10 makes the poll thread check every 10 ms. The queue is concurrent because that
    /// thread enqueues dispatches while the test reads them.
    /// </summary>
    private static OPCService StartService(string netId, ConcurrentQueue<string> dispatched)
    {
        var service = new OPCService { Name = "svc" };
        service.OnStateDispatched += (name, states) => dispatched.Enqueue(name + "=" + string.Join(",", states));
        service.Initialize(WriteSettings("<OPCServer NetId='" + netId + "' UpdateRate='10'>" + Items + "</OPCServer>"));
        service.Start();
        return service;
    }

    [Fact]
    public void Settings_AreLoaded()
    {
        // NetId is the only server attribute given, so the asserted port 851 and update rate 0 are
        // defaults.
        var config = new Configuration(WriteSettings("<OPCServer NetId='1.1.1.1.1.1'>" + Items + "</OPCServer>"), "svc");

        Assert.Equal("1.1.1.1.1.1", config.NetId);
        Assert.Equal(851, config.Port);
        Assert.Equal(0, config.UpdateRate);
        Assert.Equal(new[] { "Counter", "CounterRead", "Values" }, config.Items.ConvertAll(i => i.ItemName));
        Assert.Equal(new[] { ItemType.RW, ItemType.READ, ItemType.RW }, config.Items.ConvertAll(i => i.ItemType));
        Assert.Equal(typeof(short[]), config.Items[2].OpcSymbolType);
        Assert.Equal(3, config.Items[2].OpcSymbolSize);
        Assert.Equal("MAIN.Counter", config.Items[0].OpcSymbol);
        Assert.Equal("MAIN.Counter,INT,1", config.Items[0].MarkPlcAddress);
    }

    [Fact]
    public void Start_DispatchesEveryItem_AndWrittenValuesAreReadBackAndDispatched()
    {
        var dispatched = new ConcurrentQueue<string>();
        var service = StartService("2.2.2.2.1.1", dispatched);

        // These three states must already be queued when Start returns. The array item's elements
        // are joined, so they arrive as "0,0,0".
        Assert.Equal(new[] { "Counter=0", "CounterRead=0", "Values=0,0,0" }, dispatched.ToArray());

        Assert.True(service.Write("Counter", "5"));
        Assert.True(service.Write("Values", new[] { "1", "2", "3" }));
        Assert.Equal((short)5, service.Read("Counter"));
        Assert.Equal(new short[] { 1, 2, 3 }, service.Read("Values"));
        // 6 is 3 initial dispatches plus 3 changes: Counter, CounterRead through the shared
        // symbol, and Values. The test waits up to 5 s for the poll thread.
        Assert.True(SpinWait.SpinUntil(() => dispatched.Count == 6, 5000));
        Assert.Equal(new[] { "Counter=5", "CounterRead=5", "Values=1,2,3" }, dispatched.ToArray()[3..]);

        service.Stop();
        // The int 6 is written after Stop. Waiting 50 ms, about five 10 ms poll periods, shows
        // that no further dispatch arrives.
        service.Write("Counter", 6);
        Thread.Sleep(50);
        Assert.Equal(6, dispatched.Count);
        service.Release();
    }

    [Fact]
    public void Write_OnReadItem_ReturnsFalseAndChangesNothing()
    {
        var service = StartService("3.3.3.3.1.1", new ConcurrentQueue<string>());

        Assert.False(service.Write("CounterRead", 7));
        // Counter is read because it shares the symbol with CounterRead, so 0 shows that nothing
        // was written.
        Assert.Equal((short)0, service.Read("Counter"));
        service.Release();
    }

    [Fact]
    public void Read_OfUnknownItem_FailsWithServiceMessage()
    {
        var service = StartService("4.4.4.4.1.1", new ConcurrentQueue<string>());

        var ex = Assert.Throws<Exception>(() => service.Read("Missing"));
        Assert.Equal("【svc】未能找到名称为'Missing'的OPC项", ex.Message);
        service.Release();
    }

    [Fact]
    public void MultibleVars_AreWrittenAndReadBackInOrder()
    {
        var service = StartService("5.5.5.5.1.1", new ConcurrentQueue<string>());
        var values = new Dictionary<string, object> { { "Counter", 9 }, { "CounterRead", 1 }, { "Values", new[] { "4", "5", "6" } } };

        // The result is false because CounterRead is a READ item, yet Counter and Values are still
        // written, as the read-back shows. Results come back in the order requested.
        Assert.False(service.WriteMultibleVars(values));
        Assert.Equal(new object[] { new short[] { 4, 5, 6 }, (short)9, (short)9 }, service.ReadMultibleVars(new[] { "Values", "Counter", "CounterRead" }));
        service.Release();
    }

    /// <summary>
    /// A count above 1 gives an array type, as in "A,b,2" giving byte[]. For strings the number is
    /// a size and still gives string.
    /// </summary>
    [Theory]
    [InlineData("A,X,1", typeof(bool), AdsDatatypeId.ADST_BIT)]
    [InlineData("A,b,2", typeof(byte[]), AdsDatatypeId.ADST_INT8)]
    [InlineData("A,INT,1", typeof(short), AdsDatatypeId.ADST_INT16)]
    [InlineData("A,DINT,2", typeof(int[]), AdsDatatypeId.ADST_INT32)]
    [InlineData("A,W,1", typeof(ushort), AdsDatatypeId.ADST_UINT16)]
    [InlineData("A,DW,2", typeof(uint[]), AdsDatatypeId.ADST_UINT32)]
    [InlineData("A,BD,1", typeof(long), AdsDatatypeId.ADST_INT64)]
    [InlineData("A,BW,2", typeof(ulong[]), AdsDatatypeId.ADST_UINT64)]
    [InlineData("A,R,1", typeof(float), AdsDatatypeId.ADST_REAL32)]
    [InlineData("A,LR,2", typeof(double[]), AdsDatatypeId.ADST_REAL64)]
    [InlineData("A,S,80", typeof(string), AdsDatatypeId.ADST_STRING)]
    [InlineData("A,WS,80", typeof(string), AdsDatatypeId.ADST_WSTRING)]
    public void AddressParser_MapsTypeCodes(string address, Type type, AdsDatatypeId typeId)
    {
        var item = AddressParser.Parse(address, string.Empty);

        Assert.Equal(type, item.OpcSymbolType);
        Assert.Equal(typeId, item.OpcSymbolTypeId);
    }

    [Theory]
    [InlineData("A,INT", "配置信息不正确，格式必须为")]
    [InlineData("A,INT,0", "数据长度必须大于0，当前长度=0")]
    [InlineData("A,FOO,1", "无效数据类型:FOO")]
    [InlineData("A,STRUCT,1", "必须配置StructType字段")]
    public void AddressParser_RejectsBadAddresses(string address, string message)
    {
        // Contains is used because each message carries more text around the expected part.
        var ex = Assert.Throws<Exception>(() => AddressParser.Parse(address, string.Empty));
        Assert.Contains(message, ex.Message);
    }

    [Theory]
    [InlineData("", "找不到关于OPCServer的信息")]
    [InlineData("<OPCServer NetId='1.1.1.1.1.1'/>", "找不到关于OPCItem的信息")]
    public void Configuration_RequiresServerAndItems(string content, string message)
    {
        var ex = Assert.Throws<Exception>(() => new Configuration(WriteSettings(content), "svc"));
        Assert.Equal("svc在配置文件中" + message, ex.Message);
    }

    [Fact]
    public void Initialize_WrapsFailureInServiceMessage()
    {
        var service = new OPCService { Name = "svc" };

        var ex = Assert.Throws<Exception>(() => service.Initialize(WriteSettings("")));
        // The Configuration message is kept whole, with the service name in brackets put in front
        // of it.
        Assert.Equal("【svc】初始化Service失败,svc在配置文件中找不到关于OPCServer的信息", ex.Message);
    }
}
