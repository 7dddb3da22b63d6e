using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using NATS.Client.Core;
using Elladex.Nats.Models;
using Elladex.Nats.Plugins;
using Elladex.Nats.Serialization;
using Elladex.Nats.Subscriptions;
using Elladex.Nats.Utils;
using System.Threading.Channels;

namespace Elladex.Nats;

/// <summary>
/// Расширения для сервис коллекции <see cref="IServiceCollection"/>.
/// </summary>
public static class ServiceCollectionExtensions
{
	#region Regular

	/// <summary>
	/// Добавить работу с Nats Messaging плагин.
	/// </summary>
	/// <param name="services">Сервис коллекция <see cref="IServiceCollection"/>.</param>
	/// <param name="configuration">Конфигурация приложения.</param>
	public static NatsPluginsBuilder UseNatsMessaging(
		this IServiceCollection services,
		IConfiguration configuration)
	{
		// Throws ArgumentNullException when the "Nats" section is missing, so nothing gets
		// registered.
		var natsOptions = GetOptions(configuration);

		var serviceBuilder = services.UseNatsMessaging(
			natsOptions.UserName,
			natsOptions.Password,
			natsOptions.ServiceName,
			natsOptions.Host,
			natsOptions.Port);
		return new NatsPluginsBuilder(serviceBuilder);
	}

	/// <summary>
	/// Добавить работу с Nats Messaging плагин.
	/// </summary>
	/// <param name="services">Сервис коллекция <see cref="IServiceCollection"/>.</param>
	/// <param name="options">Настройки плагина Nats Messaging.</param>
	public static NatsPluginsBuilder UseNatsMessaging(
		this IServiceCollection services,
		NatsOptions options)
	{
		var serviceBuilder = services.UseNatsMessaging(
			options.UserName,
			options.Password,
			options.ServiceName,
			options.Host,
			options.Port);

		return new NatsPluginsBuilder(serviceBuilder);
	}

	/// <summary>
	/// Добавить тестового клиента Nats Messaging.
	/// </summary>
	/// <param name="services">Сервис коллекция <see cref="IServiceCollection"/>.</param>
	/// <param name="options">Настройки плагина Nats Messaging.</param>
	public static IServiceCollection UseNatsMessagingTesting(
		this IServiceCollection services,
		NatsOptions options)
	{
		// Earlier connection registrations are dropped so only the test connection is resolved,
		// including through IEnumerable of either type.
		services.RemoveAll(typeof(INatsConnection));
		services.RemoveAll(typeof(NatsConnection));

		// Same settings as the regular path, but with no argument checks. Only the connection is
		// registered: no clock, subscription manager, client or serializer.
		var opts = new NatsOpts
		{
			AuthOpts = new NatsAuthOpts
			{
				Username = options.UserName,
				Password = options.Password,
			},
			TlsOpts = new NatsTlsOpts { Mode = TlsMode.Prefer },
			Name = options.ServiceName,
			Url = $"nats://{options.Host}:{options.Port}",
			CommandTimeout = TimeSpan.FromMinutes(1),
			ConnectTimeout = TimeSpan.FromMinutes(1),
			MaxReconnectRetry = -1,
			RequestReplyMode = NatsRequestReplyMode.Direct,
			SubPendingChannelFullMode = BoundedChannelFullMode.Wait,
		};

		// One instance backs both registrations, so the concrete type and the interface resolve
		// the same connection.
		var connection = new NatsConnection(opts);

		services.AddSingleton(connection);
		services.AddSingleton<INatsConnection>(connection);

		return services;
	}

	#endregion Regular

	#region Private methods

	/// <summary>
	/// Добавить работу с Nats Messaging плагин.
	/// </summary>
	/// <param name="services">Сервис коллекция <see cref="IServiceCollection"/>.</param>
	/// <param name="userName">Имя пользователя для подключения к Nats.</param>
	/// <param name="password">Пароль для подключения к Nats.</param>
	/// <param name="serviceName">Имя клиента подключения к Nats.</param>
	/// <param name="host">Хост подключения к Nats.</param>
	/// <param name="port">Порт подключения к Nats.</param>
	private static IServiceCollection UseNatsMessaging(
		this IServiceCollection services,
		string userName,
		string password,
		string serviceName,
		string host,
		int port)
	{
		// All checks run before anything is added, so a failure leaves the collection unchanged.
		ArgumentNullHelper.ThrowIfNullOrWhiteSpace(userName);
		ArgumentNullHelper.ThrowIfNullOrWhiteSpace(password);
		ArgumentNullHelper.ThrowIfNullOrWhiteSpace(serviceName);
		ArgumentNullHelper.ThrowIfNullOrWhiteSpace(host);
		// Zero and negative ports are rejected. No upper bound is checked.
		if (port <= 0)
		{
			throw new ArgumentException("Порт должен иметь значение больше нуля", nameof(port));
		}

		var opts = new NatsOpts
		{
			AuthOpts = new NatsAuthOpts
			{
				Username = userName,
				Password = password,
			},
			TlsOpts = new NatsTlsOpts { Mode = TlsMode.Prefer },
			Name = serviceName,
			Url = $"nats://{host}:{port}",
			CommandTimeout = TimeSpan.FromMinutes(1),
			ConnectTimeout = TimeSpan.FromMinutes(1),
			MaxReconnectRetry = -1,
			RequestReplyMode = NatsRequestReplyMode.Direct,
			SubPendingChannelFullMode = BoundedChannelFullMode.Wait,
		};

		var connection = new NatsConnection(opts);

		services.AddSingleton(connection);
		services.AddSingleton<INatsConnection>(connection);

		// Plain AddSingleton, so calling this twice adds duplicate registrations.
		services.AddSingleton<IClock, Clock>()
			.AddSingleton<INssSubscriptionManager, NssSubscriptionManager>()
			.AddSingleton<INssClient, NssClient>();
		// Built once here with the service name and shared by every resolver.
		var baseMessagePreparedChunks = new BaseMessagePreparedChunks(serviceName);
		services.AddSingleton<BaseMessagePreparedChunks>(baseMessagePreparedChunks);
		services.AddSingleton<BaseMessageSerializerFactory>();

		return services;
	}

	/// <summary>
	/// Получить настройки подключения к Nats.
	/// </summary>
	/// <param name="configuration">Конфигурация приложения.</param>
	private static NatsSettingsOptions GetOptions(IConfiguration configuration)
	{
		// Get returns null when the section is absent.
		var natsOptions = configuration.GetSection(Consts.NatsSectionName)
			.Get<NatsSettingsOptions>();
		ArgumentNullHelper.ThrowIfNull(natsOptions);

		return natsOptions;
	}

	#endregion Private methods
}
