/*
 * Enums for action kinds, action argument types, execution modes, layer blending, object property
 * types, sequence playback and shader languages.
 */
namespace SolbeTec.MVCFormat
{
    public enum eAction
    {
        ACT_NORMAL,
        ACT_BEGIN,
        ACT_END,
        ACT_ELSE,
        ACT_EXIT,
        ACT_REPEAT,
        ACT_VARIABLE,
        ACT_CODE
    }

    public enum eArgTypes
    {
        /// <summary>
        /// Because ARG_CONSTANT is -1, ARG_EXPRESSION is 0, ARG_STRING is 1, and so on up to
        /// ARG_FONT at 15.
        /// </summary>
        ARG_CONSTANT = -1,
        ARG_EXPRESSION,
        ARG_STRING,
        ARG_STRINGEXP,
        ARG_BOOLEAN,
        ARG_MENU,
        ARG_SPRITE,
        ARG_SOUND,
        ARG_BACKGROUND,
        ARG_PATH,
        ARG_SCRIPT,
        ARG_OBJECT,
        ARG_ROOM,
        ARG_FONTR,
        ARG_COLOR,
        ARG_TIMELINE,
        ARG_FONT
    }

    public enum eExecuteTypes
    {
        EXE_NOTHING,
        EXE_FUNCTION,
        EXE_CODE
    }

    public enum eLayerBlendType
    {
        Normal,
        Add,
        Subtract,
        Multiply
    }

    public enum eObjectPropertyType
    {
        Real,
        Integer,
        String,
        Boolean,
        Expression,
        Resource,
        List,
        Color
    }

    public enum eSequencePlayback
    {
        Normal,
        Loop,
        PingPong
    }

    public enum eShaderType
    {
        None,
        GLSLES,
        GLSL,
        HLSL9,
        HLSL11,
        PSSL
    }

    public enum eTestEnum
    {
        eTest,
        eTest1,
        eTest2
    }
}
