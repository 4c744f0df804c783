/*
 * Tests the channels STAFactory creates against fake OPC devices, each registered under its own
 * test's name so no two tests share a device. Each test builds a config whose primary and fallback
 * nodes name a registered device or a server that does not exist. It then waits on the channel's
 * DataReader for expected items or for the reader to complete.
 */
using System.Threading.Channels;
using Opc.Client;
using Opc.Client.Config;
using Opc.Client.Models;
using OPCAutomation;
using Xunit;

namespace Opc.Client.Tests;

public class STAFactoryTests
{
    /// <summary>
    /// The fallback node defaults to a name no test registers, so a missing primary leaves nothing
    /// to connect to.
    /// </summary>
    private static OpcConfig Config(string node, string node2 = "No.Such.Server") =>
        new OpcConfig { OPCServer = "localhost", OPCNode = node, OPCNode2 = node2, Interval = 100 };

    /// <summary>Reads until an item of the point with the value arrives.</summary>
    private static async Task<ChannelDataItem> ReadUntil(ChannelReader<ChannelDataItem> reader, string point, string value)
    {
        // Bounds the wait at ten seconds; if the item never comes, ReadAsync throws on
        // cancellation and the test fails rather than hanging.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        while (true)
        {
            var item = await reader.ReadAsync(timeout.Token);
            // Items for other points or older values are skipped, since each interval reads every
            // item again.
            if (item.PointName == point && item.Value == value) return item;
        }
    }

    [Fact]
    public async Task Reads_every_item_each_interval()
    {
        var device = OPCDevice.Register(nameof(Reads_every_item_each_interval));
        device.SetValue("A", 1);
        device.SetValue("B", "on");
        using var channel = STAFactory.Create(Config(nameof(Reads_every_item_each_interval)));

        // Point 1 carries the value set for A and point 2 the value for B; values arrive as
        // strings, so 1 is read as "1".
        await ReadUntil(channel.DataReader, "1", "1");
        await ReadUntil(channel.DataReader, "2", "on");
        device.SetValue("A", 2);
        await ReadUntil(channel.DataReader, "1", "2");
    }

    [Fact]
    public async Task Falls_back_to_the_second_node()
    {
        var device = OPCDevice.Register(nameof(Falls_back_to_the_second_node));
        device.SetValue("A", 7);
        using var channel = STAFactory.Create(Config("Missing.Server", nameof(Falls_back_to_the_second_node)));

        await ReadUntil(channel.DataReader, "1", "7");
    }

    [Fact]
    public async Task Reconnects_after_a_server_shutdown()
    {
        var device = OPCDevice.Register(nameof(Reconnects_after_a_server_shutdown));
        device.SetValue("A", 1);
        using var channel = STAFactory.Create(Config(nameof(Reconnects_after_a_server_shutdown)));
        await ReadUntil(channel.DataReader, "1", "1");

        device.ShutDown("restart");
        device.SetValue("A", 2);

        await ReadUntil(channel.DataReader, "1", "2");
        // A second connection shows the channel connected again after the shutdown.
        Assert.Equal(2, device.Connections);
    }

    [Fact]
    public async Task A_failed_start_completes_the_reader_with_its_error()
    {
        // Both nodes name missing servers, so the start fails.
        using var channel = STAFactory.Create(Config("Missing.Server"));

        var completion = channel.DataReader.Completion;
        // Racing a five-second delay turns a reader that never completes into an assertion failure
        // instead of a hang.
        Assert.Same(completion, await Task.WhenAny(completion, Task.Delay(5000)));
        Assert.True(completion.IsFaulted);
    }

    [Fact]
    public async Task Dispose_completes_the_reader()
    {
        var device = OPCDevice.Register(nameof(Dispose_completes_the_reader));
        device.SetValue("A", 1);
        var channel = STAFactory.Create(Config(nameof(Dispose_completes_the_reader)));
        await ReadUntil(channel.DataReader, "1", "1");

        channel.Dispose();
        // Drains items buffered before Dispose, since a channel reader's Completion finishes only
        // once it is empty.
        while (channel.DataReader.TryRead(out _)) { }

        var completion = channel.DataReader.Completion;
        Assert.Same(completion, await Task.WhenAny(completion, Task.Delay(5000)));
    }
}
