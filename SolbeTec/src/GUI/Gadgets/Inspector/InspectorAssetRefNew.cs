/*
 * Shows and edits one resource reference inside an inspector. A resource button picks the value,
 * an edit button opens the chosen resource, a create button makes a new one, and sprite types get
 * an extra button that opens the image editor. The child gadgets are found by name once the layout
 * exists, and BindInspectable reads the asset type from the attribute; it uses m_resourceButton
 * without a null check, so the layout callback must run before binding. A user's pick or a newly
 * created resource is stored in m_res, redrawn through SetImageAndLabel and reported through
 * OnValueChanged. Values pushed from the bound property take the same redraw path without raising
 * the event.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using static SolbeTec.IDE;
using SolbeTec.Core.Utils;
using SolbeTec.Resources;
using SolbeTec.Plugins;
using SolbeTec.Inspector;
using SolbeTec.GUI.Gadgets.Resources;
using SolbeTec.GUI.Styles;
namespace SolbeTec.GUI.Gadgets.Inspector;
/// <summary>
/// An inspector gadget for editing a reference to a resource. Uses the InspectableAssetRefAttribute.
/// </summary>
/// <seealso cref="SolbeTec.GUI.GUIBase" />
/// <seealso cref="SolbeTec.Inspector.IInspectorRootGadget" />
/// <seealso cref="SolbeTec.GUI.Gadgets.IInspectorInputGadget" />
public class InspectorAssetRefNew : Grid, IInspectorInputGadget
{
  #region Constructors

  /// <summary>
  /// Initializes a new instance of the <see cref="InspectorAssetRefNew"/> class.
  /// </summary>
  public InspectorAssetRefNew() : base()
  {
    AllowInspectableBinding = true;
    StyleName = "inspector_asset_ref_new";
    // DoOnce means the gadget lookup and button wiring run only on the first layout creation, so
    // the click handlers are not attached a second time.
    this.OnLayoutCreated.DoOnce(ThisLayoutCreated);
  }

  #endregion

  #region Protected - Methods

  /// <summary>
  /// Gets the resource to edit from the edit button, can be overridden by inherited classes
  /// </summary>
  /// <returns></returns>
  protected virtual ResourceBase GetEditResourceId()
  {
    // Both branches return m_res, so the base result is the selected resource or null. The edit
    // click handler and SetImageAndLabel both call this method, so an override changes both what
    // the edit button opens and whether it is enabled.
    if (m_res is ResourceBase rb)
    {

      return rb;
    }
    return m_res;
  }
  #endregion

  #region Variables
  /// <summary>
  /// The button that allows the user to pick a resource to use.
  /// </summary>
  protected ResourceButton m_resourceButton;

  /// <summary>
  /// The m_edit button
  /// </summary>
  Button m_editButton;

  /// <summary>
  /// The m_create button
  /// </summary>
  Button m_createNewButton;

  /// <summary>
  /// Created only in BindInspectable when the asset type is GMSprite and an edit_asset_ext_cell
  /// exists; otherwise it stays null, which is why each use checks it.
  /// </summary>
  Button? m_editButtonExt;

  /// <summary>
  /// The icon currently associated with the resource button.
  /// </summary>
  Image m_icon;

  /// <summary>
  /// The selected resource.
  /// </summary>
  protected ResourceBase m_res;

  /// <summary>
  /// The cached resource type.
  /// </summary>
  protected Type m_resType;

  /// <summary>
  /// Caches the type of the resource name.
  /// </summary>
  /// <value>
  /// The type of the resource name.
  /// </value>
  protected string m_resTypeName;
  #endregion
  /// <summary>
  /// If true, clicking on the edit button will open an inspector for the resource, instead of opening a resource editor.
  /// </summary>
  [SuppressMessage("Style", "IDE1006:Naming Styles", Justification = "it is a property")]
  [CSS("inspect_on_edit", "true to open inspector on clicking edit button", eCSSMode.Style)]
  public bool InspectOnEdit { get; set; }

  /// <summary>
  /// Gets the bound IInspectable's resource, if one is bound
  /// </summary>
  private ResourceBase? BoundResource
  {
    get
    {
      // Only the first invocation target is considered. A ResourceBase target is used directly, an
      // IInspectable target supplies its Resource, and any other target, or no target at all,
      // gives null.
      object? target = InspectableInvocationTargets?.FirstOrDefault();

      ResourceBase? resource = target as ResourceBase;
      if (resource != null)
        return resource;

      IInspectable? inspectable = target as IInspectable;
      if (inspectable != null)
        return inspectable.Resource;

      return null;
    }
  }

  /// <summary>
  /// True if create new button supported
  /// </summary>
  [SuppressMessage("Style", "IDE1006:Naming Styles", Justification = "it is a property")]
  [CSS("allow_create_new", "true if create new available in asset explorer popup", eCSSMode.Style)]
  public bool AllowCreateNew { get; set; } = true;

  /// <summary>
  /// True if dragging in allowed
  /// </summary>
  [SuppressMessage("Style", "IDE1006:Naming Styles", Justification = "it is a property")]
  [CSS("allow_drag", "true if allows dragging in compatible resource", eCSSMode.Style)]
  public bool AllowDrag { get; set; } = true;
  #region Private - Methods

  /// <summary>
  /// Backing storage for OnValueChanged, which returns it by ref so that subscribers and Throw act
  /// on this field and not on a copy of the struct.
  /// </summary>
  private WeakEventStruct<InputValueChanged> m_backing_OnValueChanged = new WeakEventStruct<InputValueChanged>();

  public bool IsExpanded { get; set; } = true;

  public override bool Deactivated
  {
    get => base.Deactivated;
    set
    {
      // Acts only on a real change and pushes the new state down to the resource and create
      // buttons; the edit buttons are left alone because SetImageAndLabel derives their state.
      if (m_deactivated != value)
      {
        m_deactivated = value;
        if (m_resourceButton != null)
        {
          m_resourceButton.Deactivated = value;
        }
        if (m_createNewButton != null)
        {
          m_createNewButton.Deactivated = value;
        }
      }
    }
  }

  private void ThisLayoutCreated()
  {
    // Gadgets are looked up by name in the loaded layout and any of them may be missing.
    // resource_button is still required, because BindInspectable, SetImageAndLabel and
    // ChangeInspectorState use it unchecked.
    m_resourceButton = this.FindGadget<ResourceButton>("resource_button");
    m_editButton = this.FindGadget<Button>("edit_asset_button");
    m_createNewButton = this.FindGadget<Button>("new_asset_button");
    m_icon = this.FindGadget<Image>("icon_image");

    if (m_resourceButton != null)
    {
      m_resourceButton.AllowCreate = AllowCreateNew ? true : false;
      m_resourceButton.AllowDrag = AllowDrag;
      // A pick made in the resource button goes through OnResourceSelected, the same path the
      // create button uses after it makes a new resource.
      m_resourceButton.SelectResourceDelegate = OnResourceSelected;
    }

    if (m_editButton != null)
    {
      m_editButton.OnButtonClick.DoEveryTime(() =>
      {
        // Order of the checks on click: a prefab-project resource opens in the prefab library, a
        // ghost does nothing, and then InspectOnEdit chooses between an inspector and the resource
        // editor; a null resource does nothing.
        var res = GetEditResourceId();

        if (res != null)
        {
          // resource in a prefab project, open it in the prefab library
          if (res.IsInPrefabProject())
          {
            PrefabMetadata? prefabMetadata = res.project?.mPrefabMetadata;
            string prefabPackageVersion = string.Empty;
            bool isCatalogue = prefabMetadata != null;
            if (isCatalogue)
            {
              prefabPackageVersion = prefabMetadata.PackageId!;
            }
            else
            {
              string packageAndVersion = res.ResourceGhostInfo.BackLinkSerialiserFileId.PackageIdAndVersionLink;
              packageAndVersion.Remove(packageAndVersion.LastIndexOf('-'));
            }
            // The package argument is the catalogue's PackageId when prefab metadata exists and
            // null otherwise; the resource itself is passed in both cases.
            Command.execute("open_prefab_library", isCatalogue ? prefabMetadata!.PackageId : null, res);
            return;
          }
          if (res.IsGhost())
          {
            return;
          }
          if (InspectOnEdit)
          {
            InspectorManager.OpenInspector(res, this);
            return;
          }

          ResourcesHelper.OpenResourceEditor(res);
        }
      });
    }

    if (m_createNewButton != null)
    {
      m_createNewButton.OnButtonClick.DoEveryTime(() =>
      {
        // Called when creating new, so ask about scripts lang etc
        if (m_resType != null)
        {
          // Runs as the dialog's completion callback. It creates the resource in the default asset
          // container and treats it as a user pick, then selects its node and opens its editor; if
          // creation returns null, nothing else happens.
          void OnComplete()
          {
            var defaultContainer = ResourcesHelper.DefaultAssetContainer();
            ResourceBase res = ResourcesHelper.CreateNewResource(m_resType, null, defaultContainer);

            if (res != null)
            {
              OnResourceSelected(res);
              Command.execute("select_resource_node", res, false);
              ResourcesHelper.OpenResourceEditor(res);
            }
          }

          ScriptLangSelect.ShowDialog(OnComplete, m_resType);
        }
      });
    }
  }

  private void OnResourceSelected(ResourceBase _res)
  {
    // Unlike SetFromInspectableProperty, this path raises OnValueChanged, which is how a user's
    // pick reaches listeners.
    m_res = _res;
    SetImageAndLabel(_res);
    OnValueChanged.Throw((object?)null);
    InspectorManager.RefreshPreview();
    InspectorManager.SuppressInspect();
  }

  #endregion

  #region Public - Methods

  /// <summary>
  /// Initialises the inspector
  /// </summary>
  /// <param name="_inspectable"></param>
  /// <param name="_recurse"> </param>
  public override void BindInspectable(InspectableAttribute _inspectable, bool _recurse = true)
  {
    // Any attribute that is not an InspectableAssetRefAttribute gives a null m_resType, which
    // skips all type-specific setup but still runs the base binding.
    InspectableAssetRefAttribute refAttr = _inspectable as InspectableAssetRefAttribute;
    m_resType = refAttr?.AssetType;

    if (m_resType != null)
    {
      m_resourceButton.ResourceTypeName = m_resType.Name;

      m_resourceButton.HasDefault = refAttr.HasDefault;

      IDEAssetData? data = IDEAssetData.GetData(m_resType.Name);

      if (data != null)
      {
        // The localised singular type name, reused in the edit and create tooltips; it stays unset
        // when the type has no IDEAssetData.
        m_resTypeName = Language.GetString(data.singularName);

        // With InspectOnEdit the edit tooltip is not set here; SetImageAndLabel gives it the
        // open-inspector caption instead.
        if (m_editButton != null && !InspectOnEdit)
        {
          m_editButton.ToolTipLocalisationCaption = "Inspector_EditAssetType";
          m_editButton.ToolTipLocalisationArguments = new string[] { m_resTypeName };
        }

        if (m_createNewButton != null)
        {
          m_createNewButton.ToolTipLocalisationCaption = "Inspector_CreateNewAssetType";
          m_createNewButton.ToolTipLocalisationArguments = new string[] { m_resTypeName };
        }
      }

      if (m_resType == typeof(GMSprite))
      {
        var editExtCell = FindGadget("edit_asset_ext_cell");
        if (editExtCell != null)
        {
          m_editButtonExt = new();
          m_editButtonExt.StyleName = "inspector_edit_image_button";
          editExtCell.AddChildGadget(m_editButtonExt);
          // The click reads m_res at click time, so the button follows later selections and does
          // nothing while no resource is set.
          m_editButtonExt.OnButtonClick.DoEveryTime(() =>
          {
            if (m_res != null)
            {
              Command.execute("open_image_editor", m_res);
            }
          });
        }
      }
    }

    base.BindInspectable(_inspectable, _recurse);
  }

  protected override void SetFromInspectableProperty(object _value)
  {
    // Any value that is not a resource becomes null and shows the empty label. No OnValueChanged
    // is raised, so a value set from the property is not reported back as an edit.
    ResourceBase? newRes = _value as ResourceBase;
    m_res = newRes;
    SetImageAndLabel(newRes);
    InspectorManager.RefreshPreview();
  }

  protected void SetImageAndLabel(ResourceBase res, bool _defaultImage = false, string? _caption = null)
  {
    // The resource's own icon is used unless a default image is requested or there is no resource.
    // In that case the type's font icon is used, falling back to its icon path, and this branch
    // needs m_resType to be set.
    if (!_defaultImage && res != null)
    {
      if (m_icon != null)
      {
        m_icon.FontImagePath = ResourcesHelper.GetResourceIcon(res);
      }
    }
    else
    {
      if (m_icon != null)
      {
        IDEAssetData? assetData = IDEAssetData.GetData(m_resType!.Name);
        if (assetData != null)
        {
          m_icon.FontImagePath = assetData.fontIcon ?? assetData.iconPath;
        }
      }
    }
    ResourceBase? editResourceId = GetEditResourceId(); // Virtual method allowing overrides
    bool isPrefabInEditor = editResourceId?.IsInPrefabProject() == true;

    bool? isGhost = editResourceId?.IsGhost();
    // For example, a ghost resource gives isGhost true, so editable is false and both edit buttons
    // are deactivated while the label still shows its name.
    bool editable = editResourceId != null && !_defaultImage && isPrefabInEditor == false && isGhost == false;
    if (m_editButton != null)
    {
      // A prefab resource gets the open_prefab_button style while editable stays false, because
      // editable excludes prefabs.
      m_editButton.StyleName = isPrefabInEditor ? "open_prefab_button" : "edit_asset_button";
      m_editButton.Deactivated = !editable;
      if (!isPrefabInEditor && InspectOnEdit)
      {
        m_editButton.ToolTipLocalisationCaption = "Inspector_OpenInspector";
      }
    }

    if (m_editButtonExt != null)
    {
      m_editButtonExt.Deactivated = !editable;
    }

    // if bound resource from different project, disable resource button
    m_resourceButton.Deactivated = m_deactivated || BoundResource?.project != ProjectInfo.Current;

    // similarly disable the create new button if the inspectable is from a different project
    if (m_createNewButton != null && BoundResource?.project != ProjectInfo.Current)
      m_createNewButton.Deactivated = true;

    // Caption precedence: an explicit _caption wins (ChangeInspectorState passes "???" or "-"),
    // then the resource name, then the button's default caption, then a no-resource text that
    // includes the localised type name, and last a plain no-resource text.
    if (_caption == null)
    {
      if (res != null)
      {
        m_resourceButton.Label = res.name;
      }
      else
      {
        if (!string.IsNullOrEmpty(m_resourceButton.DefaultLocalisationCaption))
        {
          m_resourceButton.LocalisedLabel = m_resourceButton.DefaultLocalisationCaption;
        }
        else
        {
          IDEAssetData? data = IDEAssetData.GetData(m_resType!.Name);

          if (data != null)
          {
            string resTypeName = Language.GetString(data.singularName);
            m_resourceButton.LocalisedLabel = "PropertyButton_NoResourceArg"; // expects arg
            m_resourceButton.LocalisationArguments = new string[] { resTypeName };
          }
          else
          {
            m_resourceButton.LocalisedLabel = "PropertyButton_NoResource";
          }
        }
      }
    }
    else
    {
      m_resourceButton.Label = _caption;
    }
    if (m_resourceButton.LabelGadget != null)
    {
      // The label colour uses the same prefab test as the edit button style.
      m_resourceButton.LabelGadget.StyleName = isPrefabInEditor ? "prefab_label_colour" : "label_default_colour";
    }
  }

  /// <summary>
  /// Writes back any changes to the inspectable property
  /// </summary>
  protected override object? ApplyToBoundInspectable(object? _newvalue = null)
  {
    // A null argument keeps the current m_res, so passing null cannot clear the reference here;
    // the typed write always uses m_res.
    if (_newvalue != null)
    {
      m_res = _newvalue as ResourceBase;
    }
    return ApplyToBoundInspectableTyped(m_res);
  }

  protected override bool InspectableDiffersFromCurrent(object _value)
  {
    // This is a reference comparison: a different resource object counts as differing even if its
    // content is equal, and null against null counts as the same.
    return (object)m_res != _value;
  }

  /// <summary>
  /// Gets the search elements.
  /// </summary>
  /// <value>
  /// The search elements.
  /// </value>
  public IEnumerable<InspectorSearchElement> SearchElements => new InspectorSearchElement[]
  {
        new InspectorSearchElement(m_resourceButton, m_resourceButton.Label),
  };

  public bool IsLengthyInputOperation
  {
    get { return false; }
  }

  public bool BlockShiftShortcuts { get { return false; } }

  /// <summary>
  /// No text form of the value exists: ValueToString gives null and ValueFromString ignores its
  /// input.
  /// </summary>
  public string? ValueToString()
  {
    return null;
  }

  public void ValueFromString(string _value)
  {

  }

  public ref WeakEventStruct<InputValueChanged> OnValueChanged => ref m_backing_OnValueChanged;

  public bool HookOnValueChanged => true;

  public eInspectorCoalesceState CurrentState { get; protected set; }

  public void ChangeInspectorState(eInspectorCoalesceState _state)
  {
    CurrentState = _state;
    // Error and Disallowed deactivate the resource button. Error, Differing and Disallowed show
    // the type's default icon with a placeholder caption, while Identical restores the real icon
    // and label. SetImageAndLabel then sets the resource button's Deactivated again from
    // m_deactivated and the bound project, and that is the value that remains.
    switch (_state)
    {
      case eInspectorCoalesceState.Error:
        m_resourceButton.Deactivated = true;
        m_resourceButton.ToolTipLocalisationCaption = "InspectorGadget_Coalescing_Error_Tooltip";
        SetImageAndLabel(m_res, _defaultImage: true, "???");
        break;
      case eInspectorCoalesceState.Identical:
        m_resourceButton.Deactivated = false;
        m_resourceButton.ToolTipLocalisationCaption = null;
        SetImageAndLabel(m_res);
        break;
      case eInspectorCoalesceState.Differing:
        m_resourceButton.Deactivated = false;
        m_resourceButton.ToolTipLocalisationCaption = "InspectorGadget_Coalescing_Differ_Tooltip";
        SetImageAndLabel(m_res, _defaultImage: true, "-");
        break;
      case eInspectorCoalesceState.Disallowed:
        m_resourceButton.Deactivated = true;
        m_resourceButton.ToolTipLocalisationCaption = "InspectorGadget_Coalescing_Disallowed_Tooltip";
        SetImageAndLabel(m_res, _defaultImage: true, "-");
        break;
    }
  }

  public bool IsNameGadget(GUIBase _gadget) => false;

  #endregion

  /// <summary>
  /// Name and tooltip requests are ignored; the gadget shows no name of its own.
  /// </summary>
  public void SetLocalisedNameAndTooltip(string _name, string _tooltip, params string[] _args) { }

  public void SetNameAndTooltip(string _name, string _tooltip) { }
}
