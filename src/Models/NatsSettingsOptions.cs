/*
 * Connection settings for host, port, credentials and service name; string properties stay null
 * until set, despite their non-nullable types.
 */
namespace Elladex.Nats.Models;

public class NatsSettingsOptions
{
    public string Host { get; set; } = null!;
    
    public string ServiceName { get; set; } = null!;
    
    public int Port { get; set; }

    public string UserName { get; set; } = null!;

    public string Password { get; set; } = null!;
}
