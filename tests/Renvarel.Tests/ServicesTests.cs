/*
 * Checks the messaging and hosting services: mail and channel messages are read back from the
 * RabbitMQ broker named rabbitmq, hosted probes record their start, stop, end and dispose calls in
 * one static list, Channels.Split and Merge are traced on small integer streams, and reglament
 * checks are tried with their default and a replaced Scope.
 */
using System.Text;
using System.Threading.Channels;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Newtonsoft.Json.Linq;
using RabbitMQ.Client;
using Renvarel.Common;
using Renvarel.Context;
using Renvarel.Reglaments;
using Renvarel.Services;
using Xunit;

namespace Renvarel.Tests;

public partial class CoreDbTests
{
    /// <summary>Reads one message back from the RabbitMQ of .ci/run.</summary>
    private static BasicGetResult Receive(string queue)
    {
        using var connection = new ConnectionFactory { HostName = "rabbitmq" }.CreateConnection();
        using var channel = connection.CreateModel();
        // autoAck true takes the message off the queue as it is read, so each call consumes one
        // message.
        return channel.BasicGet(queue, true);
    }

    private static void Purge(string queue)
    {
        using var connection = new ConnectionFactory { HostName = "rabbitmq" }.CreateConnection();
        using var channel = connection.CreateModel();
        // Declaring the queue first, non-durable, non-exclusive and not auto-deleted, lets the
        // purge run even before anything has created it; purging drops messages left by earlier
        // runs.
        channel.QueueDeclare(queue, false, false, false, null);
        channel.QueuePurge(queue);
    }

    [Fact]
    public async Task MailAndChannelMessagesReachTheirQueues()
    {
        var (scope, db, _) = core.Scope();
        using var _s = scope;
        Purge("Mail.Send");
        Purge("renvarel.test");
        Purge("renvarel.raw");

        // MailService posts to the Mail.Send queue as JSON carrying subject, body, link, the
        // mail.html template and the recipients.
        await new MailService().SendMailAsync(new[] { new MOL { MOL_ID = 1, NAME = "to" } }, "subject", "body", "/link");
        var mail = JObject.Parse(Encoding.UTF8.GetString(Receive("Mail.Send").Body.ToArray()));
        Assert.Equal(("subject", "body", "/link", "mail.html", "to"),
            ((string)mail["Subject"], (string)mail["Body"], (string)mail["Link"], (string)mail["TemplateFilename"], (string)mail["ToUsers"][0]["NAME"]));

        var channel = new RmqChannel(db);
        channel.Publish("renvarel.test", new RmqMessage { UID = 7, Command = "run", QueueId = Guid.Empty });
        var message = JObject.Parse(Encoding.UTF8.GetString(Receive("renvarel.test").Body.ToArray()));
        Assert.Equal((7, "run"), ((int)message["UID"], (string)message["Command"]));

        // Raw publishing sends the bytes as they are, with the given headers attached.
        channel.Publish("renvarel.raw", new byte[] { 1, 2 }, new Dictionary<string, object> { ["kind"] = "raw" });
        var raw = Receive("renvarel.raw");
        Assert.Equal(new byte[] { 1, 2 }, raw.Body.ToArray());
        // The client hands string header values back as byte arrays, so the header is decoded
        // before comparing.
        Assert.Equal("raw", Encoding.UTF8.GetString((byte[])raw.BasicProperties.Headers["kind"]));
    }

    public class HostedProbe : IBaseService
    {
        /// <summary>
        /// Static and shared by both probes, so a test must clear it before use; GetType().Name
        /// lets ScopedProbe log under its own name.
        /// </summary>
        public static readonly List<string> Calls = new();

        public Task StartAsync(CancellationToken stoppingToken)
        {
            Calls.Add($"{GetType().Name} start");
            // The service takes a moment to finish once it is told to stop.
            return Task.Delay(Timeout.Infinite, stoppingToken).ContinueWith(_ =>
            {
                // Reached only after stoppingToken is cancelled: the infinite delay then ends
                // cancelled, and ContinueWith with default options still runs.
                Thread.Sleep(200);
                Calls.Add($"{GetType().Name} end");
            });
        }

