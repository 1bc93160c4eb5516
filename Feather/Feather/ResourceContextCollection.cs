using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using SolbeTec.Resources;
using DalroMex.Feather.Rule.Compiler;

namespace DalroMex.Feather;

/// <summary>
/// Insertion order is kept in resources and is the order seen by the indexer and enumeration.
/// </summary>
[DebuggerDisplay("Count = {Count}")]
public sealed class ResourceContextCollection : IReadOnlyList<ResourceContext> {
    private readonly FeatherProject project;
    
    private readonly Dictionary<ResourceBase, ResourceContext> contexts;
    private readonly List<ResourceContext> resources;
    
    private readonly Dictionary<string, ResourceContext> functions;
    private readonly Dictionary<string, ResourceContext> objects;
    private readonly Dictionary<string, ResourceContext> scripts;
    public ResourceContext this[ResourceBase id] => Get(id);
    public int Count => resources.Count;
    public ResourceContext this[int index] => resources[index];

    public ResourceContextCollection(FeatherProject project, int capacity = 0) {
        this.project = project ?? throw new ArgumentNullException(nameof(project));
        resources = new List<ResourceContext>(capacity);
        
        contexts = new Dictionary<ResourceBase, ResourceContext>(capacity);
        
        functions = new Dictionary<string, ResourceContext>(capacity);
        objects = new Dictionary<string, ResourceContext>(capacity);
        scripts = new Dictionary<string, ResourceContext>(capacity);
    }
    
    /// <summary>
    /// Tries to get a function context by name. If none was found, it returns false.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public bool TryGetFunction(string key, out ResourceContext value) {
        if (key is null) {
            value = null;
            return false;
        }

