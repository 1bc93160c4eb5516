/*
 * Wraps one plugin bundle for the load queue and rejects a bundle that is already loaded. Equality
 * and the hash code come from the bundle, so two items for the same bundle count as one entry.
 */
using System;

namespace CorePlugins;

internal class PluginLoadQueueItem : IEquatable<PluginLoadQueueItem>
{
    internal GMPluginBundle Bundle { get; init; }

    internal PluginLoadQueueItem(GMPluginBundle bundle)
    {
        // Only Loaded is rejected; a bundle that is Failed or waiting can be queued again.
        if (bundle.LoadState == GMPluginBundle.eLoadState.Loaded)
            throw new ArgumentException($"{bundle.Name} is already loaded!");
        
        Bundle = bundle;
    }

    public bool Equals(PluginLoadQueueItem? other)
    {
        if (other is null)
            return false;
        if (ReferenceEquals(this, other))
            return true;

        return Bundle.Equals(other.Bundle);
    }

    public override bool Equals(object? obj)
    {
        if (obj is null)
            return false;
        if (ReferenceEquals(this, obj))
            return true;
        // The exact type must match, so subclass instances never compare equal.
        if (obj.GetType() != GetType())
            return false;
        
        return Equals((PluginLoadQueueItem) obj);
    }

    public override int GetHashCode()
    {
        return Bundle.GetHashCode();
    }
}
