using System.Buffers;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using NATS.Client.Core;
using Elladex.Messaging;
using Elladex.Nats.Exceptions;
using Elladex.Nats.Models;
using Elladex.Nats.Serialization;

namespace Elladex.Nats.Tests;

[MessageType(1)]
public sealed record Ping(string Text);

[MessageType(2)]
public sealed record Pong(string Text);

[MessageType(3)]
public sealed record Fail(string Text);

public sealed record Untyped(string Text);

[Collection(NatsCollection.Name)]
public sealed class RegistrationTests(NatsServerFixture fixture)
{
    private Dictionary<string, string?> Section() => new()
    {
        ["Nats:Host"] = fixture.Options.Host,
        ["Nats:Port"] = fixture.Options.Port.ToString(),
        ["Nats:UserName"] = fixture.Options.UserName,
        ["Nats:Password"] = fixture.Options.Password,
        ["Nats:ServiceName"] = fixture.Options.ServiceName,
    };

    private static IServiceCollection Register(Dictionary<string, string?> values)
    {
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(values).Build();
        var services = new ServiceCollection().AddLogging();
        services.UseNatsMessaging(configuration);
        return services;
    }

    [Fact]
    public async Task Configuration_section_registers_a_working_client()
    {
        await using var services = Register(Section()).BuildServiceProvider();
        var connection = services.GetRequiredService<INatsConnection>();

        await connection.ConnectAsync();

        Assert.Equal(NatsConnectionState.Open, connection.ConnectionState);
        Assert.NotNull(services.GetRequiredService<INssClient>());
    }

    [Theory]
    [InlineData(null, null, typeof(ArgumentNullException))]
    [InlineData("Nats:UserName", " ", typeof(ArgumentNullException))]
    [InlineData("Nats:Port", "0", typeof(ArgumentException))]
    public void Configuration_is_rejected(string? key, string? value, Type expected)
    {
        // Without a key the "Nats" section is missing altogether.
        var values = key is null ? new() { ["Other:Host"] = "localhost" } : Section();
        if (key is not null)
        {
            values[key] = value;
        }

        Assert.IsType(expected, Record.Exception(() => Register(values)));
    }

    [Fact]
    public async Task Testing_registration_replaces_the_connection()
    {
        var services = new ServiceCollection().AddLogging();
        services.UseNatsMessaging(fixture.Options with { Port = 1 });
        services.UseNatsMessagingTesting(fixture.Options);
        await using var provider = services.BuildServiceProvider();

        var connection = Assert.Single(provider.GetServices<INatsConnection>());
        Assert.Same(provider.GetRequiredService<NatsConnection>(), connection);
        await connection.ConnectAsync();
        Assert.Equal(NatsConnectionState.Open, connection.ConnectionState);
    }
}

[Collection(NatsCollection.Name)]
public sealed class MessagingTests(NatsServerFixture fixture) : NatsTestBase(fixture)
{
    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task Published_message_reaches_the_listener(bool gzip)
    {
        var subject = Unique("ping.");
        var saga = SagaModel.New();
        var received = new TaskCompletionSource<BaseMessage<Ping>>();
        Subscriptions.Subscribe(subject).AddListener<Ping>((message, context, _, _) =>
        {
            Assert.Equal(subject, context.Subject);
            received.TrySetResult(message);
            return Task.CompletedTask;
        });

        var message = await UntilReceived(() => Client.PublishAsync(subject, new Ping("привет"), saga, gzip: gzip), received);

        Assert.Equal(new Ping("привет"), message.Content);
        Assert.Equal(1, message.MessageType);
        Assert.Equal(saga, message.Saga);
        Assert.Equal(gzip, message.Info.Gzip);
        Assert.StartsWith("tests_", message.Info.ClientId);
    }