        public Task StopAsync(CancellationToken stoppingToken)
        {
            Calls.Add($"{GetType().Name} stop");
            return Task.CompletedTask;
        }

        public void Dispose() => Calls.Add($"{GetType().Name} dispose");
    }

    public class ScopedProbe : HostedProbe
    {
    }

    [Fact]
    public async Task HostedServicesStartAndStopWithTheHost()
    {
        // Clearing the shared list keeps calls from other tests out.
        HostedProbe.Calls.Clear();
        using var host = new HostBuilder().ConfigureServices(services => services
            .AddBaseHostedService<HostedProbe>()
            .AddScopedHostedService<ScopedProbe>()).Build();

        await host.StartAsync();
        // Start follows registration order.
        Assert.Equal(new[] { "HostedProbe start", "ScopedProbe start" }, HostedProbe.Calls);
        // No HostedProbe dispose is expected yet: the host is disposed only when the using
        // declaration ends, after the assertion below.
        await host.StopAsync();

        // Stop waits for each service to end; the scoped service ends with its own scope, the
        // singleton with the host.
        Assert.Equal(new[] { "HostedProbe start", "ScopedProbe start", "ScopedProbe stop", "ScopedProbe end", "ScopedProbe dispose",
            "HostedProbe stop", "HostedProbe end" }, HostedProbe.Calls);
    }

    [Fact]
    public async Task ChannelsSplitRoundRobinAndMerge()
    {
        var source = Channel.CreateUnbounded<int>();
        foreach (var i in Enumerable.Range(1, 7))
            source.Writer.TryWrite(i);
        source.Writer.Complete();

        // Split hands items out in turn: with 3 parts, items 1 to 7 go to parts 1, 2, 3, 1, 2, 3,
        // 1.
        var parts = Channels.Split(source.Reader, 3);
        var read = new List<List<int>>();
        foreach (var part in parts)
            read.Add(await part.ReadAllAsync().ToListAsync());
        Assert.Equal(new[] { new[] { 1, 4, 7 }, new[] { 2, 5 }, new[] { 3, 6 } }, read.Select(x => x.ToArray()));

        var again = Channel.CreateUnbounded<int>();
        foreach (var i in Enumerable.Range(1, 7))
            again.Writer.TryWrite(i);
        again.Writer.Complete();
        var merged = await Channels.Merge(Channels.Split(again.Reader, 3)).ReadAllAsync().ToListAsync();
        // The merged items are compared after sorting, so only the set of items is checked, not
        // their order.
        Assert.Equal(Enumerable.Range(1, 7), merged.Order());

        // A failed source ends the split and merged readers with its error.
        var failing = Channel.CreateUnbounded<int>();
        failing.Writer.TryWrite(1);
        failing.Writer.Complete(new InvalidOperationException("source failed"));
        // WaitAsync caps the wait at ten seconds, so a reader that never completes fails the test
        // instead of hanging.
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            Channels.Merge(Channels.Split(failing.Reader, 2)).ReadAllAsync().ToListAsync().AsTask().WaitAsync(TimeSpan.FromSeconds(10)));
        Assert.Equal("source failed", error.Message);
    }

    [Fact]
    public void ReglamentsDenyAllowAndInvokeAReplacedScope()
    {
        // Roles deny by default and actions allow; setting Scope replaces the check, here allowing
        // only values above 3.
        Assert.False(new ReglamentRole().Invoke());
        Assert.False(new ReglamentRole<int>().Invoke(5));
        Assert.True(new ReglamentAction<int>().Invoke(5));
        var limited = new ReglamentAction<int> { Scope = x => x > 3 };
        Assert.True(limited.Invoke(5));
        Assert.False(limited.Invoke(2));
    }
}
