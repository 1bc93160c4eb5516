/*
 * Holds a font resource's settings in private fields. Each is exposed through a property whose
 * getter asks GetConfigProperty for the value stored under the property's name, and whose setter
 * stores through SetConfigProperty and then raises Throw_OnChange with that same name. The kerning
 * pairs are child models: copying, registration, dirty tracking, config deltas, deletion,
 * destruction, disposal and finalisation all walk m_kerningPairs and forward to each non-null
 * pair, usually before the base version runs. The ranges list is copied and included in config
 * pushes and pops, but is never walked as child models.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.Serialization;
using SolbeTec.Core.Utils;
using SolbeTec.MVC;

namespace SolbeTec.MVCFormat
{
	#region Model

	/// <summary>
	/// Data of a GMFont: the values its controller (GMFont_Controller) edits and its view
	/// (GMFont_View) shows.
	/// </summary>
	[DataContract]
	public partial class GMFont_Model : GMResource_Model
	{
		/// <summary>
		/// Parsed anew on every read. The two constructors that build a fresh model stamp
		/// m_mvcversion with it; the cloning constructor leaves the version to its base
		/// constructor.
		/// </summary>
		internal static new MVCVersion LatestMVCVersion { get { return MVCVersion.Parse("1.0"); } }

		/// <summary>
		/// Owned child models. Copy clones each entry, and the tree-wide methods below forward
		/// deletion, destruction, disposal, registration, dirty checks and config deltas to every
		/// non-null entry.
		/// </summary>
		private List<GMKerningPair_Model> m_kerningPairs = new List<GMKerningPair_Model>();
		/// <summary>
		/// A plain list of ipoint entries. Config pushes and pops restore and record its changes,
		/// but it is never walked as a set of child models.
		/// </summary>
		private List<ipoint> m_ranges = new List<ipoint>();
		private bool m_isImporting;
		private eFontHinting m_hinting;
		private eGlyphOperations m_glyphOperations;
		private eFontInterpreter m_interpreter;
		private eFixedPointRounding m_pointRounding;
		/// <summary>
		/// The string fields start empty rather than null, so a new model returns empty strings
		/// until a setter, Copy or OverwriteWithModel writes something else.
		/// </summary>
		private string m_fontName = "";
		private string m_styleName = "";
		private float m_size;
		private bool m_bold;
		private bool m_italic;
		private int m_charset;
		private eAntiAliasMode m_AntiAlias;
		private int m_first;
		private int m_last;
		private string m_sampleText = "";
		private bool m_includeTTF;
		private string m_TTFName = "";
		private Guid m_textureGroupId;
		private int m_ascenderOffset;
		private bool m_regenerateBitmap;
		private bool m_maintainGms1Font;

		/// <summary>
		/// Created lazily on first read through CreateController. The as-cast yields null if the
		/// created object is not a GMFont_Controller. The view property works the same way through
		/// CreateView.
		/// </summary>
		public new GMFont_Controller controller { get { if (m_controller == null) { CreateController(); } return m_controller as GMFont_Controller; } }
		public new GMFont_View view { get { if (m_view == null) { CreateView(); } return m_view as GMFont_View; } }

		/// <summary>
		/// Both members hide the base ones: parentType names the base model type, and parent
		/// returns this same object typed as that base model.
		/// </summary>
		public new Type parentType { get { return typeof(GMResource_Model); } }
		public new GMResource_Model parent { get { return this; } }

		#region Construction
		public GMFont_Model() : base()
		{
			m_modelName = "GMFont";
			m_mvcversion = LatestMVCVersion;
		}

		public GMFont_Model(Guid _id, ModelManager _pModelManager) : base(_id, _pModelManager)
		{
			m_modelName = "GMFont";
			m_mvcversion = LatestMVCVersion;
		}

		/// <summary>
		/// The source model goes to the base constructor; this constructor itself sets only the
		/// model name.
		/// </summary>
		public GMFont_Model(Guid _id, ModelManager _pModelManager, GMFont_Model _cloneModel) : base(_id, _pModelManager, _cloneModel)
		{
			m_modelName = "GMFont";
		}

		#endregion Construction

		#region Properties
		/// <summary>
		/// Unlike the scalar properties, the collection setters have no equality check, so every
		/// accepted assignment raises a change event, even when the same list is assigned again.
		/// Writes are silently dropped while the model is locked or deleted.
		/// </summary>
		[DataMember]
		public List<GMKerningPair_Model> kerningPairs
		{
			get { return (List<GMKerningPair_Model>)GetConfigProperty("kerningPairs", m_kerningPairs); }
			set { if (!m_locked && !m_deleted) { SetConfigProperty("kerningPairs", value, ref m_kerningPairs); Throw_OnChange("kerningPairs"); } }
		}

		[DataMember]
		public List<ipoint> ranges
		{
			get { return (List<ipoint>)GetConfigProperty("ranges", m_ranges); }
			set { if (!m_locked && !m_deleted) { SetConfigProperty("ranges", value, ref m_ranges); Throw_OnChange("ranges"); } }
		}

		/// <summary>
		/// Pattern shared by every scalar property: the setter does nothing when the model is
		/// locked or deleted, or when ComparePropertyValue finds the new value equal to the
		/// getter's current result. So a write that changes nothing raises no event. The comparison
		/// uses the getter rather than the field, so it sees the value that GetConfigProperty
		/// returns.
		/// </summary>
		[DataMember]
		public bool isImporting
		{
			get { return (bool)GetConfigProperty("isImporting", m_isImporting); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, isImporting)) { SetConfigProperty("isImporting", value, ref m_isImporting); Throw_OnChange("isImporting"); } }
		}

		[DataMember]
		public eFontHinting hinting
		{
			get { return (eFontHinting)GetConfigProperty("hinting", m_hinting); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, hinting)) { SetConfigProperty("hinting", value, ref m_hinting); Throw_OnChange("hinting"); } }
		}

		[DataMember]
		public eGlyphOperations glyphOperations
		{
			get { return (eGlyphOperations)GetConfigProperty("glyphOperations", m_glyphOperations); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, glyphOperations)) { SetConfigProperty("glyphOperations", value, ref m_glyphOperations); Throw_OnChange("glyphOperations"); } }
		}

		[DataMember]
		public eFontInterpreter interpreter
		{
			get { return (eFontInterpreter)GetConfigProperty("interpreter", m_interpreter); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, interpreter)) { SetConfigProperty("interpreter", value, ref m_interpreter); Throw_OnChange("interpreter"); } }
		}

		[DataMember]
		public eFixedPointRounding pointRounding
		{
			get { return (eFixedPointRounding)GetConfigProperty("pointRounding", m_pointRounding); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, pointRounding)) { SetConfigProperty("pointRounding", value, ref m_pointRounding); Throw_OnChange("pointRounding"); } }
		}

		/// <summary>
		/// The name string passed to GetConfigProperty, SetConfigProperty and Throw_OnChange must
		/// match the one used in Copy and OverwriteWithModel. Otherwise change notifications and
		/// stored values refer to different keys.
		/// </summary>
		[DataMember]
		public string fontName
		{
			get { return (string)GetConfigProperty("fontName", m_fontName); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, fontName)) { SetConfigProperty("fontName", value, ref m_fontName); Throw_OnChange("fontName"); } }
		}

		[DataMember]
		public string styleName
		{
			get { return (string)GetConfigProperty("styleName", m_styleName); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, styleName)) { SetConfigProperty("styleName", value, ref m_styleName); Throw_OnChange("styleName"); } }
		}

		[DataMember]
		public float size
		{
			get { return (float)GetConfigProperty("size", m_size); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, size)) { SetConfigProperty("size", value, ref m_size); Throw_OnChange("size"); } }
		}

		[DataMember]
		public bool bold
		{
			get { return (bool)GetConfigProperty("bold", m_bold); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, bold)) { SetConfigProperty("bold", value, ref m_bold); Throw_OnChange("bold"); } }
		}

		[DataMember]
		public bool italic
		{
			get { return (bool)GetConfigProperty("italic", m_italic); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, italic)) { SetConfigProperty("italic", value, ref m_italic); Throw_OnChange("italic"); } }
		}

		[DataMember]
		public int charset
		{
			get { return (int)GetConfigProperty("charset", m_charset); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, charset)) { SetConfigProperty("charset", value, ref m_charset); Throw_OnChange("charset"); } }
		}

		[DataMember]
		public eAntiAliasMode AntiAlias
		{
			get { return (eAntiAliasMode)GetConfigProperty("AntiAlias", m_AntiAlias); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, AntiAlias)) { SetConfigProperty("AntiAlias", value, ref m_AntiAlias); Throw_OnChange("AntiAlias"); } }
		}

		[DataMember]
		public int first
		{
			get { return (int)GetConfigProperty("first", m_first); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, first)) { SetConfigProperty("first", value, ref m_first); Throw_OnChange("first"); } }
		}

		[DataMember]
		public int last
		{
			get { return (int)GetConfigProperty("last", m_last); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, last)) { SetConfigProperty("last", value, ref m_last); Throw_OnChange("last"); } }
		}

		[DataMember]
		public string sampleText
		{
			get { return (string)GetConfigProperty("sampleText", m_sampleText); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, sampleText)) { SetConfigProperty("sampleText", value, ref m_sampleText); Throw_OnChange("sampleText"); } }
		}

		[DataMember]
		public bool includeTTF
		{
			get { return (bool)GetConfigProperty("includeTTF", m_includeTTF); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, includeTTF)) { SetConfigProperty("includeTTF", value, ref m_includeTTF); Throw_OnChange("includeTTF"); } }
		}

		[DataMember]
		public string TTFName
		{
			get { return (string)GetConfigProperty("TTFName", m_TTFName); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, TTFName)) { SetConfigProperty("TTFName", value, ref m_TTFName); Throw_OnChange("TTFName"); } }
		}

		[DataMember]
		public Guid textureGroupId
		{
			get { return (Guid)GetConfigProperty("textureGroupId", m_textureGroupId); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, textureGroupId)) { SetConfigProperty("textureGroupId", value, ref m_textureGroupId); Throw_OnChange("textureGroupId"); } }
		}

		[DataMember]
		public int ascenderOffset
		{
			get { return (int)GetConfigProperty("ascenderOffset", m_ascenderOffset); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, ascenderOffset)) { SetConfigProperty("ascenderOffset", value, ref m_ascenderOffset); Throw_OnChange("ascenderOffset"); } }
		}

		[DataMember]
		public bool regenerateBitmap
		{
			get { return (bool)GetConfigProperty("regenerateBitmap", m_regenerateBitmap); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, regenerateBitmap)) { SetConfigProperty("regenerateBitmap", value, ref m_regenerateBitmap); Throw_OnChange("regenerateBitmap"); } }
		}

		[DataMember]
		public bool maintainGms1Font
		{
			get { return (bool)GetConfigProperty("maintainGms1Font", m_maintainGms1Font); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, maintainGms1Font)) { SetConfigProperty("maintainGms1Font", value, ref m_maintainGms1Font); Throw_OnChange("maintainGms1Font"); } }
		}

		#endregion Properties

		#region MVC Functions
		/// <summary>
		/// Writes straight into the fields, so the lock, deleted and equality checks of the setters
		/// are bypassed. The base state is copied first. If the source is not a GMFont_Model, only
		/// that base part is copied. A scalar raises an event only when it differs: copying bold
		/// false over false raises nothing. Both collections always raise one when _sendEvents is
		/// true.
		/// </summary>
		public override void Copy(ModelBase _copyModel, bool _sendEvents = true)
		{
			base.Copy(_copyModel, _sendEvents);
			GMFont_Model copyModel = _copyModel as GMFont_Model;
			if (copyModel != null)
			{
				// Each kerning pair is replaced by its own Clone, and null entries stay null, so
				// the two fonts never share pair objects. A null source list leaves this list
				// null.
				m_kerningPairs = copyModel.m_kerningPairs?.ConvertAll(_m => _m != null ? (GMKerningPair_Model)_m.Clone() : null); if (_sendEvents) { Throw_OnChange("kerningPairs"); }
				// A new list holding the source's entries. The two models do not share the list
				// object itself, and a null source stays null.
				m_ranges = copyModel.m_ranges != null ? new List<ipoint>(copyModel.m_ranges) : null; if (_sendEvents) { Throw_OnChange("ranges"); }
				if (!ComparePropertyValue(m_isImporting, copyModel.m_isImporting)) { m_isImporting = copyModel.m_isImporting; if (_sendEvents) { Throw_OnChange("isImporting"); } }
				if (!ComparePropertyValue(m_hinting, copyModel.m_hinting)) { m_hinting = copyModel.m_hinting; if (_sendEvents) { Throw_OnChange("hinting"); } }
				if (!ComparePropertyValue(m_glyphOperations, copyModel.m_glyphOperations)) { m_glyphOperations = copyModel.m_glyphOperations; if (_sendEvents) { Throw_OnChange("glyphOperations"); } }
				if (!ComparePropertyValue(m_interpreter, copyModel.m_interpreter)) { m_interpreter = copyModel.m_interpreter; if (_sendEvents) { Throw_OnChange("interpreter"); } }
				if (!ComparePropertyValue(m_pointRounding, copyModel.m_pointRounding)) { m_pointRounding = copyModel.m_pointRounding; if (_sendEvents) { Throw_OnChange("pointRounding"); } }
				if (!ComparePropertyValue(m_fontName, copyModel.m_fontName)) { m_fontName = copyModel.m_fontName; if (_sendEvents) { Throw_OnChange("fontName"); } }
				if (!ComparePropertyValue(m_styleName, copyModel.m_styleName)) { m_styleName = copyModel.m_styleName; if (_sendEvents) { Throw_OnChange("styleName"); } }
				if (!ComparePropertyValue(m_size, copyModel.m_size)) { m_size = copyModel.m_size; if (_sendEvents) { Throw_OnChange("size"); } }
				if (!ComparePropertyValue(m_bold, copyModel.m_bold)) { m_bold = copyModel.m_bold; if (_sendEvents) { Throw_OnChange("bold"); } }
				if (!ComparePropertyValue(m_italic, copyModel.m_italic)) { m_italic = copyModel.m_italic; if (_sendEvents) { Throw_OnChange("italic"); } }
				if (!ComparePropertyValue(m_charset, copyModel.m_charset)) { m_charset = copyModel.m_charset; if (_sendEvents) { Throw_OnChange("charset"); } }
				if (!ComparePropertyValue(m_AntiAlias, copyModel.m_AntiAlias)) { m_AntiAlias = copyModel.m_AntiAlias; if (_sendEvents) { Throw_OnChange("AntiAlias"); } }
				if (!ComparePropertyValue(m_first, copyModel.m_first)) { m_first = copyModel.m_first; if (_sendEvents) { Throw_OnChange("first"); } }
				if (!ComparePropertyValue(m_last, copyModel.m_last)) { m_last = copyModel.m_last; if (_sendEvents) { Throw_OnChange("last"); } }
				if (!ComparePropertyValue(m_sampleText, copyModel.m_sampleText)) { m_sampleText = copyModel.m_sampleText; if (_sendEvents) { Throw_OnChange("sampleText"); } }
				if (!ComparePropertyValue(m_includeTTF, copyModel.m_includeTTF)) { m_includeTTF = copyModel.m_includeTTF; if (_sendEvents) { Throw_OnChange("includeTTF"); } }
				if (!ComparePropertyValue(m_TTFName, copyModel.m_TTFName)) { m_TTFName = copyModel.m_TTFName; if (_sendEvents) { Throw_OnChange("TTFName"); } }
				if (!ComparePropertyValue(m_textureGroupId, copyModel.m_textureGroupId)) { m_textureGroupId = copyModel.m_textureGroupId; if (_sendEvents) { Throw_OnChange("textureGroupId"); } }
				if (!ComparePropertyValue(m_ascenderOffset, copyModel.m_ascenderOffset)) { m_ascenderOffset = copyModel.m_ascenderOffset; if (_sendEvents) { Throw_OnChange("ascenderOffset"); } }
				if (!ComparePropertyValue(m_regenerateBitmap, copyModel.m_regenerateBitmap)) { m_regenerateBitmap = copyModel.m_regenerateBitmap; if (_sendEvents) { Throw_OnChange("regenerateBitmap"); } }
				if (!ComparePropertyValue(m_maintainGms1Font, copyModel.m_maintainGms1Font)) { m_maintainGms1Font = copyModel.m_maintainGms1Font; if (_sendEvents) { Throw_OnChange("maintainGms1Font"); } }
			}
		}

		/// <summary>
		/// Makes the same field-by-field transfer as Copy, but raises no events; each change is
		/// appended to _changeList for the caller to handle. Both collection names are always
		/// added. A scalar name is added only when its value actually differed, so overwriting with
		/// an identical font adds just the two collection entries beyond whatever the base adds.
		/// </summary>
		internal override void OverwriteWithModel(ModelBase _copyModel, List<ModelPropertyChange> _changeList)
		{
			base.OverwriteWithModel(_copyModel, _changeList);
			GMFont_Model copyModel = _copyModel as GMFont_Model;
			if (copyModel != null)
			{
				// Unlike Copy, the new list holds the source's own kerning pair objects rather
				// than clones. After this call both fonts reference the same pair instances.
				m_kerningPairs = copyModel.m_kerningPairs != null ? new List<GMKerningPair_Model>(copyModel.m_kerningPairs) : null; _changeList.Add(new ModelPropertyChange(this, "kerningPairs"));
				m_ranges = copyModel.m_ranges != null ? new List<ipoint>(copyModel.m_ranges) : null; _changeList.Add(new ModelPropertyChange(this, "ranges"));
				if (!ComparePropertyValue(m_isImporting, copyModel.m_isImporting)) { m_isImporting = copyModel.m_isImporting; _changeList.Add(new ModelPropertyChange(this, "isImporting")); }
				if (!ComparePropertyValue(m_hinting, copyModel.m_hinting)) { m_hinting = copyModel.m_hinting; _changeList.Add(new ModelPropertyChange(this, "hinting")); }
				if (!ComparePropertyValue(m_glyphOperations, copyModel.m_glyphOperations)) { m_glyphOperations = copyModel.m_glyphOperations; _changeList.Add(new ModelPropertyChange(this, "glyphOperations")); }
				if (!ComparePropertyValue(m_interpreter, copyModel.m_interpreter)) { m_interpreter = copyModel.m_interpreter; _changeList.Add(new ModelPropertyChange(this, "interpreter")); }
				if (!ComparePropertyValue(m_pointRounding, copyModel.m_pointRounding)) { m_pointRounding = copyModel.m_pointRounding; _changeList.Add(new ModelPropertyChange(this, "pointRounding")); }
				if (!ComparePropertyValue(m_fontName, copyModel.m_fontName)) { m_fontName = copyModel.m_fontName; _changeList.Add(new ModelPropertyChange(this, "fontName")); }
				if (!ComparePropertyValue(m_styleName, copyModel.m_styleName)) { m_styleName = copyModel.m_styleName; _changeList.Add(new ModelPropertyChange(this, "styleName")); }
				if (!ComparePropertyValue(m_size, copyModel.m_size)) { m_size = copyModel.m_size; _changeList.Add(new ModelPropertyChange(this, "size")); }
				if (!ComparePropertyValue(m_bold, copyModel.m_bold)) { m_bold = copyModel.m_bold; _changeList.Add(new ModelPropertyChange(this, "bold")); }
				if (!ComparePropertyValue(m_italic, copyModel.m_italic)) { m_italic = copyModel.m_italic; _changeList.Add(new ModelPropertyChange(this, "italic")); }
				if (!ComparePropertyValue(m_charset, copyModel.m_charset)) { m_charset = copyModel.m_charset; _changeList.Add(new ModelPropertyChange(this, "charset")); }
				if (!ComparePropertyValue(m_AntiAlias, copyModel.m_AntiAlias)) { m_AntiAlias = copyModel.m_AntiAlias; _changeList.Add(new ModelPropertyChange(this, "AntiAlias")); }
				if (!ComparePropertyValue(m_first, copyModel.m_first)) { m_first = copyModel.m_first; _changeList.Add(new ModelPropertyChange(this, "first")); }
				if (!ComparePropertyValue(m_last, copyModel.m_last)) { m_last = copyModel.m_last; _changeList.Add(new ModelPropertyChange(this, "last")); }
				if (!ComparePropertyValue(m_sampleText, copyModel.m_sampleText)) { m_sampleText = copyModel.m_sampleText; _changeList.Add(new ModelPropertyChange(this, "sampleText")); }
				if (!ComparePropertyValue(m_includeTTF, copyModel.m_includeTTF)) { m_includeTTF = copyModel.m_includeTTF; _changeList.Add(new ModelPropertyChange(this, "includeTTF")); }
				if (!ComparePropertyValue(m_TTFName, copyModel.m_TTFName)) { m_TTFName = copyModel.m_TTFName; _changeList.Add(new ModelPropertyChange(this, "TTFName")); }
				if (!ComparePropertyValue(m_textureGroupId, copyModel.m_textureGroupId)) { m_textureGroupId = copyModel.m_textureGroupId; _changeList.Add(new ModelPropertyChange(this, "textureGroupId")); }
				if (!ComparePropertyValue(m_ascenderOffset, copyModel.m_ascenderOffset)) { m_ascenderOffset = copyModel.m_ascenderOffset; _changeList.Add(new ModelPropertyChange(this, "ascenderOffset")); }
				if (!ComparePropertyValue(m_regenerateBitmap, copyModel.m_regenerateBitmap)) { m_regenerateBitmap = copyModel.m_regenerateBitmap; _changeList.Add(new ModelPropertyChange(this, "regenerateBitmap")); }
				if (!ComparePropertyValue(m_maintainGms1Font, copyModel.m_maintainGms1Font)) { m_maintainGms1Font = copyModel.m_maintainGms1Font; _changeList.Add(new ModelPropertyChange(this, "maintainGms1Font")); }
			}
		}

		/// <summary>
		/// Extends the base list depth first: each non-null pair is followed by all of its own
		/// sub-models. With two pairs that have no children of their own, the result is the base
		/// list plus those two pairs in list order.
		/// </summary>
		public override List<ModelBase> AllSubMVCModels()
		{
			List<ModelBase> submodels = base.AllSubMVCModels();
			if (m_kerningPairs != null) { foreach (GMKerningPair_Model subModel in m_kerningPairs) { if (subModel != null) { submodels.Add(subModel); submodels.AddRange(subModel.AllSubMVCModels()); } } }
			return submodels;
		}

		protected override void CreateController() { m_controller = CreateAccess(typeof(GMFont_Controller)); }

		protected override void CreateView() { m_view = CreateAccess(typeof(GMFont_View)); }

		/// <summary>
		/// Children are deleted before the base call, iterating the live list.
		/// </summary>
		internal override void DeleteMVCObjectReferences()
		{
			if (m_kerningPairs != null) { foreach (GMKerningPair_Model subModel in m_kerningPairs) { if (subModel != null) { subModel.Delete(); } } }
			base.DeleteMVCObjectReferences();
		}

		internal override void DestroyMVCObjectReferences()
		{
			// Iterates a snapshot, so changes to m_kerningPairs made while a pair is destroyed
			// cannot break the enumeration. Disposal below uses the same snapshot approach.
			if (m_kerningPairs != null) { foreach (GMKerningPair_Model subModel in new List<GMKerningPair_Model>(m_kerningPairs)) { if (subModel != null) { subModel.Destroy(); } } }
			base.DestroyMVCObjectReferences();
		}

		internal override void DisposeMVCObjectReferences()
		{
			if (m_kerningPairs != null) { foreach (GMKerningPair_Model subModel in new List<GMKerningPair_Model>(m_kerningPairs)) { if (subModel != null) { subModel.Dispose(); } } }
			base.DisposeMVCObjectReferences();
		}

		/// <summary>
		/// Acts only when a delta is stored under _configName. It restores that delta's recorded
		/// list changes into both collections, then lets the base class handle its own collections.
		/// </summary>
		internal override void PushConfig_Collections(string _configName)
		{
			ConfigDelta config;
			if (ConfigDeltas.TryGetValue(_configName, out config))
			{
				config.RestoreListChanges(m_kerningPairs, "kerningPairs");
				config.RestoreListChanges(m_ranges, "ranges");
			}
			base.PushConfig_Collections(_configName);
		}

		internal override void PopConfig_Collections()
		{
			// Reads the delta on top of ConfigStack without removing it and records the current
			// list changes into it. With an empty stack only the base call runs.
			if (ConfigStack.Count > 0)
			{
				ConfigDelta config = ConfigStack.Peek();
				config.EnumerateListChanges(m_kerningPairs, "kerningPairs");
				config.EnumerateListChanges(m_ranges, "ranges");
			}
			base.PopConfig_Collections();
		}

		/// <summary>
		/// Appends "kerningPairs" to the base class's names when ListHasDeltaChanges reports
		/// changes for the given config.
		/// </summary>
		protected override List<string> CollectionsWithDeltaChanges(string _configName)
		{
			List<string> fieldNames = base.CollectionsWithDeltaChanges(_configName);
			if (ListHasDeltaChanges(m_kerningPairs, _configName)) { fieldNames.Add("kerningPairs"); }
			return fieldNames;
		}

		/// <summary>
		/// Invokes the reflected method on every non-null kerning pair, passing the same argument
		/// array to each. The base version is not called here.
		/// </summary>
		protected override void MVCConfigsFunction(MethodBase _method, object[] _params)
		{
			if (m_kerningPairs != null) { foreach (GMKerningPair_Model subModel in m_kerningPairs) { if (subModel != null) { _method.Invoke(subModel, _params); } } }
		}

		/// <summary>
		/// Each pair merges its own deltas into the shared dictionary, which is keyed first by
		/// config name and then by Guid.
		/// </summary>
		protected override void AddSubMVCDeltas(Dictionary<string, Dictionary<Guid, ConfigDelta>> _configDeltas)
		{
			if (m_kerningPairs != null) { foreach (GMKerningPair_Model subModel in m_kerningPairs) { if (subModel != null) { subModel.AbsorbConfigDeltas(_configDeltas); } } }
		}

		/// <summary>
		/// Pairs clear their delta for this config before the base class clears its own.
		/// </summary>
		protected override void ClearSubMVCConfigDeltas(string _config)
		{
			if (m_kerningPairs != null) { foreach (GMKerningPair_Model subModel in m_kerningPairs) { if (subModel != null) { subModel.ClearConfigDelta(_config); } } }
			base.ClearSubMVCConfigDeltas(_config);
		}

		/// <summary>
		/// Returns true at the first dirty pair. The base check runs only when no pair is dirty.
		/// </summary>
		protected override bool CheckSubMVCDirty()
		{
			if (m_kerningPairs != null) { foreach (GMKerningPair_Model subModel in m_kerningPairs) { if (subModel != null) { if (subModel.CheckDirty()) { return true; }; } } }
			return base.CheckSubMVCDirty();
		}

		/// <summary>
		/// Every non-null pair receives the same dirty flag before the base class applies it.
		/// </summary>
		protected override void SetSubMVCDirty(bool _dirty)
		{
			if (m_kerningPairs != null) { foreach (GMKerningPair_Model subModel in m_kerningPairs) { if (subModel != null) { subModel.SetDirty(_dirty, true); } } }
			base.SetSubMVCDirty(_dirty);
		}

		/// <summary>
		/// When ModelManager is null, registration with it is skipped, but each pair is still asked
		/// to register its own sub-models.
		/// </summary>
		public override void RegisterSubMVCModels()
		{
			if (m_kerningPairs != null) { foreach (GMKerningPair_Model subModel in m_kerningPairs) { if (subModel != null) { ModelManager?.RegisterObject(subModel); subModel.RegisterSubMVCModels(); } } }
			base.RegisterSubMVCModels();
		}

		internal override void ReregisterSubMVCModels()
		{
			if (m_kerningPairs != null) { foreach (GMKerningPair_Model subModel in m_kerningPairs) { if (subModel != null) { ModelManager?.ReregisterObject(subModel); subModel.ReregisterSubMVCModels(); } } }
			base.ReregisterSubMVCModels();
		}

		/// <summary>
		/// Pairs are finalised before the base model.
		/// </summary>
		public override void Finalise()
		{
			if (m_kerningPairs != null) { foreach (GMKerningPair_Model subModel in m_kerningPairs) { if (subModel != null) { subModel.Finalise(); } } }
			base.Finalise();
		}

		/// <summary>
		/// Hides the base Clone to return the font type. The cast throws if the base returns an
		/// object of another type.
		/// </summary>
		public new GMFont_Model Clone() { return (GMFont_Model)base.Clone(); }
		#endregion MVC Functions

		#region User Code
		/// <summary>
		/// Glyph models keyed by int. Unlike kerningPairs, Copy and OverwriteWithModel do not
		/// transfer this dictionary, and the tree-wide methods above do not walk it.
		/// </summary>
		private Dictionary<int, GMGlyph_Model> m_glyphs = new Dictionary<int, GMGlyph_Model>();
		[DataMember]
		public Dictionary<int, GMGlyph_Model> glyphs
		{
			// No equality check, so every accepted assignment raises a change event. Writes are
			// dropped while the model is locked or deleted.
			get { return (Dictionary<int, GMGlyph_Model>)GetConfigProperty("glyphs", m_glyphs); }
			set { if (!m_locked && !m_deleted) { SetConfigProperty("glyphs", value, ref m_glyphs); Throw_OnChange("glyphs"); } }
		}
		#endregion User Code
	}

	#endregion Model
}
