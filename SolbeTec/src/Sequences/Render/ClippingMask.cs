/*
 * Drives stencil-buffer clipping through a stack of render-state snapshots. The first push saves
 * the device's current stencil, colour-write and Z-write state. Each push then applies and records
 * a new stencil setup, and each pop reapplies the state beneath it, restoring the saved original
 * once the stack empties. The Do* methods apply temporary setups between a push and a pop without
 * touching the stack. ClippingMaskState carries the values; Apply skips any field left at its
 * sentinel initial value, so a partial state changes only the render states it names and keeps
 * whatever the last push set for the rest.
 */
using System.Collections.Generic;
using SolbeTec.Graphics;
using SolbeTec.Core.Debug;

namespace SolbeTec.Sequences.Render
{
    public static class ClippingMask
    {
        /// <summary>
        /// Number of pushed states. PushStencil derives its reference value from it, and
        /// DoIncrAgainstStencil branches on it.
        /// </summary>
        public static int Depth { get { return m_states.Count; } }
        /// <summary>
        /// Applies and pushes a mask-writing state: stencil on, reference Depth + 1 tested with
        /// Greater, passing pixels replaced by the reference, and colour and Z writes off. Example:
        /// on an empty stack the first push uses reference 1, a nested push 2, and so on.
        /// </summary>
        public static void PushStencil()
        {
            // Only the outermost push snapshots the device state; nested pushes reuse it.
            // PopStencil clears it when the stack empties, so the next outermost push takes a
            // fresh snapshot.
            if (m_originalState == null)
            {
                m_originalState = new ClippingMaskState();
                m_originalState.Save();
            }

            ClippingMaskState state = new ClippingMaskState()
            {
                StencilEnable = 1,
                StencilRef = (uint)m_states.Count + 1,
                StencilFunc = (uint)eCmpFunc.Greater,
                StencilPass = (uint)eStencilOp.Replace,
                ColorWriteEnable = 0,
                ZWriteEnable = 0,
                AlphaTestEnable = 1,
                AlphaRef = 0, AlphaFunc = (uint)eCmpFunc.Greater
            };
            // Applied before it is pushed, so the top of the stack always matches what the device
            // was last given by a push or pop.
            state.Apply();
            m_states.Push(state);
        }

        /// <summary>
        /// Applies an increment pass without pushing. At Depth 0 or 1 the test is LessEqual and
        /// colour/Z writes come from the saved original. Deeper, the test is Equal and writes stay
        /// off. The shallow path reads m_originalState, so a push must come first. StencilEnable
        /// and StencilRef stay at the sentinel, keeping the values the last push applied.
        /// </summary>
        public static void DoIncrAgainstStencil()
        {
            ClippingMaskState state = new ClippingMaskState()
            {
                StencilFunc = (uint)(m_states.Count < 2 ? eCmpFunc.LessEqual : eCmpFunc.Equal),
                StencilPass = (uint)eStencilOp.Incr,
                ColorWriteEnable = m_states.Count < 2 ? m_originalState.ColorWriteEnable : 0,
                ZWriteEnable = m_states.Count < 2 ? m_originalState.ZWriteEnable : 0
            };
            state.Apply();
        }

        /// <summary>
        /// Applies a pass that sets passing stencil values to zero under an Equal test against the
        /// current reference, with colour and Z writes off. The stack is unchanged.
        /// </summary>
        public static void DoDecrAgainstStencil()
        {
            ClippingMaskState state = new ClippingMaskState()
            {
                StencilFunc = (uint)eCmpFunc.Equal,
                StencilPass = (uint)eStencilOp.Zero,
                ColorWriteEnable = 0,
                ZWriteEnable = 0,
            };
            state.Apply();
        }

        /// <summary>
        /// Removes the top state and reapplies the one below. Stack.Pop throws on an empty stack,
        /// so every pop needs a matching push.
        /// </summary>
        public static void PopStencil()
        {
            m_states.Pop();
            // Last level gone: put back the snapshot from the outermost push, then drop it so the
            // next push saves again.
            if (m_states.Count == 0)
            {
                if (m_originalState == null)
                {
                    return;
                }
                m_originalState.Apply();
                m_originalState = null;
            }
            else
            {
                // Both pushed state kinds set the stencil function, pass op and write enables, so
                // reapplying the new top undoes whatever a Do* call changed since.
                m_states.Peek().Apply();
            }

        }

        /// <summary>
        ///	PushStencilWrite - pushes the current clipping mask state and prepares the renderer for writing a stencil buffer mask. The current depth of the stencil test will be written to the stencil buffer, which can be considered the new depth to clip against.
        /// </summary>
        /// <param name="_stencilRef">The stencil value to write into the masked area</param>
        public static void PushStencilWrite(uint _stencilRef)
        {
            // Same rule as PushStencil: only the outermost push saves the original device state.
            if (m_originalState == null)
            {
                m_originalState = new ClippingMaskState();
                m_originalState.Save();
            }

            // Recorded on the stack so that popping back to this level reapplies the write setup.
            ClippingMaskState state = ApplyStencilWrite(_stencilRef);
            m_states.Push(state);


        }


        /// <summary>
        ///	DoStencilWrite - prepares the renderer for writing a stencil buffer mask. The current depth of the stencil test will be written to the stencil buffer, which can be considered the new depth to clip against.
        /// </summary>
        /// <param name="_stencilRef">The stencil value to write into the masked area</param>
        public static void DoStencilWrite(uint _stencilRef)
        {
            // Reuses the write setup without pushing, so Depth stays the same and PopStencil will
            // not restore this state.
            ApplyStencilWrite(_stencilRef);
        }

