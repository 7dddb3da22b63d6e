/*
 * Argument checks that throw before a message type number or a saga model is used.
 */
using Elladex.Nats.Models;
using Elladex.Nats.Utils;

namespace Elladex.Nats.Validations;

internal static class BaseMessageValidations
{
	internal static void ValidateMessageType(int messageType)
	{
		if (messageType <= 0) {
			throw new ArgumentException($"Номер сообщения должен быть больше нуля {messageType}", nameof(messageType));
		}
	}

	/// <summary>
	/// A null model throws ArgumentNullException. SagaId is checked before EventId, so only the
	/// first empty identifier is reported.
	/// </summary>
	internal static void Validate(this SagaModel request)
	{
		ArgumentNullHelper.ThrowIfNull(request);

		if (request.SagaId == Guid.Empty) {
			throw new ArgumentException("Необходимо указать идентификатор саги");
		}

		if (request.EventId == Guid.Empty) {
			throw new ArgumentException("Необходимо указать идентификатор события саги");
		}
	}
}