    [Fact]
    public async Task Responders_answer_requests_in_both_forms()
    {
        var subject = Unique("rpc.");
        var ownSaga = SagaModel.New();
        Subscriptions.Subscribe(subject)
            .AddResponder<Ping, Pong>((message, _, _, _) => Task.FromResult(new Pong(message.Content.Text + "!")))
            .AddResponder<Pong, Ping>((message, _, _, _) =>
                Task.FromResult(new BaseResponseSlim<Ping>(7, ownSaga, new Ping(message.Content.Text), Gzip: true)));
        var saga = SagaModel.New();

        var plain = await UntilAnswered(() => Client.RequestReplyAsync<Ping, Pong>(subject, new Ping("a"), saga, default));
        var complete = await Client.RequestReplyAsync<Pong, Ping>(subject, new Pong("b"), default);

        Assert.Equal(new Pong("a!"), plain.Content);
        Assert.Equal(1, plain.MessageType);
        Assert.Equal(saga.SagaId, plain.Saga.SagaId);
        Assert.Equal(saga.EventId, plain.Saga.PreviousEventId);
        Assert.Null(plain.Error);
        Assert.Equal(new Ping("b"), complete.Content);
        Assert.Equal(7, complete.MessageType);
        Assert.Equal(ownSaga, complete.Saga);
        Assert.True(complete.Info.Gzip);
    }

    [Fact]
    public async Task Failures_come_back_in_the_error()
    {
        var subject = Unique("rpc.");
        Subscriptions.Subscribe(subject)
            .AddResponder<Fail, Pong>((_, _, _, _) => Task.FromException<Pong>(new InvalidOperationException("сломано")));

        var failed = await UntilAnswered(() => Client.RequestReplyAsync<Fail, Pong>(subject, new Fail("x"), default));
        var unhandled = await Client.RequestReplyAsync<Ping, Pong>(subject, new Ping("x"), default);

        Assert.Null(failed.Content);
        Assert.Equal(new BaseError("сломано", "Technical"), failed.Error);
        Assert.Null(unhandled.Content);
        Assert.Equal("Нет обработчика для сообщения 1", unhandled.Error.Message);
    }

    [Fact]
    public async Task Unsubscribe_stops_the_subscription()
    {
        var subject = Unique("rpc.");
        Subscriptions.Subscribe(subject).AddResponder<Ping, Pong>((_, _, _, _) => Task.FromResult(new Pong("ok")));
        await UntilAnswered(() => Client.RequestReplyAsync<Ping, Pong>(subject, new Ping("x"), default));

        Subscriptions.Unsubscribe(subject);

        await Assert.ThrowsAsync<NatsNoRespondersException>(() =>
            Client.RequestReplyAsync<Ping, Pong>(subject, new Ping("x"), default));
        Assert.Throws<SubscriptionNotFoundException>(() => Subscriptions.Unsubscribe(subject));
    }

    [Fact]
    public async Task Content_without_a_message_type_is_rejected()
    {
        Assert.Equal(0, MessageTypeHelper.GetMessageType<Untyped>());
        await Assert.ThrowsAsync<ArgumentException>(() => Client.PublishAsync("any", new Untyped("x")));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void Envelope_round_trip(bool gzip)
    {
        var factory = Services.GetRequiredService<BaseMessageSerializerFactory>();
        var serializer = factory.GetOrCreate<Ping>(null!);
        var saga = SagaModel.New().Next();
        var buffer = new ArrayBufferWriter<byte>();

        serializer.Serialize(buffer, new BaseMessageSlim<Ping>(1, saga, DateTimeOffset.Now, new Ping("текст"), gzip,
            new BaseError("e", "t")));
        var message = buffer.WrittenSpan.ToArray().Deserialize<Ping>(factory, null!);
        var response = ((INatsDeserialize<BaseResponse<Ping>>)serializer).Deserialize(new ReadOnlySequence<byte>(buffer.WrittenMemory));

        Assert.Equal(1, BaseMessageSerializer.GetMessageType(buffer.WrittenSpan.ToArray()));
        Assert.Equal(new Ping("текст"), message.Content);
        Assert.Equal(saga, message.Saga);
        Assert.Equal(gzip, message.Info.Gzip);
        Assert.Equal(new BaseError("e", "t"), response.Error);
        Assert.Equal(new Ping("текст"), response.Content);
    }
}
