using System;
using System.Collections.Generic;

namespace SolbeTec.Graphics
{
	/// <summary>
	/// Keeps the last flushed state values and the pending ones, with one ChangeFlags bit per
	/// state. The bit index is the eRenderState value, so every state must be below 64 for the
	/// ulong shifts.
	/// </summary>
	public class StateManager
	{
		RenderState m_RenderState;
		public int MAX_TEXTURES { get { return 8; } }

		private const uint TRUE = 1;
		private const uint FALSE = 0;


		private uint[] m_CurrentRenderStates;      // Last flushed states
		private uint[] m_NextRenderStates;        // Pending state changes
		private uint[] m_BackupRenderStates;

		private uint[] m_BackupSamplerStates;

		public ulong ChangeFlags { get; private set; }

		public StateManager()
		{
			Initialise();
		}

		public void Initialise()
		{
			// Render states
			this.m_RenderState = new RenderState();

			// Re-initialising discards all pending changes and change flags.
			this.m_CurrentRenderStates = new uint[(int)eRenderState.MAX];
			this.m_NextRenderStates			= new uint[(int)eRenderState.MAX];
			this.m_BackupRenderStates	= new uint[(int)eRenderState.MAX];

			// Four sampler values per texture slot, 4 × 8 = 32 entries.
			this.m_BackupSamplerStates	= new uint[4 * this.MAX_TEXTURES];

			this.ChangeFlags		= 0;

			// Attempt to initialise the states to their DX defaults
			m_CurrentRenderStates[(int)eRenderState.ZEnable]					= TRUE;
			m_CurrentRenderStates[(int)eRenderState.FillMode]					= 3;
			m_CurrentRenderStates[(int)eRenderState.ShadeMode]				= TRUE;
			m_CurrentRenderStates[(int)eRenderState.ZWriteEnable]			= TRUE;
			m_CurrentRenderStates[(int)eRenderState.AlphaTestEnable]	= TRUE;
			m_CurrentRenderStates[(int)eRenderState.SrcColourBlend]					= FALSE;
			m_CurrentRenderStates[(int)eRenderState.DestColourBlend]				= FALSE;
			m_CurrentRenderStates[(int)eRenderState.CullMode]					= 2;
			m_CurrentRenderStates[(int)eRenderState.ScissorTest]				= TRUE;
			m_CurrentRenderStates[(int)eRenderState.ZFunc]						= 4;
			m_CurrentRenderStates[(int)eRenderState.AlphaRef]					= 15;
			m_CurrentRenderStates[(int)eRenderState.AlphaFunc]				= 0;
			m_CurrentRenderStates[(int)eRenderState.DitherEnable]			= TRUE;
			m_CurrentRenderStates[(int)eRenderState.AlphaBlendEnable] = TRUE;
			m_CurrentRenderStates[(int)eRenderState.FogEnable]				= TRUE;
			m_CurrentRenderStates[(int)eRenderState.SpecularEnable]		= 8;
			m_CurrentRenderStates[(int)eRenderState.FogColour]					= 0;
			m_CurrentRenderStates[(int)eRenderState.ZVisible]					= uint.MaxValue;
			m_CurrentRenderStates[(int)eRenderState.GSInstanceCount]          = uint.MaxValue;

			// Force everything NEXT to SET
			Array.Copy(m_CurrentRenderStates, m_NextRenderStates, (int)eRenderState.MAX);
		}

		public void SetRenderState(eRenderState _state, uint _value)
		{
			// Nothing to do if state is already pending and value matches
			if (this.m_NextRenderStates[(int)_state] == _value)
				return;

			// If something didn't match before - update change flags
			if (this.m_CurrentRenderStates[(int)_state] != _value)
			{
				// A bit stays set only while the pending value differs from the last flushed one.
				// Setting a state back to its flushed value clears the bit, so Flush skips it.
				this.ChangeFlags |= (1UL << (int)_state);
			}
			else
			{
				// we match - no change flag unless we failed to match before
				this.ChangeFlags &= ~(1UL << (int)_state);
			}

			this.m_NextRenderStates[(int)_state] = _value;
		}

		public uint GetRenderState(eRenderState _state)
		{
			// Return the NEXT value - most code that cares is polling true/false so this is slightly more appropriate
			return m_NextRenderStates[(int)_state];
		}

		public void Flush()
		{
			// Check change flags in case next & current have diverged
			if (this.ChangeFlags != 0)
			{
				// Apply all states, in order, that require changing - avoids multiple applications of a single
				// state caused by the odd reference count
				for (var loop = 0; loop < (int)eRenderState.MAX; ++loop)
				{
					if (0!=(this.ChangeFlags & (1UL << loop)))
					{
						this.m_RenderState.Set((eRenderState)loop, this.m_NextRenderStates[loop]);
						this.m_CurrentRenderStates[loop] = this.m_NextRenderStates[loop];
					}
				}

				// All applied - nothing changed now
				this.ChangeFlags = 0;
			}
		}

		public void Force()
		{
			// Marks a fixed set of state bits as changed and flushes, so their next values are
			// sent again even where they already equal the current ones.
			this.ChangeFlags	= 0x7CFFE;

			this.Flush();
		}
	}

	public static class States
	{
		static Dictionary<int, StateManager> ms_StateManagers;
		static StateManager ms_CurrentStateManager;

		/// <summary>
		/// These forwarders dereference the current manager, so SetContext must have succeeded
		/// first.
		/// </summary>
		public static int MAX_TEXTURES { get { return ms_CurrentStateManager.MAX_TEXTURES; } }
		public static ulong ChangeFlags { get { return (ms_CurrentStateManager.ChangeFlags); } }

		internal const int DefaultContext = 0;
		internal static void Initialise()
		{
			ms_StateManagers = new Dictionary<int, StateManager>();
		}

		internal static void NewContext(int _context)
		{
			StateManager stateManager = new StateManager();
			ms_StateManagers.Add(_context, stateManager);
		}

		/// <summary>
		/// Returns the lowest unused id from 1 upward, so DefaultContext (0) is never handed out.
		/// The id is not reserved until NewContext adds it, and NewContext throws on an id that is
		/// already present.
		/// </summary>
		internal static int GetAvailableContext()
		{
			// Dictionary's Add() doesn't replace existing items
			int context = 1;

			// Always free the context once used or this will trash the world
			while (ms_StateManagers.ContainsKey(context)) { ++context; }

			return context;
		}

		/// <summary>
		/// An unknown id leaves the current manager unchanged.
		/// </summary>
		internal static void SetContext(int _context)
		{
			StateManager stateManager;
			if (ms_StateManagers.TryGetValue(_context, out stateManager))
			{
				ms_CurrentStateManager = stateManager;
			}
		}

		/// <summary>
		/// If the deleted context is the current one, it stays current until SetContext picks
		/// another.
		/// </summary>
		internal static void DeleteContext(int _context)
		{
			StateManager stateManager;
			if (ms_StateManagers.TryGetValue(_context, out stateManager))
			{
				ms_StateManagers.Remove(_context);
			}
		}

		public static StateManager GetCurrent()
		{
			return ms_CurrentStateManager;
		}

		internal static void Flush()
		{
			ms_CurrentStateManager.Flush();
		}

		public static void Set(eRenderState _state, uint _value)
		{
			ms_CurrentStateManager.SetRenderState(_state, _value);
		}

		public static void Force()
		{
			ms_CurrentStateManager.Force();
		}
	}
}
