/*
 * Callback type and shader stage enumeration.
 */
namespace SolbeTec.Graphics
{
    public delegate void OnShaderLoadCallback(Shader _shader);

    public enum eShaderType
    {
        Vertex,
        Fragment,

        /// <summary>
        /// Value 2: count of stages above.
        /// </summary>
        MAX_SHADER
    }
}
