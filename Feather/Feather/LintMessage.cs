/*
 * Represents one lint diagnostic that spans a start and end token and carries a code and a
 * message. It looks up its display data only when asked. The icon and resource name come from the
 * project's resource context, keyed by the start token's resource, and are kept in fields once
 * found. The icon is either an icon-font glyph, whose region on a texture page is stored in
 * IconRegion, or an image whose load callback fills the same fields. Equality and hashing use the
 * type, both tokens and the content, but not the code.
 */
using System;
using System.Diagnostics;
using SolbeTec.Core.Utils;
using SolbeTec.Graphics;
using Graphics;
using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.Utility;
using SolbeTec.Resources;

namespace DalroMex.Feather;

[DebuggerDisplay("{Code} - {Content}")]
public sealed class LintMessage : IDisposable
{
    private ImageRef            iconImageRef;
    private TextureRef          icon;
    private string              resourceName;

    public LintType             Type { get; }
    public Token                StartToken { get; }
    public Token                EndToken { get; }
    public string               Code { get; }
    public string               Content { get; }

    public TextureRef           Icon
    {
        get
        {
            // While an image load is pending, iconImageRef is set and no texture exists yet, so
            // callers get null until the load callback runs.
            if ( icon is null && iconImageRef is not null )
                return null;

            if ( icon is null && iconImageRef is null )
            {
                ResourceContext ctx = FeatherRuntime.Project?.Contexts[StartToken.Resource];
                if ( ctx is null )
                    return null;

                ResourceBase parentResource = ctx.Container;
                // An event resource uses the icon of its parent resource.
                if ( parentResource is GMEvent )
                    parentResource = parentResource.parent;

                string path = ResourcesHelper.GetResourceIcon(parentResource);

                IconTTF icon = IconTTF.FromString(path);
                if ( icon is not null )
                {
                    SolbeTec.Resources.GMObject obj = ctx.Container.parent as SolbeTec.Resources.GMObject;
                    // For an object with a sprite, no glyph texture is made and nothing is stored,
                    // so this check runs again on the next access.
                    if ( obj?.spriteId is not null )
                        return null;
                    
                    icon.FontSize = 24;

                    CachedGlyph cached = icon.GetGlyph();
                    // The glyph sits on a shared texture page, so the region picks out its slot
                    // within that page.
                    IconRegion = new irect(cached.slot.loc.x, cached.slot.loc.y, cached.width, cached.height, true);
                    this.icon = TextureManager.Create(cached.slot.TexturePage.GetActualTexture().ImageRef);
                }
                else
                {
                    iconImageRef = ImageManager.Load
                    (
                        path,
                        ( ImageRef image, bool success, bool _, irect _ ) =>
                        {
                            if ( success && image is not null )
                            {
                                IconRegion = new irect(0, 0, image.width, image.height, false);
                                this.icon = TextureManager.Create(image);
                            }

                            // iconImageRef is cleared whether or not the load succeeded, so after
                            // a failure a later access starts a new lookup.
                            iconImageRef?.OnLoadResult.RemoveThis();
                            iconImageRef = null;
                        }
                    );
                }
            }

            return icon;
        }
    }
    
    public irect                IconRegion { get; private set; }
    public string               ResourceName
    {
        get
        {
            if ( resourceName is null )
            {
                ResourceContext ctx = FeatherRuntime.Project?.Contexts[StartToken.Resource];
                // The fallback is not stored, so the name is looked up again once a project
                // context exists.
                if ( ctx is null )
                    return "(Unknown)";

                resourceName = ctx.Name;
            }

            return resourceName;
        }
    }
    

    public LintMessage(LintType type, Token startToken, Token endToken, string code, string content)
    {
        Type = type;
        // StartToken and content must be non-null. A missing code becomes "N/A", and EndToken may
        // stay null.
        StartToken = startToken ?? throw new ArgumentNullException(nameof(startToken));
        EndToken = endToken;
        Code = code ?? "N/A";
        Content = content ?? throw new ArgumentNullException(nameof(content));
    }

    ~LintMessage() => Dispose();

    public void GoToInDocument() => DocumentUtility.GoToToken(StartToken);
    /// <summary>
    /// Code is left out, so messages that differ only in code compare equal. GetHashCode uses the
    /// same fields so the two stay consistent.
    /// </summary>
    private bool Equals(LintMessage other) =>
        Type == other.Type &&
        Equals(StartToken, other.StartToken) &&
        Equals(EndToken, other.EndToken) &&
        string.Equals(Content, other.Content);

    public override bool Equals(object obj)
    {
        if (ReferenceEquals(null, obj)) return false;
        if (ReferenceEquals(this, obj)) return true;
        return obj is LintMessage && Equals((LintMessage) obj);
    }

    public override int GetHashCode()
    {
        unchecked
        {
            int hashCode = (int) Type;
            // Each step multiplies by 397 before the XOR so that field order affects the result.
            // The unchecked block lets the product wrap instead of throwing.
            hashCode = (hashCode * 397) ^ (StartToken != null ? StartToken.GetHashCode() : 0);
            hashCode = (hashCode * 397) ^ (EndToken != null ? EndToken.GetHashCode() : 0);
            hashCode = (hashCode * 397) ^ (Content != null ? Content.GetHashCode() : 0);
            return hashCode;
        }
    }

    /// <summary>
    /// Dispose only suppresses the finalizer, which itself calls Dispose.
    /// </summary>
    public void Dispose() => GC.SuppressFinalize(this);
}