        return functions.TryGetValue(key, out value);
    }
    
    /// <summary>
    /// Tries to get a function context by name. If none was found, it returns false.
    /// Unlike `TryGetFunction`, this will return false if the found function is nested inside another function or is anonymous.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public bool TryGetNamedFunction(string key, out ResourceContext value) {
        if (key == null) {
            value = null;
            return false;
        }

        // A hit is rejected when its parent context is a function or it is anonymous; value is
        // then reset to null so callers never see the rejected match.
        if (functions.TryGetValue(key, out value) && value.ParentContext.Type != ContextType.Function && !value.Meta.IsAnonymous) {
            return true;
        }

        value = null;
        return false;
    }
    
    /// <summary>
    /// Tries to get a script context by name. If none was found, it returns false.
    /// </summary>
    public bool TryGetScript(string key, out ResourceContext value) {
        if (key is null) {
            value = null;
            return false;
        }

        return scripts.TryGetValue(key, out value);
    }
    
    /// <summary>
    /// Tries to get an object context by name. If none was found, it returns false.
    /// </summary>
    public bool TryGetObject(string key, out ResourceContext value) {
        if (key is null) {
            value = null;
            return false;
        }

        return objects.TryGetValue(key, out value);
    }

    /// <summary>
    /// Tries to get a context for an event for a given game maker object.
    /// </summary>
    public bool TryGetEvent(ResourceBase gmObject, int eventtype, out ResourceContext eventContext) => TryGetEvent(gmObject, eventtype, null, out eventContext);

    public bool TryGetEvent(ResourceBase gmObject, int eventtype, int? enumb, out ResourceContext eventContext) {
        // Linear scan over every context; returns the first event whose container's parent is
        // gmObject by reference and whose type matches.
        for (int i = 0; i < resources.Count; i++) {
            ResourceContext ctx = resources[i];
            if (ctx.Type != ContextType.Event) {
                continue;
            }
            
            GMEvent evt = (GMEvent)ctx.Container;
            if (!ReferenceEquals(ctx.Container.parent, gmObject) || evt.eventType != eventtype) {
                continue;
            }
            
            // A null enumb matches any event number of the given type.
            if (enumb.HasValue && !(evt.eventNum == enumb.Value)) {
                continue;
            }

            eventContext = ctx;
            return true;
        }

        eventContext = null;
        return false;
    }
    
    /// <summary>
    /// Tries to resolve the object context from the given event context.
    /// </summary>
    public bool TryGetObjectFromEvent(ResourceContext eventContext, out ResourceContext objectContext) {
        if (eventContext.Type != ContextType.Event) {
            objectContext = null;
            return false;
        }
        
        // Resolution goes through the parent object's name, so it fails if that object's context
        // was never added or was replaced under another name.
        string objectName = eventContext.Container.parent.name;
        return objects.TryGetValue(objectName, out objectContext);
    }
    
    /// <summary>
    /// Tries to get an object context by its resource id.
    /// </summary>
    public bool TryGetObject(ResourceBase id, out ResourceContext objectContext) {
        if (id is null) {
            objectContext = null;
            return false;
        }

        // Lookup is by the resource's name, not its identity, so another resource with the same
        // name resolves to the same context.
        return objects.TryGetValue(id.name, out objectContext);
    }

    /// <summary>
    /// Checks if this collection contains a context for the given game maker resource.
    /// </summary>
    public bool Contains(ResourceBase key) => contexts.ContainsKey(key);

    private ResourceContext Get(ResourceBase id) {
        if (id is null) {
            return null;
        }

        contexts.TryGetValue(id, out var value);
        return value;
    }

    /// <summary>
    /// Adds the given context into this collection.
    ///
    /// This will insert the context into its corresponding global group if necessary:
    /// - Functions go into the global functions group (`functions` by default)
    /// - Scripts go into the global scripts group (`scripts` by default)
    /// - Objects go into the global objects group (`objects` by default)
    ///
    /// This is all simply for lookup convenience across game feasibilities
    /// </summary>
    public void Add(ResourceContext value) {
        if (value is null) {
            throw new ArgumentNullException(nameof(value));
        }

        resources.Add(value);
        
        // Only contexts that own a script or wrap a GMObject are keyed by resource, so Get and
        // Contains return null or false for other contexts even after Add.
        if (value.OwnsScript || value.Container is GMObject) {
            contexts[value.Container] = value;
        }

        // Name maps keep the last context added under a name; an earlier context with the same
        // name stays in resources but is no longer found by name.
        if (value.Type == ContextType.Function) {
            functions[value.Name] = value;
        } else if (value.Type == ContextType.Script) {
            scripts[value.Name] = value;
        } else if (value.Type == ContextType.Object) {
            objects[value.Name] = value;
        }
        
        // Discovery runs after the context is in the lookup maps and before it is handed to
        // dependency tracking, so both see a fully registered context.
        var discovery = new GmlCompilerDiscovery(value, false);
        value.Visit<int>(discovery);
        
        project.Dependencies.Add(value);
    }

    /// <summary>
    /// Adds the given contexts into this collection.
    ///
    /// This will insert the context into its corresponding global group if necessary:
    /// - Functions go into the global functions group (`functions` by default)
    /// - Scripts go into the global scripts group (`scripts` by default)
    /// - Objects go into the global objects group (`objects` by default)
    ///
    /// This is all simply for lookup convenience across game feasibilities
    /// </summary>
    public void AddRange(IReadOnlyList<ResourceContext> values) {
        if (values is null) {
            throw new ArgumentNullException(nameof(values));
        }

        // Indexed loop avoids allocating an enumerator; each element goes through Add, so a null
        // element throws midway and earlier elements stay added.
        for (int i = 0; i < values.Count; i++) {
            Add(values[i]);
        }
    }
    
    /// <summary>
    /// Adds the given contexts into this collection.
    ///
    /// This will insert the context into its corresponding global group if necessary:
    /// - Functions go into the global functions group (`functions` by default)
    /// - Scripts go into the global scripts group (`scripts` by default)
    /// - Objects go into the global objects group (`objects` by default)
    ///
    /// This is all simply for lookup convenience across game feasibilities
    /// </summary>
    public void AddRange(IEnumerable<ResourceContext> values) {
        if (values is null) {
            throw new ArgumentNullException(nameof(values));
        }

        foreach (var resourceContext in values) {
            Add(resourceContext);
        }
    }

    public void Remove(ResourceContext value) {
        if (value is null) {
            throw new ArgumentNullException(nameof(value));
        }

        if (value.OwnsScript || value.Container is GMObject) {
            contexts.Remove(value.Container);
        }

        // Removal clears all three name maps regardless of type, so a different context sharing
        // this name in another map is dropped from lookup too.
        resources.Remove(value);
        functions.Remove(value.Name);
        scripts.Remove(value.Name);
        objects.Remove(value.Name);
        
        FileCache.Remove(value.Container);

        project.Dependencies.Remove(value);

        // Delete (now stale) bookeeping that has happened
        value.Meta.ResetDiscoverables();
        value.Meta.Reset();
    }

    public void Remove(ResourceBase res) {
        if (res is GMObject) {
            // Remove any context for events linked to the give object too
            foreach (var resourceContext in resources.Where(x => x.Type == ContextType.Event && ReferenceEquals(x.Container.parent, res)).ToList()) {
                // The query is copied with ToList because Remove(ResourceContext) mutates
                // resources; enumerating the live list while removing would throw.
                Remove(resourceContext);
            }
        }

        // Event contexts of an object are removed before the object itself; a resource with no
        // keyed context only loses its events.
        if (contexts.TryGetValue(res, out var value)) {
            Remove(value);
        }
    }

    /// <summary>
    /// Rediscover the given targets (and their scopes!) for additional functions and participants
    /// </summary>
    public void Rediscover(IReadOnlyList<ResourceContext> targets) {
        // Copies targets so the list can grow while iterating; functions found on one level are
        // appended and visited in turn, so nested functions at any depth are rediscovered. The
        // loop re-reads Count each pass for this reason.
        var allLevels = new List<ResourceContext>(targets);
        for (int i = 0; i < allLevels.Count; i++) {
            var root = allLevels[i];
            var visitor = new GmlCompilerDiscovery(root, true);
            root.Visit<int>(visitor);
            
            allLevels.AddRange(root.Meta.Functions);
        }
    }
    
    public IEnumerator<ResourceContext> GetEnumerator() => resources.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    /// <summary>
    /// Hash combines element hashes in enumeration order with seed 19 and multiplier 31, so it
    /// changes whenever contexts are added, removed or reordered.
    /// </summary>
    public override int GetHashCode() {
        int hash = 19;
        foreach (var x in this) {
            hash = hash * 31 + x.GetHashCode();
        }

        return hash;
    }
}
