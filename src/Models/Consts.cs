/*
 * Internal constants: the "Nats" configuration section name and reserved values used for error
 * messages.
 */
namespace Elladex.Nats.Models;

internal static class Consts
{
    internal const string NatsSectionName = "Nats";

    /// <summary>
    /// int.MaxValue - 1 equals 2147483646.
    /// </summary>
    internal static int ErrorMessageType { get; } = int.MaxValue - 1;

    /// <summary>
    /// Every access returns this same saga instance built from fixed GUIDs.
    /// </summary>
    internal static SagaModel ErrorSaga { get; } = new(
        new Guid("FFFFFFFF-FFFF-FFFF-FFFF-FFFFFFFFFFFF"),
        new Guid("FFFFFFFF-FFFF-FFFF-FFFF-FFFFFFFFFFFE"),
        new Guid("FFFFFFFF-FFFF-FFFF-FFFF-FFFFFFFFFFFD"));
}
