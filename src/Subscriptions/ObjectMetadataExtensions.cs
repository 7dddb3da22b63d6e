using NATS.Client.ObjectStore.Models;

namespace Elladex.Nats.Subscriptions;

/// <summary>
/// Расширения для метаданных объекта в Object Store.
/// </summary>
public static class ObjectMetadataExtensions
{
    /// <summary>
    /// A missing Options counts as not a link.
    /// </summary>
    public static bool IsLink(this ObjectMetadata meta) => meta.Options?.Link != null;
    /// <summary>
    /// A null or empty collection gives false.
    /// </summary>
    public static bool HasMetadata(this ObjectMetadata meta) => meta.Metadata?.Count > 0;
    public static bool HasHeaders(this ObjectMetadata meta) => meta.Headers?.Count > 0;
}
