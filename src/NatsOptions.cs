/*
 * Positional record grouping host, port, credentials and client name settings.
 */
namespace Elladex.Nats;

public record NatsOptions(
	string Host,
	int Port,
	string UserName,
	string Password,
	string ServiceName);
