/*
 * Holds thirteen option_ps3_* settings, split across a model, a controller and a view. The model
 * keeps each setting in a private backing field with a default value and reads and writes it
 * through GetConfigProperty and SetConfigProperty, keyed by the property's own name as a string,
 * then raises Throw_OnChange after each accepted write. Copy and OverwriteWithModel pull the
 * backing fields from another model of the same type, either raising change events or collecting
 * ModelPropertyChange records for the caller. The model creates the controller and the view lazily
 * on first access, and both reach the model by casting m_pObject. The controller forwards writes
 * unless the model is locked, and the view only reads.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.Serialization;
using SolbeTec.MVC;
using SolbeTec.Core;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.Inspector;

namespace SolbeTec.MVCFormat
{
/// <summary>
/// DataMember sits on the public properties, not on the m_ fields, so serialization reads and
/// writes these values through the accessors below, including the setter guards.
/// </summary>
[DataContract]
public class GMPS3Options_Model : GMOptionsBase_Model
{
	/// <summary>
	/// Parses a new MVCVersion from "1.0" on every read; the two non-cloning constructors stamp it
	/// into m_mvcversion.
	/// </summary>
	internal new static MVCVersion LatestMVCVersion
	{
		get { return MVCVersion.Parse("1.0"); }
	}
	/// <summary>
	/// Builds the controller on first use through CreateController, then casts with as, so it
	/// yields null if CreateAccess returned some other type.
	/// </summary>
	public new GMPS3Options_Controller controller
	{
		get	{ if(m_controller==null) CreateController(); return m_controller as GMPS3Options_Controller; }
	}
	/// <summary>
	/// Built lazily in the same way as controller, through CreateView, and also cast with as.
	/// </summary>
	public new GMPS3Options_View view
	{
		get	{ if(m_view==null) CreateView(); return m_view as GMPS3Options_View; }
	}
	/// <summary>
	/// Reports the base model type, while parent below returns this same object typed as the base
	/// class.
	/// </summary>
	public new Type parentType
	{
		get { return typeof(GMOptionsBase_Model); }
	}
	public new GMOptionsBase_Model parent
	{
		get {return this;}
	}
	/// <summary>
	/// The same property name string ("option_ps3_version") is used in the getter, the setter,
	/// Copy, OverwriteWithModel and the controller's Inspectable attribute, so renaming a setting
	/// means changing every one of those strings together.
	/// </summary>
	private BuildVersion m_option_ps3_version = new BuildVersion();
	[DataMember] public BuildVersion option_ps3_version
	{
		// The value comes from GetConfigProperty, given the key and the backing field, and is cast
		// to BuildVersion, so whatever that call returns for this key must be a BuildVersion or
		// the cast throws.
		get {return (BuildVersion)GetConfigProperty("option_ps3_version", m_option_ps3_version);}
		// A write is dropped silently if the model is locked, if it is deleted, or if
		// ComparePropertyValue finds the new value equal to the current getter result. Only after
		// SetConfigProperty has run, with the field passed by ref, is the change event raised, so
		// listeners see the stored value.
		set { if(!m_locked && !m_deleted && !ComparePropertyValue(value, option_ps3_version)) {this.SetConfigProperty("option_ps3_version",value,ref m_option_ps3_version); Throw_OnChange("option_ps3_version");} }
	}
	/// <summary>
	/// Default package identifier, used whenever GetConfigProperty falls back to the backing field.
	/// </summary>
	private string m_option_ps3_package_id = "IV0002-NPXS00020_00-GAMEMAKERGAME001";
	[DataMember] public string option_ps3_package_id
	{
		get {return (string)GetConfigProperty("option_ps3_package_id", m_option_ps3_package_id);}
		set { if(!m_locked && !m_deleted && !ComparePropertyValue(value, option_ps3_package_id)) {this.SetConfigProperty("option_ps3_package_id",value,ref m_option_ps3_package_id); Throw_OnChange("option_ps3_package_id");} }
	}
	/// <summary>
	/// Default value until a caller assigns one; the setter accepts any string.
	/// </summary>
	private string m_option_ps3_passcode = "PS3_PASSCODE_PLACEHOLDER";
	[DataMember] public string option_ps3_passcode
	{
		get {return (string)GetConfigProperty("option_ps3_passcode", m_option_ps3_passcode);}
		set { if(!m_locked && !m_deleted && !ComparePropertyValue(value, option_ps3_passcode)) {this.SetConfigProperty("option_ps3_passcode",value,ref m_option_ps3_passcode); Throw_OnChange("option_ps3_passcode");} }
	}
	/// <summary>
	/// The three comms settings start as empty strings, not null, so a fresh model never reports
	/// null for them.
	/// </summary>
	private string m_option_ps3_comms_id = "";
	[DataMember] public string option_ps3_comms_id
	{
		get {return (string)GetConfigProperty("option_ps3_comms_id", m_option_ps3_comms_id);}
		set { if(!m_locked && !m_deleted && !ComparePropertyValue(value, option_ps3_comms_id)) {this.SetConfigProperty("option_ps3_comms_id",value,ref m_option_ps3_comms_id); Throw_OnChange("option_ps3_comms_id");} }
	}
	private string m_option_ps3_comms_sig = "";
	[DataMember] public string option_ps3_comms_sig
	{
		get {return (string)GetConfigProperty("option_ps3_comms_sig", m_option_ps3_comms_sig);}
		set { if(!m_locked && !m_deleted && !ComparePropertyValue(value, option_ps3_comms_sig)) {this.SetConfigProperty("option_ps3_comms_sig",value,ref m_option_ps3_comms_sig); Throw_OnChange("option_ps3_comms_sig");} }
	}
	private string m_option_ps3_comms_pass = "";
	[DataMember] public string option_ps3_comms_pass
	{
		get {return (string)GetConfigProperty("option_ps3_comms_pass", m_option_ps3_comms_pass);}
		set { if(!m_locked && !m_deleted && !ComparePropertyValue(value, option_ps3_comms_pass)) {this.SetConfigProperty("option_ps3_comms_pass",value,ref m_option_ps3_comms_pass); Throw_OnChange("option_ps3_comms_pass");} }
	}
	/// <summary>
	/// The image-path defaults begin with the literal "${base_options_dir}" token and use backslash
	/// separators. Their last segment matches the file name given as the final Prefs argument on
	/// the matching controller property, for example pic1.png here.
	/// </summary>
	private string m_option_ps3_hd_background = "${base_options_dir}\\ps3\\pic1.png";
	[DataMember] public string option_ps3_hd_background
	{
		get {return (string)GetConfigProperty("option_ps3_hd_background", m_option_ps3_hd_background);}
		set { if(!m_locked && !m_deleted && !ComparePropertyValue(value, option_ps3_hd_background)) {this.SetConfigProperty("option_ps3_hd_background",value,ref m_option_ps3_hd_background); Throw_OnChange("option_ps3_hd_background");} }
	}
	private string m_option_ps3_save_data_icon = "${base_options_dir}\\ps3\\usrdir\\savedata.png";
	[DataMember] public string option_ps3_save_data_icon
	{
		get {return (string)GetConfigProperty("option_ps3_save_data_icon", m_option_ps3_save_data_icon);}
		set { if(!m_locked && !m_deleted && !ComparePropertyValue(value, option_ps3_save_data_icon)) {this.SetConfigProperty("option_ps3_save_data_icon",value,ref m_option_ps3_save_data_icon); Throw_OnChange("option_ps3_save_data_icon");} }
	}
	private string m_option_ps3_splash_screen = "${base_options_dir}\\ps3\\pic0.png";
	[DataMember] public string option_ps3_splash_screen
	{
		get {return (string)GetConfigProperty("option_ps3_splash_screen", m_option_ps3_splash_screen);}
		set { if(!m_locked && !m_deleted && !ComparePropertyValue(value, option_ps3_splash_screen)) {this.SetConfigProperty("option_ps3_splash_screen",value,ref m_option_ps3_splash_screen); Throw_OnChange("option_ps3_splash_screen");} }
	}
	/// <summary>
	/// Starts true. Like every setter here, its setter raises an event only when the value actually
	/// changes.
	/// </summary>
	private bool m_option_ps3_interpolate_pixels = true;
	[DataMember] public bool option_ps3_interpolate_pixels
	{
		get {return (bool)GetConfigProperty("option_ps3_interpolate_pixels", m_option_ps3_interpolate_pixels);}
		set { if(!m_locked && !m_deleted && !ComparePropertyValue(value, option_ps3_interpolate_pixels)) {this.SetConfigProperty("option_ps3_interpolate_pixels",value,ref m_option_ps3_interpolate_pixels); Throw_OnChange("option_ps3_interpolate_pixels");} }
	}
	/// <summary>
	/// Has no initializer, so it starts at 0.
	/// </summary>
	private int m_option_ps3_scale;
	[DataMember] public int option_ps3_scale
	{
		get {return (int)GetConfigProperty("option_ps3_scale", m_option_ps3_scale);}
		set { if(!m_locked && !m_deleted && !ComparePropertyValue(value, option_ps3_scale)) {this.SetConfigProperty("option_ps3_scale",value,ref m_option_ps3_scale); Throw_OnChange("option_ps3_scale");} }
	}
	/// <summary>
	/// The default "2048x2048" is the fourth of the seven strings listed in the controller's Prefs
	/// attribute for this setting.
	/// </summary>
	private string m_option_ps3_texture_page = "2048x2048";
	[DataMember] public string option_ps3_texture_page
	{
		get {return (string)GetConfigProperty("option_ps3_texture_page", m_option_ps3_texture_page);}
		set { if(!m_locked && !m_deleted && !ComparePropertyValue(value, option_ps3_texture_page)) {this.SetConfigProperty("option_ps3_texture_page",value,ref m_option_ps3_texture_page); Throw_OnChange("option_ps3_texture_page");} }
	}
	private string m_option_ps3_icon = "${base_options_dir}\\ps3\\icon0.png";
	[DataMember] public string option_ps3_icon
	{
		get {return (string)GetConfigProperty("option_ps3_icon", m_option_ps3_icon);}
		set { if(!m_locked && !m_deleted && !ComparePropertyValue(value, option_ps3_icon)) {this.SetConfigProperty("option_ps3_icon",value,ref m_option_ps3_icon); Throw_OnChange("option_ps3_icon");} }
	}

	/// <summary>
	/// Parameterless construction sets the model name and stamps LatestMVCVersion; the backing
	/// fields keep their initializer defaults.
	/// </summary>
	public GMPS3Options_Model() : base()
	{
		m_modelName = "GMPS3Options";
		m_mvcversion = LatestMVCVersion;
	}	

	/// <summary>
	/// Same as the parameterless constructor, but passes the id and manager through to the base.
	/// </summary>
	public GMPS3Options_Model(Guid _id, ModelManager _pModelManager) : base(_id,_pModelManager)
	{
		m_modelName = "GMPS3Options";
		m_mvcversion = LatestMVCVersion;
	}

	/// <summary>
	/// The cloning constructor hands _cloneModel to the base and sets only the model name here.
	/// </summary>
	public GMPS3Options_Model(Guid _id, ModelManager _pModelManager, GMPS3Options_Model _cloneModel) : base(_id,_pModelManager, _cloneModel)
	{
		m_modelName = "GMPS3Options";
	}

	/// <summary>
	/// Copies every option_ps3_* value from another model straight into the backing fields. This
	/// skips the lock and deleted checks and SetConfigProperty that the public setters apply.
	/// </summary>
	public override void Copy(ModelBase _copyModel, bool _sendEvents = true)
	{
		// The base fields are copied first, so by the time these settings' events fire, the
		// inherited state already matches _copyModel.
		base.Copy(_copyModel, _sendEvents);
		
		// If _copyModel is not a GMPS3Options_Model, the as cast yields null and only the base
		// copy happens.
		GMPS3Options_Model copyModel = _copyModel as GMPS3Options_Model;
		if(copyModel!=null)
		{
			// Each field is assigned and announced only when it differs. For example, if only
			// option_ps3_scale differs (0 here, 1 there), a single
			// Throw_OnChange("option_ps3_scale") fires, and none fire when _sendEvents is false.
			if(m_option_ps3_version != copyModel.m_option_ps3_version) {
				m_option_ps3_version = copyModel.m_option_ps3_version;
				if(_sendEvents) Throw_OnChange("option_ps3_version"); }
			if(m_option_ps3_package_id != copyModel.m_option_ps3_package_id) {
				m_option_ps3_package_id = copyModel.m_option_ps3_package_id;
				if(_sendEvents) Throw_OnChange("option_ps3_package_id"); }
			if(m_option_ps3_passcode != copyModel.m_option_ps3_passcode) {
				m_option_ps3_passcode = copyModel.m_option_ps3_passcode;
				if(_sendEvents) Throw_OnChange("option_ps3_passcode"); }
			if(m_option_ps3_comms_id != copyModel.m_option_ps3_comms_id) {
				m_option_ps3_comms_id = copyModel.m_option_ps3_comms_id;
				if(_sendEvents) Throw_OnChange("option_ps3_comms_id"); }
			if(m_option_ps3_comms_sig != copyModel.m_option_ps3_comms_sig) {
				m_option_ps3_comms_sig = copyModel.m_option_ps3_comms_sig;
				if(_sendEvents) Throw_OnChange("option_ps3_comms_sig"); }
			if(m_option_ps3_comms_pass != copyModel.m_option_ps3_comms_pass) {
				m_option_ps3_comms_pass = copyModel.m_option_ps3_comms_pass;
				if(_sendEvents) Throw_OnChange("option_ps3_comms_pass"); }
			if(m_option_ps3_hd_background != copyModel.m_option_ps3_hd_background) {
				m_option_ps3_hd_background = copyModel.m_option_ps3_hd_background;
				if(_sendEvents) Throw_OnChange("option_ps3_hd_background"); }
			if(m_option_ps3_save_data_icon != copyModel.m_option_ps3_save_data_icon) {
				m_option_ps3_save_data_icon = copyModel.m_option_ps3_save_data_icon;
				if(_sendEvents) Throw_OnChange("option_ps3_save_data_icon"); }
			if(m_option_ps3_splash_screen != copyModel.m_option_ps3_splash_screen) {
				m_option_ps3_splash_screen = copyModel.m_option_ps3_splash_screen;
				if(_sendEvents) Throw_OnChange("option_ps3_splash_screen"); }
			if(m_option_ps3_interpolate_pixels != copyModel.m_option_ps3_interpolate_pixels) {
				m_option_ps3_interpolate_pixels = copyModel.m_option_ps3_interpolate_pixels;
				if(_sendEvents) Throw_OnChange("option_ps3_interpolate_pixels"); }
			if(m_option_ps3_scale != copyModel.m_option_ps3_scale) {
				m_option_ps3_scale = copyModel.m_option_ps3_scale;
				if(_sendEvents) Throw_OnChange("option_ps3_scale"); }
			if(m_option_ps3_texture_page != copyModel.m_option_ps3_texture_page) {
				m_option_ps3_texture_page = copyModel.m_option_ps3_texture_page;
				if(_sendEvents) Throw_OnChange("option_ps3_texture_page"); }
			if(m_option_ps3_icon != copyModel.m_option_ps3_icon) {
				m_option_ps3_icon = copyModel.m_option_ps3_icon;
				if(_sendEvents) Throw_OnChange("option_ps3_icon"); }
		}
	}

	/// <summary>
	/// Works like Copy, but instead of raising events it appends one ModelPropertyChange per
	/// changed field to _changeList, so the caller decides when to announce them.
	/// </summary>
	internal override void OverwriteWithModel(ModelBase _copyModel, List<ModelPropertyChange> _changeList)
	{
		// The base runs first, so its entries land in _changeList ahead of these settings'
		// entries.
		base.OverwriteWithModel(_copyModel, _changeList);
		
		// A model of another type adds nothing beyond the base changes.
		GMPS3Options_Model copyModel = _copyModel as GMPS3Options_Model;
		if(copyModel!=null)
		{
			// _changeList must not be null whenever at least one field differs, because Add would
			// then throw. Equal fields add no entry.
			if(m_option_ps3_version != copyModel.m_option_ps3_version) { m_option_ps3_version = copyModel.m_option_ps3_version; _changeList.Add(new ModelPropertyChange(this, "option_ps3_version")); }
			if(m_option_ps3_package_id != copyModel.m_option_ps3_package_id) { m_option_ps3_package_id = copyModel.m_option_ps3_package_id; _changeList.Add(new ModelPropertyChange(this, "option_ps3_package_id")); }
			if(m_option_ps3_passcode != copyModel.m_option_ps3_passcode) { m_option_ps3_passcode = copyModel.m_option_ps3_passcode; _changeList.Add(new ModelPropertyChange(this, "option_ps3_passcode")); }
			if(m_option_ps3_comms_id != copyModel.m_option_ps3_comms_id) { m_option_ps3_comms_id = copyModel.m_option_ps3_comms_id; _changeList.Add(new ModelPropertyChange(this, "option_ps3_comms_id")); }
			if(m_option_ps3_comms_sig != copyModel.m_option_ps3_comms_sig) { m_option_ps3_comms_sig = copyModel.m_option_ps3_comms_sig; _changeList.Add(new ModelPropertyChange(this, "option_ps3_comms_sig")); }
			if(m_option_ps3_comms_pass != copyModel.m_option_ps3_comms_pass) { m_option_ps3_comms_pass = copyModel.m_option_ps3_comms_pass; _changeList.Add(new ModelPropertyChange(this, "option_ps3_comms_pass")); }
			if(m_option_ps3_hd_background != copyModel.m_option_ps3_hd_background) { m_option_ps3_hd_background = copyModel.m_option_ps3_hd_background; _changeList.Add(new ModelPropertyChange(this, "option_ps3_hd_background")); }
			if(m_option_ps3_save_data_icon != copyModel.m_option_ps3_save_data_icon) { m_option_ps3_save_data_icon = copyModel.m_option_ps3_save_data_icon; _changeList.Add(new ModelPropertyChange(this, "option_ps3_save_data_icon")); }
			if(m_option_ps3_splash_screen != copyModel.m_option_ps3_splash_screen) { m_option_ps3_splash_screen = copyModel.m_option_ps3_splash_screen; _changeList.Add(new ModelPropertyChange(this, "option_ps3_splash_screen")); }
			if(m_option_ps3_interpolate_pixels != copyModel.m_option_ps3_interpolate_pixels) { m_option_ps3_interpolate_pixels = copyModel.m_option_ps3_interpolate_pixels; _changeList.Add(new ModelPropertyChange(this, "option_ps3_interpolate_pixels")); }
			if(m_option_ps3_scale != copyModel.m_option_ps3_scale) { m_option_ps3_scale = copyModel.m_option_ps3_scale; _changeList.Add(new ModelPropertyChange(this, "option_ps3_scale")); }
			if(m_option_ps3_texture_page != copyModel.m_option_ps3_texture_page) { m_option_ps3_texture_page = copyModel.m_option_ps3_texture_page; _changeList.Add(new ModelPropertyChange(this, "option_ps3_texture_page")); }
			if(m_option_ps3_icon != copyModel.m_option_ps3_icon) { m_option_ps3_icon = copyModel.m_option_ps3_icon; _changeList.Add(new ModelPropertyChange(this, "option_ps3_icon")); }
		}
	}

	/// <summary>
	/// Adds no sub-models of its own, only what the base reports.
	/// </summary>
	public override List<ModelBase> AllSubMVCModels()
	{
		return base.AllSubMVCModels();
	}

	/// <summary>
	/// Fills m_controller, which the lazy controller property checks for null before calling this.
	/// </summary>
	protected override void CreateController()
	{
		m_controller = CreateAccess(typeof(GMPS3Options_Controller));
	}

	/// <summary>
	/// Fills m_view for the lazy view property.
	/// </summary>
	protected override void CreateView()
	{
		m_view = CreateAccess(typeof(GMPS3Options_View));
	}

	/// <summary>
	/// These reference-cleanup and config push/pop overrides only call the base, since this model
	/// holds no sub-model or collection fields of its own.
	/// </summary>
	internal override void DeleteMVCObjectReferences()
	{
		base.DeleteMVCObjectReferences();
	}

	internal override void DestroyMVCObjectReferences()
	{
		base.DestroyMVCObjectReferences();
	}

	internal override void DisposeMVCObjectReferences()
	{
		base.DisposeMVCObjectReferences();
	}

	internal override void PushConfig_Collections(string _configName)
	{
		base.PushConfig_Collections(_configName);
	}

	internal override void PopConfig_Collections()
	{
		base.PopConfig_Collections();
	}

	/// <summary>
	/// Intentionally empty, so calls routed here for this model have no effect.
	/// </summary>
	protected override void MVCConfigsFunction(MethodBase _method, object[] _params)
	{
	}

	/// <summary>
	/// Empty, so this model adds no sub-model deltas to _configDeltas.
	/// </summary>
	protected override void AddSubMVCDeltas(Dictionary<String, Dictionary<Guid, ConfigDelta>> _configDeltas)
	{
	}

	/// <summary>
	/// Hides the base Clone and casts its result, which throws InvalidCastException if the base
	/// returns an object of another type.
	/// </summary>
	public new GMPS3Options_Model Clone() { return (GMPS3Options_Model)base.Clone(); }
}


/// <summary>
/// Inspectable and Prefs attributes on this class and its properties carry the names, tooltip keys
/// and preference paths; the numeric arguments are passed through to those attributes as they
/// stand.
/// </summary>
[Inspectable("GMPS3Options", null, 524, IsLocalised = false)]
public class GMPS3Options_Controller : GMOptionsBase_Controller
{
	/// <summary>
	/// m_pObject cast with as; if it is not a GMPS3Options_Model, every property below throws a
	/// NullReferenceException on access.
	/// </summary>
	private GMPS3Options_Model objectModel
	{
		get { return m_pObject as GMPS3Options_Model; }
	}
	/// <summary>
	/// Tells the base which model type this controller serves.
	/// </summary>
	internal override Type ModelType { get { return typeof(GMPS3Options_Model); } }
	
	/// <summary>
	/// Reaches the view through the model, so the controller and the view share the same model
	/// instance.
	/// </summary>
	public new GMPS3Options_View view
	{
		get { return m_pObject.view as GMPS3Options_View; }
	}
	public new Type parentType
	{
		get { return typeof(GMOptionsBase_Controller); }
	}
	public new GMOptionsBase_Controller parent
	{
		get {return this;}
	}
	/// <summary>
	/// The Prefs path groups this setting under "game.Playstation 3.General.Product Information";
	/// the other settings use the Graphics.Images and Graphics.Options groups.
	/// </summary>
	[Inspectable("option_ps3_version", "Inspector_Tooltip_option_ps3_version", 553, IsLocalised = false)]
	[Prefs("game.Playstation 3.General.Product Information.version", Int32.MaxValue, "Version", "ggs_version", ePrefType.text_string, 1)]
	public BuildVersion option_ps3_version
	{
		get { return objectModel.option_ps3_version; }
		// Checks objectModel.locked here, and the model setter checks m_locked and m_deleted
		// again, so a write reaches storage only if both checks pass.
		set { if(!objectModel.locked) objectModel.option_ps3_version = value; }
	}
	[Inspectable("option_ps3_package_id", "Inspector_Tooltip_option_ps3_package_id", 564, IsLocalised = false)]
	[Prefs("game.Playstation 3.General.Product Information.content_id", Int32.MaxValue, "Package Content ID", "ggs_content_id", ePrefType.text_string)]
	public string option_ps3_package_id
	{
		get { return objectModel.option_ps3_package_id; }
		set { if(!objectModel.locked) objectModel.option_ps3_package_id = value; }
	}
	[Inspectable("option_ps3_passcode", "Inspector_Tooltip_option_ps3_passcode", 575, IsLocalised = false)]
	[Prefs("game.Playstation 3.General.Product Information.passcode", Int32.MaxValue, "Passcode", "ggs_passcode", ePrefType.text_string)]
	public string option_ps3_passcode
	{
		get { return objectModel.option_ps3_passcode; }
		set { if(!objectModel.locked) objectModel.option_ps3_passcode = value; }
	}
	/// <summary>
	/// The three comms settings pass an empty string where the other Prefs attributes give a ggs_
	/// key.
	/// </summary>
	[Inspectable("option_ps3_comms_id", "Inspector_Tooltip_option_ps3_comms_id", 586, IsLocalised = false)]
	[Prefs("game.Playstation 3.General.Product Information.comms_id", Int32.MaxValue, "SceNpCommunicationId", "", ePrefType.text_string)]
	public string option_ps3_comms_id
	{
		get { return objectModel.option_ps3_comms_id; }
		set { if(!objectModel.locked) objectModel.option_ps3_comms_id = value; }
	}
	[Inspectable("option_ps3_comms_sig", "Inspector_Tooltip_option_ps3_comms_sig", 597, IsLocalised = false)]
	[Prefs("game.Playstation 3.General.Product Information.comms_sig", Int32.MaxValue, "SceCommunicationSignature", "", ePrefType.text_string)]
	public string option_ps3_comms_sig
	{
		get { return objectModel.option_ps3_comms_sig; }
		set { if(!objectModel.locked) objectModel.option_ps3_comms_sig = value; }
	}
	[Inspectable("option_ps3_comms_pass", "Inspector_Tooltip_option_ps3_comms_pass", 608, IsLocalised = false)]
	[Prefs("game.Playstation 3.General.Product Information.comms_pass", Int32.MaxValue, "SceNpCommunicationPassphrase", "", ePrefType.text_string)]
	public string option_ps3_comms_pass
	{
		get { return objectModel.option_ps3_comms_pass; }
		set { if(!objectModel.locked) objectModel.option_ps3_comms_pass = value; }
	}
	/// <summary>
	/// Prefs marks this as an image_path and ends with the file name "pic1.png", which matches the
	/// last segment of the model's default path.
	/// </summary>
	[Inspectable("option_ps3_hd_background", "Inspector_Tooltip_option_ps3_hd_background", 619, IsLocalised = false)]
	[Prefs("game.Playstation 3.Graphics.Images.hd_background", Int32.MaxValue, "HD Background Image (PIC1.PNG)", "", ePrefType.image_path, 1920, 1080, "pic1.png")]
	public string option_ps3_hd_background
	{
		get { return objectModel.option_ps3_hd_background; }
		set { if(!objectModel.locked) objectModel.option_ps3_hd_background = value; }
	}
	[Inspectable("option_ps3_save_data_icon", "Inspector_Tooltip_option_ps3_save_data_icon", 630, IsLocalised = false)]
	[Prefs("game.Playstation 3.Graphics.Images.save_data_icon", Int32.MaxValue, "Save Data Icon", "ggs_save_data_icon", ePrefType.image_path, 320, 176, "usrdir\\savedata.png")]
	public string option_ps3_save_data_icon
	{
		get { return objectModel.option_ps3_save_data_icon; }
		set { if(!objectModel.locked) objectModel.option_ps3_save_data_icon = value; }
	}
	[Inspectable("option_ps3_splash_screen", "Inspector_Tooltip_option_ps3_splash_screen", 641, IsLocalised = false)]
	[Prefs("game.Playstation 3.Graphics.Images.splash_screen", Int32.MaxValue, "Splash Screen", "ggs_splash_screen", ePrefType.image_path, 1000, 560, "pic0.png")]
	public string option_ps3_splash_screen
	{
		get { return objectModel.option_ps3_splash_screen; }
		set { if(!objectModel.locked) objectModel.option_ps3_splash_screen = value; }
	}
	/// <summary>
	/// The only boolean preference; all the others are text, image paths or enums.
	/// </summary>
	[Inspectable("option_ps3_interpolate_pixels", "Inspector_Tooltip_option_ps3_interpolate_pixels", 652, IsLocalised = false)]
	[Prefs("game.Playstation 3.Graphics.Options.interpolate_pixels", Int32.MaxValue, "Interpolate colours between pixels", "ggs_interpolate_pixels", ePrefType.boolean)]
	public bool option_ps3_interpolate_pixels
	{
		get { return objectModel.option_ps3_interpolate_pixels; }
		set { if(!objectModel.locked) objectModel.option_ps3_interpolate_pixels = value; }
	}
	/// <summary>
	/// Prefs lists two choice names for this int-valued enum, while the model default is 0.
	/// </summary>
	[Inspectable("option_ps3_scale", "Inspector_Tooltip_option_ps3_scale", 663, IsLocalised = false)]
	[Prefs("game.Playstation 3.Graphics.Options.scale", Int32.MaxValue, "Scaling", "ggs_scaling", ePrefType.Enum, "ggs_graphics_scale_keepaspectratio", "ggs_graphics_scale_fullscale")]
	public int option_ps3_scale
	{
		get { return objectModel.option_ps3_scale; }
		set { if(!objectModel.locked) objectModel.option_ps3_scale = value; }
	}
	/// <summary>
	/// Unlike scale, this enum is stored as the chosen string itself, one of the seven sizes
	/// listed.
	/// </summary>
	[Inspectable("option_ps3_texture_page", "Inspector_Tooltip_option_ps3_texture_page", 674, IsLocalised = false)]
	[Prefs("game.Playstation 3.Graphics.Options.texture_page", Int32.MaxValue, "Texture Page Size", "ggs_texturepage_size", ePrefType.Enum, "256x256","512x512","1024x1024","2048x2048","4096x4096","8192x8192","16384x16384")]
	public string option_ps3_texture_page
	{
		get { return objectModel.option_ps3_texture_page; }
		set { if(!objectModel.locked) objectModel.option_ps3_texture_page = value; }
	}
	[Inspectable("option_ps3_icon", "Inspector_Tooltip_option_ps3_icon", 685, IsLocalised = false)]
	[Prefs("game.Playstation 3.Graphics.Images.icon", Int32.MaxValue, "Icon", "ggs_icon", ePrefType.image_path, 320, 176, "icon0.png")]
	public string option_ps3_icon
	{
		get { return objectModel.option_ps3_icon; }
		set { if(!objectModel.locked) objectModel.option_ps3_icon = value; }
	}

	/// <summary>
	/// Stores the model through the base constructor; properties here read it back through
	/// m_pObject.
	/// </summary>
	public GMPS3Options_Controller(GMPS3Options_Model _model) : base(_model)
	{
	}

	/// <summary>
	/// Casts the base Clone result, with the same InvalidCastException risk as the model's Clone.
	/// </summary>
	public new GMPS3Options_Controller Clone() { return (GMPS3Options_Controller)base.Clone(); }
}

/// <summary>
/// Read-only mirror of the same settings, with no setters, so nothing that holds only the view can
/// change the model.
/// </summary>
public class GMPS3Options_View : GMOptionsBase_View
{
	/// <summary>
	/// Same as cast as the controller's; a non-matching m_pObject makes every getter below throw.
	/// </summary>
	private GMPS3Options_Model objectModel
	{
		get { return m_pObject as GMPS3Options_Model; }
	}
	internal override Type ModelType { get { return typeof(GMPS3Options_Model); } }
	
	public new Type parentType
	{
		get { return typeof(GMOptionsBase_View); }
	}
	public new GMOptionsBase_View parent
	{
		get {return this;}
	}
	/// <summary>
	/// Each getter goes through the model property, so it returns the GetConfigProperty result, not
	/// the raw backing field.
	/// </summary>
	public BuildVersion option_ps3_version { get { return objectModel.option_ps3_version; } }
	public string option_ps3_package_id { get { return objectModel.option_ps3_package_id; } }
	public string option_ps3_passcode { get { return objectModel.option_ps3_passcode; } }
	public string option_ps3_comms_id { get { return objectModel.option_ps3_comms_id; } }
	public string option_ps3_comms_sig { get { return objectModel.option_ps3_comms_sig; } }
	public string option_ps3_comms_pass { get { return objectModel.option_ps3_comms_pass; } }
	public string option_ps3_hd_background { get { return objectModel.option_ps3_hd_background; } }
	public string option_ps3_save_data_icon { get { return objectModel.option_ps3_save_data_icon; } }
	public string option_ps3_splash_screen { get { return objectModel.option_ps3_splash_screen; } }
	public bool option_ps3_interpolate_pixels { get { return objectModel.option_ps3_interpolate_pixels; } }
	public int option_ps3_scale { get { return objectModel.option_ps3_scale; } }
	public string option_ps3_texture_page { get { return objectModel.option_ps3_texture_page; } }
	public string option_ps3_icon { get { return objectModel.option_ps3_icon; } }

	/// <summary>
	/// Stores the model through the base constructor for the getters above.
	/// </summary>
	public GMPS3Options_View(GMPS3Options_Model _model) : base(_model)
	{
	}

	/// <summary>
	/// Hides the base Clone and casts its result to this view type.
	/// </summary>
	public new GMPS3Options_View Clone() { return (GMPS3Options_View)base.Clone(); }
}

}
