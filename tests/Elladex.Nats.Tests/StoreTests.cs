/*
 * Integration tests run against a NATS server and cover key-value buckets and object stores
 * through the shared Client and Subscriptions helpers. Each test first creates its own bucket
 * directly with the JetStream key-value or object context, then writes through Client. Watchers
 * report what they receive by completing TaskCompletionSource objects, and each assertion awaits
 * one of them with the Wait timeout, so a missed delivery fails the test instead of hanging it.
 */
using System.Security.Cryptography;
using System.Text.Json;
using NATS.Client.KeyValueStore;
using NATS.Client.ObjectStore;
using NATS.Client.ObjectStore.Models;
using Elladex.Nats.Exceptions;

namespace Elladex.Nats.Tests;

/// <summary>
/// xUnit puts tests that share this collection on one fixture and does not run them in parallel
/// with each other.
/// </summary>
[Collection(NatsCollection.Name)]
public sealed class KeyValueTests(NatsServerFixture fixture) : NatsTestBase(fixture)
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own bucket name and sees no
    /// keys left by another test.
    /// </summary>
    private readonly string _bucket = Unique("kv");

    private async Task CreateBucket() => await new NatsKVContext(JetStream).CreateStoreAsync(_bucket);

    [Fact]
    public async Task Watchers_see_written_values()
    {
        await CreateBucket();
        // Callbacks use TrySetResult so a second delivery of the same key is ignored instead of
        // throwing.
        var json = new TaskCompletionSource<Ping>();
        var text = new TaskCompletionSource<string>();
        var own = new TaskCompletionSource<Ping>();
        var subscription = Subscriptions.SubscribeJsKv(_bucket, new NatsKVWatchOpts())
            .AddWatcher<Ping>("Ping", (value, _, _) => Task.FromResult(json.TrySetResult(value)))
            .AddWatcher<string>("text", (value, _, _) => Task.FromResult(text.TrySetResult(value)))
            .AddWatcher<Ping>("own", (value, _, _) => Task.FromResult(own.TrySetResult(value)), new JsonSerializerOptions());

        await Client.PublishKeyValueAsync(_bucket, "Ping", new Ping("значение"), default);
        // A string value is expected back unchanged by the string watcher, not as quoted JSON.
        await Client.PublishKeyValueAsync(_bucket, "text", "просто текст", default);
        await Client.PublishKeyValueAsync(_bucket, "own", """{"Text":"свои настройки"}""", default);

        Assert.Equal(new Ping("значение"), await json.Task.WaitAsync(Wait));
        Assert.Equal("просто текст", await text.Task.WaitAsync(Wait));
        Assert.Equal(new Ping("свои настройки"), await own.Task.WaitAsync(Wait));
        // Registering "ping" after "Ping" must throw, so the test expects watcher keys to clash
        // regardless of case.
        Assert.Throws<DuplicateWatcherException>(() =>
            subscription.AddWatcher<Ping>("ping", (_, _, _) => Task.CompletedTask));
    }

    [Fact]
    public async Task Values_are_read_back_and_deleted()
    {
        await CreateBucket();

        await Client.PublishKeyValueAsync(_bucket, "one", new Ping("1"), default);
        // Writes two keys in one call; with "one" above, the bucket then holds three values.
        await Client.PublishKeyValuesAsync(_bucket, new Dictionary<string, Ping> { ["two"] = new("2"), ["three"] = new("3") }, default);

        Assert.Equal(new Ping("1"), await Client.GetValueAsync<Ping>(_bucket, "one"));
        Assert.Null(await Client.GetValueAsync<Ping>(_bucket, "missing"));
        var all = await Client.GetValuesAsync<Ping>(_bucket).ToListAsync();
        // Values are sorted before the comparison because the test does not rely on the order
        // GetValuesAsync returns.
        Assert.Equal(["1", "2", "3"], all.Select(value => value.Text).Order());

        await Client.DeleteKeyValueAsync(_bucket, "one", default);
        await Client.PublishKeyValueAsync(_bucket, "text", "plain", default);

        // After the delete, reading the key returns null just as for a key that was never written.
        Assert.Null(await Client.GetValueAsync<Ping>(_bucket, "one"));
        Assert.Equal("plain", await Client.GetValueAsync<string>(_bucket, "text"));
    }
}

