using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using System.Threading.Channels;
using NATS.Client.JetStream;
using NATS.Client.JetStream.Models;
using Elladex.Nats.Models;
using Elladex.Nats.Subscriptions;

namespace Elladex.Nats.Tests;

[Collection(NatsCollection.Name)]
public sealed class JetStreamTests(NatsServerFixture fixture) : NatsTestBase(fixture)
{
    private static readonly NatsJSFetchOpts FetchOpts = new() { MaxMsgs = 10, Expires = TimeSpan.FromSeconds(1) };

    private readonly string _stream = Unique("S");
    private readonly string _subject = Unique("js.");
    private readonly ConsumerConfig _consumer = new(Unique("C")) { AckWait = TimeSpan.FromSeconds(1) };

    private async Task<IJetStreamSubscription> Subscribe()
    {
        await JetStream.CreateStreamAsync(new StreamConfig(_stream, [_subject]));
        _consumer.FilterSubject = _subject;
        return Subscriptions.SubscribeJs(_stream, _consumer, FetchOpts);
    }

    private static TaskCompletionSource<BaseMessage<T>> Listen<T>(IJetStreamSubscription subscription) where T : class
    {
        var received = new TaskCompletionSource<BaseMessage<T>>();
        subscription.AddListener<T>((message, _, _) =>
        {
            received.TrySetResult(message);
            return Task.FromResult(HandleResult.Ack);
        });
        return received;
    }

    /// <summary>
    /// Waits until the consumer has settled every message up to the stream's sequence.
    /// </summary>
    private async Task UntilSettled(ulong sequence)
    {
        for (var attempt = 0; attempt < 50; attempt++)
        {
            var info = (await JetStream.GetConsumerAsync(_stream, _consumer.Name!)).Info;
            if (info.AckFloor.StreamSeq == sequence && info.NumAckPending == 0)
            {
                return;
            }

            await Task.Delay(200);
        }

        Assert.Fail($"Сообщение {sequence} не подтверждено");
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task Published_message_reaches_the_consumer(bool gzip)
    {
        var received = Listen<Ping>(await Subscribe());
        var saga = SagaModel.New();

        await Client.PublishJetStreamAsync(_subject, new Ping("js"), saga, gzip: gzip);

        var message = await received.Task.WaitAsync(Wait);
        Assert.Equal(new Ping("js"), message.Content);
        Assert.Equal(1, message.MessageType);
        Assert.Equal(saga, message.Saga);
        Assert.Equal(gzip, message.Info.Gzip);
    }

    [Fact]
    public async Task Raw_payload_reaches_the_consumer()
    {
        var received = Listen<Pong>(await Subscribe());
        var saga = SagaModel.New();

        await Client.PublishJetStreamRawAsync(_subject, 2, saga, """{"Text":"raw"}""");

        var message = await received.Task.WaitAsync(Wait);
        Assert.Equal(new Pong("raw"), message.Content);
        Assert.Equal(2, message.MessageType);
        Assert.Equal(saga, message.Saga);
    }

    [Theory]
    [InlineData(HandleResult.Ack)]
    [InlineData(HandleResult.Terminate)]
    public async Task Handler_result_settles_the_message(HandleResult result)
    {
        var deliveries = 0;
        (await Subscribe()).AddListener<Ping>((_, _, _) =>
        {
            Interlocked.Increment(ref deliveries);
            return Task.FromResult(result);
        });

        await Client.PublishJetStreamAsync(_subject, new Ping("once"));

        await UntilSettled(1);
        await Task.Delay(_consumer.AckWait * 2);
        Assert.Equal(1, deliveries);
    }

    [Fact]
    public async Task Message_without_a_listener_is_terminated()
    {
        Listen<Ping>(await Subscribe());

        await Client.PublishJetStreamAsync(_subject, new Fail("никто"));

        await UntilSettled(1);
    }

    [Fact]
    public async Task Listener_added_later_gets_messages_already_in_the_stream()
    {
        await JetStream.CreateStreamAsync(new StreamConfig(_stream, [_subject]));
        await Client.PublishJetStreamAsync(_subject, new Ping("ждёт"));
        _consumer.FilterSubject = _subject;
        var subscription = Subscriptions.SubscribeJs(_stream, _consumer, FetchOpts);

        await Task.Delay(FetchOpts.Expires!.Value);
        var received = Listen<Ping>(subscription);

        Assert.Equal(new Ping("ждёт"), (await received.Task.WaitAsync(Wait)).Content);
    }

    [Fact]
    public async Task Consumer_is_created_again_after_its_stream_returns()
    {
        var errors = new ErrorCounter();
        Services.GetRequiredService<ILoggerFactory>().AddProvider(errors);
        var texts = Channel.CreateUnbounded<string>();
        (await Subscribe()).AddListener<Ping>(async (message, _, _) =>
        {
            await texts.Writer.WriteAsync(message.Content.Text);
            return HandleResult.Ack;
        });
        await Client.PublishJetStreamAsync(_subject, new Ping("1"));
        Assert.Equal("1", await texts.Reader.ReadAsync().AsTask().WaitAsync(Wait));

        await JetStream.DeleteStreamAsync(_stream);
        await Task.Delay(TimeSpan.FromSeconds(2));

        // One failure, then a pause rather than a retry on every pass.
        Assert.Equal(1, errors.Count);
        await JetStream.CreateStreamAsync(new StreamConfig(_stream, [_subject]));
        await Client.PublishJetStreamAsync(_subject, new Ping("2"));
        Assert.Equal("2", await texts.Reader.ReadAsync().AsTask().WaitAsync(TimeSpan.FromSeconds(40)));
    }

    /// <summary>
    /// Counts the errors the JetStream subscription logs.
    /// </summary>
    private sealed class ErrorCounter : ILoggerProvider, ILogger
    {
        public int Count;

        public ILogger CreateLogger(string categoryName) =>
            categoryName == typeof(NatsJetStreamSubscription).FullName ? this : NullLogger.Instance;

        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

        public bool IsEnabled(LogLevel logLevel) => true;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception,
            Func<TState, Exception?, string> formatter)
        {
            if (logLevel >= LogLevel.Error) Interlocked.Increment(ref Count);
        }

        public void Dispose()
        {
        }
    }
}
