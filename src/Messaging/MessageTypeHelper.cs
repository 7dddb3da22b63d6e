using System.Reflection;

namespace Elladex.Messaging;

/// <summary>
/// Чтение номера типа сообщения из <see cref="MessageTypeAttribute"/>.
/// </summary>
public static class MessageTypeHelper
{
    /// <summary>
    /// Returns the number declared by <see cref="MessageTypeAttribute"/> on T, or 0 when T has none.
    /// </summary>
    /// <typeparam name="T">Тип содержимого сообщения.</typeparam>
    public static int GetMessageType<T>() where T : class
    {
        return typeof(T).GetCustomAttribute<MessageTypeAttribute>()?.MessageType ?? 0;
    }
}