[Collection(NatsCollection.Name)]
public sealed class ObjectStoreTests(NatsServerFixture fixture) : NatsTestBase(fixture)
{
    private readonly string _bucket = Unique("obj");

    private async Task<INatsObjStore> CreateBucket() => await new NatsObjContext(JetStream).CreateObjectStoreAsync(_bucket);

    [Fact]
    public async Task Watchers_see_objects_metadata_and_links()
    {
        var store = await CreateBucket();
        var data = new TaskCompletionSource<Ping>();
        var meta = new TaskCompletionSource<ObjectMetadata>();
        var link = new TaskCompletionSource<NatsObjLink>();
        var own = new TaskCompletionSource<Ping>();
        Subscriptions.SubscribeObjectStore(_bucket, new NatsObjWatchOpts())
            .AddWatcher<Ping>("report", (_, value, _, _) => Task.FromResult(data.TrySetResult(value)))
            .AddWatcher<Ping>("own", (_, value, _, _) => Task.FromResult(own.TrySetResult(value)), new JsonSerializerOptions())
            .AddMetadataWatcher("report", (value, _, _) => Task.FromResult(meta.TrySetResult(value)))
            .AddLinkWatcher("alias", (_, value, _, _) => Task.FromResult(link.TrySetResult(value!)));

        await Client.PutObjectAsync(_bucket, "report", new Ping("отчёт"), default, new() { ["author"] = "tests" });
        await store.AddLinkAsync("alias", "report");
        await Client.PutObjectAsync(_bucket, "own", """{"Text":"свои настройки"}""", default);

        Assert.Equal(new Ping("отчёт"), await data.Task.WaitAsync(Wait));
        Assert.Equal("tests", (await meta.Task.WaitAsync(Wait)).Metadata!["author"]);
        var target = await link.Task.WaitAsync(Wait);
        Assert.Equal((_bucket, "report"), (target.Bucket, target.Name));
        Assert.Equal(new Ping("свои настройки"), await own.Task.WaitAsync(Wait));
    }

    [Fact]
    public async Task Objects_are_read_back_and_deleted()
    {
        await CreateBucket();
        // 300,000 random bytes give content large enough that the byte-for-byte comparison below
        // checks the whole stream round trip.
        var bytes = RandomNumberGenerator.GetBytes(300_000);

        await Client.PutObjectFromStreamAsync(_bucket, "blob", new MemoryStream(bytes), default);
        await Client.PutObjectAsync(_bucket, "report", new Ping("отчёт"), default);
        var output = new MemoryStream();
        await Client.GetObjectToStreamAsync(_bucket, "blob", output, default, leaveOpen: true);

        Assert.Equal(bytes, output.ToArray());
        Assert.Equal(new Ping("отчёт"), await Client.GetObjectAsync<Ping>(_bucket, "report", default));
        Assert.Null(await Client.GetObjectAsync<Ping>(_bucket, "missing", default));
        // Size is cast to int for the comparison; 300,000 fits easily.
        Assert.Equal(bytes.Length, (int)(await Client.GetObjectInfoAsync(_bucket, "blob", default))!.Size);

        await Client.DeleteObjectAsync(_bucket, "blob", default);

        Assert.Null(await Client.GetObjectInfoAsync(_bucket, "blob", default));
        // A deleted object is hidden from plain info lookups but still shows up, flagged Deleted,
        // when showDeleted is true.
        Assert.True((await Client.GetObjectInfoAsync(_bucket, "blob", default, showDeleted: true))!.Deleted);
    }
}
