/*
 * Keeps a static registry that maps names to precompiled shaders. Initialise loads a fixed set of
 * shader files and binds the standard textured and flat shaders to the 2D vertex formats. Get
 * looks shaders up by name, and Reload reloads every registered shader in place. The SetGlobal
 * methods swap a vertex format's shader, calling VertexManager.Flush only when the shader actually
 * changes, and return the previous one. Quit clears and nulls the registry, so Get and Load are
 * meant for use before Quit.
 */
using System.Collections.Generic;
using SolbeTec.Graphics;

namespace SolbeTec.Graphics;

///<summary>
///  Provides access to compiled shaders
///</summary>
public class ShaderManager
{
    #region Fields
    /// <summary>
    /// Name-keyed registry; Load also locks on this dictionary while adding to it.
    /// </summary>
    static Dictionary<string, Shader> ms_Shaders = new();
    /// <summary>
    /// Kept so that RestoreStandardShaders can reinstate the shaders Initialise bound.
    /// </summary>
    static Shader StandardTexShader { get; set; }
    static Shader StandardFlatShader { get; set; }
    #endregion Fields

    #region Methods

    public static void Initialise()
    {
        // Shader.Initialise runs before any Load below constructs a Shader.
        Shader.Initialise();

        Load("blend_add", "Shaders/FXB/AddBlend.fxb");
        Load("blend_mul", "Shaders/FXB/MultiplyBlend.fxb");
        Load("blend_sub", "Shaders/FXB/SubtractBlend.fxb");
        Load("blend_std", "Shaders/FXB/NormalBlend.fxb");
        Load("greyscale", "Shaders/FXB/GreyscaleShader.fxb");
        Load("tint", "Shaders/FXB/TintShader.fxb");
        Load("tint_notex", "Shaders/FXB/TintShader_NoTex.fxb");
        Load("blur", "Shaders/FXB/BlurShader.fxb");
        Load("standard_alpha_test", "Shaders/FXB/StandardATestShader.fxb");
        Load("map_verticalscrollbar", "Shaders/FXB/MapVerticalScrollBar.fxb");
        // Only these two results are kept, because they become the default shaders for the 2D
        // vertex formats.
        StandardTexShader = Load("standard", "Shaders/FXB/StandardShader.fxb");
        StandardFlatShader = Load("flat", "Shaders/FXB/FlatShader.fxb");
        Load("sdf_shader", "Shaders/FXB/sdf_shader.fxb");
        Load("sdf_effect_shader", "Shaders/FXB/sdf_effect_shader.fxb");
        Load("sdf_blur_shader", "Shaders/FXB/sdf_blur_shader.fxb");

        VertexFormat.Standard2D.Shader = StandardTexShader;
        VertexFormat.Standard2D_NoTexture.Shader = StandardFlatShader;
    }

    /// <summary>
    /// Calls Load on each existing Shader object rather than replacing it, so vertex formats that
    /// hold these references keep using them.
    /// </summary>
    internal static void Reload()
    {
        foreach (Shader s in ms_Shaders.Values)
        {
            s.Load();
        }
    }

    internal static void Quit()
    {
        ms_Shaders.Clear();
        ms_Shaders = null;
    }

    ///<summary>
    ///  Fetches a shader, by name.
    ///</summary>
    public static Shader Get(string _name)
    {
        // A null name and an unknown name both return null; the check avoids passing null to
        // TryGetValue.
        Shader shader = null;

        if (_name != null)
        {
            ms_Shaders.TryGetValue(_name, out shader);
        }

        return shader;
    }

    ///<summary>
    ///  Update the texture-shader during runtime.  Returns the existing one. 
    ///</summary>
    public static Shader SetGlobalTextureShader(Shader _texShader)
    {
        Shader old = VertexFormat.Standard2D.Shader;
        // Compares references through object casts, so no overloaded operator is used; the same
        // shader causes no flush.
        if ((object)old != (object)_texShader)
        {
            VertexManager.Flush();
            VertexFormat.Standard2D.Shader = _texShader;
        }

        return old;
    }

    ///<summary>
    ///  Update the flat-shader during runtime.  Returns the existing one. 
    ///</summary>
    public static Shader SetGlobalFlatShader(Shader _flatShader)
    {
        Shader old = VertexFormat.Standard2D_NoTexture.Shader;
        if ((object)old != (object)_flatShader)
        {
            VertexManager.Flush();
            VertexFormat.Standard2D_NoTexture.Shader = _flatShader;
        }
        return old;
    }

    ///<summary>
    ///  Update the two-texture shader during runtime.  Returns the existing one. 
    ///</summary>
    public static Shader SetGlobalBlendShader(Shader _tex2Shader)
    {
        Shader old = VertexFormat.Standard2D_2Texture.Shader;
        if ((object)old != (object)_tex2Shader)
        {
            VertexManager.Flush();
            VertexFormat.Standard2D_2Texture.Shader = _tex2Shader;
        }

        return old;
    }

    ///<summary>
    ///  Set the texture and flat shaders to the "standard" configuration.
    ///</summary>
    public static void RestoreStandardShaders()
    {
        // For example, after SetGlobalTextureShader(Get("tint")), this puts the "standard" shader
        // back.
        SetGlobalTextureShader(StandardTexShader);
        SetGlobalFlatShader(StandardFlatShader);
    }

    ///<summary>
    ///  Loads a new shader, pre-compiled.
    ///</summary>
    public static Shader Load(string _name, string _filepath)
    {
        Shader shader = null;

        lock (ms_Shaders)
        {
            // A name that is already registered returns the existing shader and ignores _filepath,
            // so Load("tint", anotherPath) gives back the original tint shader.
            if (!ms_Shaders.TryGetValue(_name, out shader))
            {
                shader = new Shader(_filepath);
                if (shader != null)
                {
                    ms_Shaders.Add(_name, shader);
                }
            }
        }

        return shader;
    }

    #endregion Methods
}
