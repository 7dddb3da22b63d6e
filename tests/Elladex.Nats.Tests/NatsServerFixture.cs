using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Microsoft.Extensions.DependencyInjection;
using NATS.Client.Core;
using NATS.Client.JetStream;
using Elladex.Nats.Subscriptions;

namespace Elladex.Nats.Tests;

/// <summary>
/// Starts one nats-server with JetStream on 127.0.0.1 on a free port, with a user, a password and
/// a temporary store folder, and stops it when the tests end.
/// </summary>
public sealed class NatsServerFixture : IDisposable
{
    private readonly Process _server;
    private readonly string _storeDir = Directory.CreateTempSubdirectory("elladex-nats-").FullName;

    public NatsServerFixture()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();

        Options = new NatsOptions("127.0.0.1", port, "tester", "secret", "tests");
        _server = Process.Start(new ProcessStartInfo("nats-server",
            $"-js -a 127.0.0.1 -p {port} --user tester --pass secret -sd {_storeDir}")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        })!;
        _server.BeginOutputReadLine();
        _server.BeginErrorReadLine();

        for (var attempt = 0; ; attempt++)
        {
            try
            {
                using var client = new TcpClient("127.0.0.1", port);
                break;
            }
            catch (SocketException) when (attempt < 100 && !_server.HasExited)
            {
                Thread.Sleep(100);
            }
        }
    }

    public NatsOptions Options { get; }

    /// <summary>
    /// The services as a caller registers them, each test with its own connection.
    /// </summary>
    public ServiceProvider CreateServices()
    {
        var services = new ServiceCollection().AddLogging();
        services.UseNatsMessaging(Options);
        return services.BuildServiceProvider();
    }

    public void Dispose()
    {
        _server.Kill();
        _server.WaitForExit();
        Directory.Delete(_storeDir, true);
    }
}

[CollectionDefinition(Name)]
public sealed class NatsCollection : ICollectionFixture<NatsServerFixture>
{
    public const string Name = "nats-server";
}

/// <summary>
/// What each test resolves the way a caller does.
/// </summary>
public abstract class NatsTestBase(NatsServerFixture fixture)
{
    protected static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);

    protected readonly ServiceProvider Services = fixture.CreateServices();

    protected INssClient Client => Services.GetRequiredService<INssClient>();

    protected INssSubscriptionManager Subscriptions => Services.GetRequiredService<INssSubscriptionManager>();

    protected NatsJSContext JetStream => new(Services.GetRequiredService<INatsConnection>());

    protected static string Unique(string prefix) => $"{prefix}{Guid.NewGuid():N}";

    /// <summary>
    /// A subject subscription starts in the background, so the first sends may find no one yet:
    /// send again until the receiver has its answer.
    /// </summary>
    protected static async Task<T> UntilReceived<T>(Func<Task> send, TaskCompletionSource<T> received)
    {
        for (var attempt = 0; attempt < 50 && !received.Task.IsCompleted; attempt++)
        {
            await send();
            await Task.WhenAny(received.Task, Task.Delay(200));
        }

        return await received.Task.WaitAsync(Wait);
    }

    /// <summary>
    /// Same for requests: a request sent before the responder is subscribed has no responders.
    /// </summary>
    protected static async Task<T> UntilAnswered<T>(Func<Task<T>> request)
    {
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                return await request();
            }
            catch (NatsNoRespondersException) when (attempt < 50)
            {
                await Task.Delay(200);
            }
        }
    }
}
