namespace CorePlugins;

/// <summary>
/// Pairs a newer bundle with the loaded bundle of the same name that it replaces. Items compare by
/// the new bundle, so the queue holds at most one item per new bundle.
/// </summary>
internal class PluginUpdateQueueItem : IEquatable<PluginUpdateQueueItem>
{
    internal GMPluginBundle Bundle { get; init; }
    internal GMPluginBundle OldBundle { get; init; }

    internal PluginUpdateQueueItem(GMPluginBundle bundle, GMPluginBundle oldBundle)
    {
        Bundle = bundle ?? throw new ArgumentNullException(nameof(bundle));
        OldBundle = oldBundle ?? throw new ArgumentNullException(nameof(oldBundle));
    }

    public bool Equals(PluginUpdateQueueItem? other) => other is not null && Bundle.Equals(other.Bundle);

    public override bool Equals(object? obj) => Equals(obj as PluginUpdateQueueItem);

    public override int GetHashCode() => Bundle.GetHashCode();
}
