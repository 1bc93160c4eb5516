using System;
using System.Runtime.Serialization;
using Newtonsoft.Json;

namespace SolbeTec.Resources
{
	/// <summary>
	/// A particle system asset: a list of emitters and the origin the system is placed by.
	/// </summary>
	[DataContract]
	public partial class GMParticleSystem : ResourceBase
	{
		private int m_xorigin;
		[DataMember]
		public int xorigin { get { return GetValue(m_xorigin); } set { SetValueAndThrowChange(value, ref m_xorigin); } }
		private int m_yorigin;
		[DataMember]
		public int yorigin { get { return GetValue(m_yorigin); } set { SetValueAndThrowChange(value, ref m_yorigin); } }
		private ResourceList<GMPSEmitter> m_emitters = new ResourceList<GMPSEmitter>();
		[DataMember]
		public ResourceList<GMPSEmitter> emitters { get { return GetValue(m_emitters); } set { SetValueAndAlwaysThrowChange(value, ref m_emitters); } }

		public override string GetDirectory(string _name = null) => FileIO.PathCombine("particles", _name ?? name ?? string.Empty);

		/// <summary>
		/// Adds a new emitter with the given name at _index (at the end when out of range).
		/// </summary>
		public GMPSEmitter AddEmitter(string _name, int _index)
		{
			var emitter = new GMPSEmitter { name = _name, parent = this };
			if (_index < 0 || _index > emitters.Count) emitters.Add(emitter);
			else emitters.Insert(_index, emitter);
			return emitter;
		}

		/// <summary>
		/// The box around every emitter's region, made at least _minSize wide and high about its centre.
		/// </summary>
		public void GetBounds(out float _minX, out float _minY, out float _maxX, out float _maxY, float _minSize)
		{
			_minX = _minY = float.MaxValue;
			_maxX = _maxY = float.MinValue;
			foreach (GMPSEmitter e in emitters)
			{
				if (e == null) continue;
				_minX = Math.Min(_minX, Math.Min(e.xmin, e.xmax));
				_minY = Math.Min(_minY, Math.Min(e.ymin, e.ymax));
				_maxX = Math.Max(_maxX, Math.Max(e.xmin, e.xmax));
				_maxY = Math.Max(_maxY, Math.Max(e.ymin, e.ymax));
			}
			if (_minX > _maxX) { _minX = _maxX = 0; _minY = _maxY = 0; }
			GrowTo(ref _minX, ref _maxX, _minSize);
			GrowTo(ref _minY, ref _maxY, _minSize);
		}

		private static void GrowTo(ref float _min, ref float _max, float _size)
		{
			if (_max - _min >= _size) return;
			float centre = (_min + _max) * 0.5f;
			_min = centre - _size * 0.5f;
			_max = centre + _size * 0.5f;
		}

		protected override void SetIChangeableOwners() { if (emitters != null) emitters.Owner = this; }

		public override void PostDeserialise(GMProject _project)
		{
			base.PostDeserialise(_project);
			foreach (var e in emitters) { if (e == null) continue; e.parent = this; e.PostDeserialise(_project); }
		}
	}

	/// <summary>
	/// One emitter of a particle system: the region it emits from and the emitters spawned on a
	/// particle's death and on each update, which may also be named built-in presets.
	/// </summary>
	[DataContract]
	public partial class GMPSEmitter : ResourceBase
	{
		[DataMember] public float xmin { get; set; }
		[DataMember] public float xmax { get; set; }
		[DataMember] public float ymin { get; set; }
		[DataMember] public float ymax { get; set; }

		[DataMember] public string spawnOnDeathGMPreset { get; set; }
		[DataMember] public string spawnOnUpdateGMPreset { get; set; }
		[DataMember][JsonConverter(typeof(ResourceLinkConverter))] public GMPSEmitter spawnOnDeathId { get; set; }
		[DataMember][JsonConverter(typeof(ResourceLinkConverter))] public GMPSEmitter spawnOnUpdateId { get; set; }
	}
}
