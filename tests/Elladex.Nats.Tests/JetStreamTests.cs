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
}
