using System.Runtime.CompilerServices;
using Engine = Core.CoreOS.Audio.YYAL.YYAL;

namespace SolbeTec.Resources
{
    /// <summary>
    /// The audio engine side of a sequence's emitters and audio tracks: each emitter gets an engine
    /// emitter (made on first use, freed with it) whose gain, pitch, place and falloff the canvas sets
    /// as the playhead moves, and each audio track an engine bus its emitter plays through.
    /// </summary>
    public static class AudioEmitterPlayback
    {
        /// <summary>An engine handle freed when the resource holding it goes.</summary>
        private sealed class EngineHandle
        {
            public readonly int Value;
            private readonly bool m_bus;

            public EngineHandle(int _value, bool _bus)
            {
                Value = _value;
                m_bus = _bus;
            }

            ~EngineHandle()
            {
                if (m_bus)
                    Engine.BusFree(Value);
                else
                    Engine.EmitterFree(Value);
            }
        }

        private static readonly ConditionalWeakTable<GMAudioEmitter, EngineHandle> ms_emitters = new ConditionalWeakTable<GMAudioEmitter, EngineHandle>();
        private static readonly ConditionalWeakTable<GMAudioTrack, EngineHandle> ms_buses = new ConditionalWeakTable<GMAudioTrack, EngineHandle>();

        extension(GMAudioEmitter _emitter)
        {
            /// <summary>The engine emitter's handle (-1 when the engine has none to give).</summary>
            public int Handle => ms_emitters.GetValue(_emitter, _e => new EngineHandle(Engine.EmitterCreate(), false)).Value;

            /// <summary>Plays the emitter's sounds through the bus.</summary>
            public void LinkToBus(int _bus) => Engine.EmitterSetBus(_emitter.Handle, _bus);

            public void SetGain(float _gain) => Engine.EmitterSetGain(_emitter.Handle, _gain);

            public void SetPitch(float _pitch) => Engine.EmitterSetPitch(_emitter.Handle, _pitch);

            public void SetPosition(float _x, float _y, float _z) => Engine.EmitterSetPosition(_emitter.Handle, _x, _y, _z);

            /// <summary>Full gain up to _ref away, fading by _factor to silence at _max.</summary>
            public void SetFalloff(float _ref, float _max, float _factor) => Engine.EmitterSetFalloff(_emitter.Handle, _ref, _max, _factor);
        }

        extension(GMAudioTrack _track)
        {
            /// <summary>The engine bus of the track (its effect tracks' bus).</summary>
            public int Bus => ms_buses.GetValue(_track, _t => new EngineHandle(Engine.BusCreate(), true)).Value;
        }
    }
}
