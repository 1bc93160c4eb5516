/*
 * Represents one DnD action, identified by its hash and optionally carrying its code. It exposes
 * the action as a text document nested under the document link of the nearest ancestor that
 * provides text. The DocumentLinks getter tries the parent, then the grandparent, then the
 * great-grandparent, and returns either no link or one link built from the ancestor link it found.
 * Equality and hashing use only UniqueHash, so actions with the same hash compare equal whatever
 * their Code or parent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolbeTec.Core.Utils;
using SolbeTec.Resources;

namespace SolbeTec.DnD.Arguments;

/// <summary>
/// Object that represents a single DnD action
/// </summary>
public sealed class GMDnDAction : ResourceBase, IProvideText, IEquatable<GMDnDAction>
{
    /// <summary>
    /// The unique hash ID that uniquely identifies the action to its code
    /// </summary>
    public string UniqueHash { get; }

    /// <summary>
    /// The code for the action
    /// </summary>
    public string Code { get; }

    IReadOnlyList<DocumentLink> IProvideText.DocumentLinks
    {
        get
        {
            DocumentLink? parentLink;
            if (parent is IProvideText parentText)
            {
                // A text-providing parent must expose at most one link here: SingleOrDefault gives
                // null when there are none and throws when there is more than one.
                parentLink = parentText.DocumentLinks.SingleOrDefault();
            }
            else if (parent.parent is IProvideText parentParentText)
            {
                // Higher ancestors may list many links, so at both the grandparent and
                // great-grandparent level the link whose Resource is the direct parent is picked.
                parentLink = parentParentText.DocumentLinks.FirstOrDefault(x => x.Resource == parent);
            }
            else if (parent.parent.parent is IProvideText parentParentParentText)
            {
                parentLink = parentParentParentText.DocumentLinks.FirstOrDefault(x => x.Resource == parent);
            }
            else
            {
                parentLink = null;
            }

            if (parentLink == null)
                return Array.Empty<DocumentLink>();

            // The path is a lambda, so it is rebuilt each time it is asked for; with parent path P
            // and hash abc it is RalvoVel.Combine(P, "dnd-hash", "abc.gml").
            return new[]
            {
                new DocumentLink
                (
                    resource: this,
                    path: () => RalvoVel.Combine(parentLink.Path, "dnd-hash", $"{UniqueHash}.gml"),
                    name: parentLink.Name,
                    nameArguments: parentLink.NameArguments,
                    disableNameLocalization: false,
                    iconComponent: null
                )
            };
        }
    }

    string? IProvideText.CreateNewDocumentCommand => null;

    string? IProvideText.DeleteDocumentCommand => null;

    string? IProvideText.DocumentContextMenuCommand => null;

    string? IProvideText.DocumentLinksSourceProperty => null;

    public GMDnDAction(ResourceBase parent, string uniqueHash, string? code)
    {
        EventsSuppressed = true; // avoid project issues about missing document

        this.parent = parent;
        project = parent.project;
        UniqueHash = uniqueHash;
        // Code stays null when the two-argument constructor is used.
        Code = code;
    }

    public GMDnDAction(ResourceBase parent, string uniqueHash)
        : this(parent, uniqueHash, null) { }

    public bool Equals(GMDnDAction? other)
    {
        if (other is null) return false;
        if (ReferenceEquals(this, other)) return true;
        return UniqueHash == other.UniqueHash;
    }

    public override bool Equals(object? obj)
    {
        if (ReferenceEquals(this, obj)) return true;
        return obj is GMDnDAction action && Equals(action);
    }

    public override int GetHashCode()
    {
        return UniqueHash is null ? 0 : UniqueHash.GetHashCode();
    }

    /// <summary>
    /// object.Equals handles null on either side before reaching the overridden Equals, so two
    /// nulls compare equal.
    /// </summary>
    public static bool operator ==(GMDnDAction? left, GMDnDAction? right) => object.Equals(left, right);

    public static bool operator !=(GMDnDAction? left, GMDnDAction? right) => !object.Equals(left, right);
}
