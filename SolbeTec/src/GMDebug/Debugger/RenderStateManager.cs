/*
 * Turns render state values read from a DataBuffer into models for display. stateInfo gives each
 * state number a name and either a table of value labels or a format, and a null entry marks a
 * number that is not shown. ReadRenderStates keeps, in order, only values whose number has an
 * entry. It creates a RenderStateModel the first time a position is filled and afterwards only
 * updates that model's value, so every read is expected to list the same states in the same order.
 */
using SolbeTec.GMDebug.Utils;
using System;
using System.Collections.Generic;

namespace SolbeTec.GMDebug.Debugger
{
    class RenderStateManager
    {
        static readonly string strInvalid = "<invalid>";

        static readonly string[] boolVals = new string[] { "false", "true" };
        /// <summary>
        /// Label tables are indexed by the raw value. Where the first slot is "&lt;invalid&gt;",
        /// value 0 has no label of its own and valid values start at 1.
        /// </summary>
        static readonly string[] cmpFuncs = new string[] { strInvalid, "CmpNever", "CmpLess", "CmpEqual", "CmpLessEqual", "CmpGreater", "CmpNotEqual", "CmpGreaterEqual", "CmpAlways" };
        static readonly string[] cullModes = new string[] { "None", "Clockwise", "CounterClockwise" };
        static readonly string[] fillModes = new string[] { strInvalid, "Point", "Wireframe", "Solid" };
        static readonly string[] shadeModes = new string[] { strInvalid, "Flat", "Gouraud" };
        static readonly string[] fogTables = new string[] { strInvalid, "TableFog", "VertexFog" };
        static readonly string[] fogTypes = new string[] { "NoFog", "ExpFog", "Exp2Fog", "LinearFog" };
        static readonly string[] blendModes = new string[] { strInvalid, "Zero", "One", "SrcColour", "InvSrcColour", "SrcAlpha", "InvSrcAlpha", "DestAlpha", "InvDestAlpha", "DestColour", "InvDestColour", "SrcAlphaSat", "BothSrcAlpha", "BothInvSrcAlpha", "BlendFactor", "InvBlendFactor", "SrcColour2", "InvSrcColour2" };
        static readonly string[] stencilOps = new string[] { strInvalid, "Keep", "Zero", "Replace", "Incrsat", "Decrsat", "Invert", "Incr", "Decr" };
        static readonly string[] samplerStates = new string[] { "MagFilter", "MinFilter", "AddressU", "AddressV" };
        static readonly string[] filterTypes = new string[] { "LinearFiltering", "PointFiltering" };
        static readonly string[] texwrapTypes = new string[] { "Wrap", "Clamp" };
        static readonly string[] blendEquations = new string[] { "Add", "Subtract", "InvSubtract", "Min", "Max" };

        /// <summary>
        /// Indexed by state number, with 40 entries for 0 to 39. The null slots at 13, 15, 18, 19
        /// and 22 are read past but never turned into models.
        /// </summary>
        static RenderStateInfo[] stateInfo = new RenderStateInfo[]
        {
            new RenderStateInfo("ZEnable", boolVals),
            new RenderStateInfo("FillMode", fillModes),
            new RenderStateInfo("ShadeMode", shadeModes),
            new RenderStateInfo("ZWriteEnable", boolVals),
            new RenderStateInfo("AlphaTestEnable", boolVals),

            new RenderStateInfo("SrcBlend", blendModes),
            new RenderStateInfo("DestBlend", blendModes),
            new RenderStateInfo("CullMode", cullModes),
            new RenderStateInfo("ZFunc", cmpFuncs),
            new RenderStateInfo("AlphaRef"),

            new RenderStateInfo("AlphaFunc", cmpFuncs),
            new RenderStateInfo("AlphaBlendEnable", boolVals),
            new RenderStateInfo("FogEnable", boolVals),
            null,
            new RenderStateInfo("FogColour", null, RenderStateInfo.hexFormat),

            null,
            new RenderStateInfo("FogStart", null, RenderStateInfo.floatFormat),
            new RenderStateInfo("FogEnd", null, RenderStateInfo.floatFormat),
            null,
            null,

            new RenderStateInfo("Lighting", boolVals),
            new RenderStateInfo("Ambient", null, RenderStateInfo.hexFormat),
            null,
            new RenderStateInfo("ColourWriteEnable", null, RenderStateInfo.colorWriteFormat),
            new RenderStateInfo("StencilEnable", boolVals),

            new RenderStateInfo("StencilFail", stencilOps),
            new RenderStateInfo("StencilZFail", stencilOps),
            new RenderStateInfo("StencilPass", stencilOps),
            new RenderStateInfo("StencilFunc", cmpFuncs),
            new RenderStateInfo("StencilRef"),

            new RenderStateInfo("StencilMask", null, RenderStateInfo.hexFormat),
            new RenderStateInfo("StencilWriteMask", null, RenderStateInfo.hexFormat),
            new RenderStateInfo("SeparateAlphaBlendEnable", boolVals),
            new RenderStateInfo("SrcBlendAlpha", blendModes),
            new RenderStateInfo("DestBlendAlpha", blendModes),

            new RenderStateInfo("BlendEquation", blendEquations),
            new RenderStateInfo("AlphaBlendEquation", blendEquations),
            new RenderStateInfo("draw_set_colour", null, RenderStateInfo.hexFormat),
            new RenderStateInfo("draw_set_alpha", null, RenderStateInfo.alphaFormat),
            new RenderStateInfo("3D mode", boolVals),
        };

        public List<RenderStateModel> States
        { get; private set; }

        public RenderStateManager()
        {
            States = new List<RenderStateModel>();
        }

        public static RenderStateInfo GetStateInfo(uint _type)
        {
            // Numbers of 40 or more fall back to entry 0. A number that lands on a null slot
            // returns null, so callers can receive null.
            return ((_type < stateInfo.Length) ? stateInfo[_type] : stateInfo[0]);
        }

        /// <summary>
        /// A count of 20 reads 20 values but keeps 16, for numbers 0 to 12, 14, 16 and 17.
        /// modelIndex counts only kept values, so States stays packed with no gaps. Values past the
        /// end of the table are read to advance the buffer and then dropped.
        /// </summary>
        public void ReadRenderStates(DataBuffer Buff)
        {
            uint stateCount = Buff.ReadU32();
            int modelIndex = 0;

            for (var loop = 0; loop < stateCount; ++loop)
            {
                uint val = Buff.ReadU32();
                if (loop < stateInfo.Length && stateInfo[loop] != null)
                {
                    if (modelIndex >= States.Count)
                    {
                        States.Add(new RenderStateModel((uint)loop));
                    }
                    States[modelIndex++].value = val;
                }
            }
        }
    }
}