        /// <summary>
        ///	DoEqualAgainstStencil - should be called after you have tidied up the stencil buffer and physically drawn the masked shape. Any drawing after this point will be clipped to the masked shape
        /// </summary>
        public static void DoEqualAgainstStencil()
        {
            // Only the function and write enables are set. StencilRef and StencilEnable keep the
            // values from the last push or write, so drawing passes only where the buffer equals
            // that reference. m_originalState must already be saved by a push.
            ClippingMaskState state = new ClippingMaskState()
            {
                StencilFunc = (uint)eCmpFunc.Equal,
                ColorWriteEnable = m_originalState.ColorWriteEnable,
                ZWriteEnable = m_originalState.ZWriteEnable
            };
            state.Apply();
        }

        /// <summary>
        /// Builds and applies a state that writes _stencilRef wherever anything is drawn (Always
        /// test, Replace on pass), with colour and Z writes off. It returns the state so
        /// PushStencilWrite can stack it.
        /// </summary>
        private static ClippingMaskState ApplyStencilWrite(uint _stencilRef)
        {
            ClippingMaskState state = new ClippingMaskState()
            {
                StencilEnable = 1u, StencilRef = _stencilRef, StencilFunc = (uint)eCmpFunc.Always,
                StencilPass = (uint)eStencilOp.Replace, ColorWriteEnable = 0u,
                ZWriteEnable = 0u
            };
            state.Apply();
            return state;
        }


        /// <summary>
        /// Device state saved by the outermost push; null whenever no push is active.
        /// </summary>
        private static ClippingMaskState m_originalState = null;
        /// <summary>
        /// Pushed states; the top is the one most recently applied by a push or pop.
        /// </summary>
        private static Stack<ClippingMaskState> m_states = new Stack<ClippingMaskState>();
    };

    /// <summary>
    /// Set of stencil-related render-state values. Every field starts at the same sentinel, which
    /// Apply treats as "leave this render state as it is".
    /// </summary>
    class ClippingMaskState
    {
        /// <summary>
        /// Reads each stencil, colour-write and Z-write render state from the current state
        /// manager. This overwrites every field that Apply checks, so a saved snapshot reapplies
        /// all of them.
        /// </summary>
        public void Save()
        {

            StateManager states = Graphics.States.GetCurrent();
            StencilEnable = states.GetRenderState((Graphics.eRenderState.StencilEnable));
            StencilFail = states.GetRenderState((Graphics.eRenderState.StencilFail));
            StencilZFail = states.GetRenderState((Graphics.eRenderState.StencilZFail));
            StencilPass = states.GetRenderState((Graphics.eRenderState.StencilPass));
            StencilFunc = states.GetRenderState((Graphics.eRenderState.StencilFunc));
            StencilRef = states.GetRenderState((Graphics.eRenderState.StencilRef));
            StencilMask = states.GetRenderState((Graphics.eRenderState.StencilMask));
            StencilWriteMask = states.GetRenderState((Graphics.eRenderState.StencilWriteMask));
            ColorWriteEnable = states.GetRenderState((Graphics.eRenderState.ColourWriteEnable));
            ZWriteEnable = states.GetRenderState((Graphics.eRenderState.ZWriteEnable));
        }

        public void Apply()
        {
            // Must match the field initializers; a field still holding it is not sent to the
            // device.
            const uint ignoreValue = 0xCAFEBABE;
            StateManager states = Graphics.States.GetCurrent();
            if (StencilEnable != ignoreValue)
            {
                states.SetRenderState(Graphics.eRenderState.StencilEnable, StencilEnable);
            }

            if (StencilFail != ignoreValue)
            {
                states.SetRenderState(Graphics.eRenderState.StencilFail, StencilFail);
            }

            if (StencilZFail != ignoreValue)
            {
                states.SetRenderState(Graphics.eRenderState.StencilZFail, StencilZFail);
            }

            if (StencilPass != ignoreValue)
            {
                states.SetRenderState(Graphics.eRenderState.StencilPass, StencilPass);
            }

            if (StencilFunc != ignoreValue)
            {
                states.SetRenderState(Graphics.eRenderState.StencilFunc, StencilFunc);
            }

            if (StencilRef != ignoreValue)
            {
                states.SetRenderState(Graphics.eRenderState.StencilRef, StencilRef);
            }

            if (StencilMask != ignoreValue)
            {
                states.SetRenderState(Graphics.eRenderState.StencilMask, StencilMask);
            }

            if (StencilWriteMask != ignoreValue)
            {
                states.SetRenderState(Graphics.eRenderState.StencilWriteMask, StencilWriteMask);
            }

            if (ColorWriteEnable != ignoreValue)
            {
                states.SetRenderState(Graphics.eRenderState.ColourWriteEnable, ColorWriteEnable);
            }

            if (ZWriteEnable != ignoreValue)
            {
                states.SetRenderState(Graphics.eRenderState.ZWriteEnable, ZWriteEnable);
            }
        }

        public uint StencilEnable = 0xCAFEBABE;
        public uint StencilFail = 0xCAFEBABE;
        public uint StencilZFail = 0xCAFEBABE;
        public uint StencilPass = 0xCAFEBABE;
        public uint StencilFunc = 0xCAFEBABE;
        public uint StencilRef = 0xCAFEBABE;
        public uint StencilMask = 0xCAFEBABE;
        public uint StencilWriteMask = 0xCAFEBABE;
        public uint ColorWriteEnable = 0xCAFEBABE;
        public uint ZWriteEnable = 0xCAFEBABE;
        public uint AlphaTestEnable = 0xCAFEBABE;
        public uint AlphaRef = 0xCAFEBABE;
        public uint AlphaFunc = 0xCAFEBABE;
    };
}
