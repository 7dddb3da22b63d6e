namespace Elladex.Messaging;

/// <summary>
/// Номер типа сообщения, который класс содержимого передаёт в конверте.
/// </summary>
/// <param name="messageType">Номер типа сообщения, больше нуля.</param>
[AttributeUsage(AttributeTargets.Class, Inherited = false)]
public sealed class MessageTypeAttribute(int messageType) : Attribute
{
    /// <summary>
    /// Номер типа сообщения.
    /// </summary>
    public int MessageType { get; } = messageType;
}
