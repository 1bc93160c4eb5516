using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using SolbeTec.Core.Utils;
using SolbeTec.FileAPI;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.Inspector;
using SolbeTec.GUI.Layout;
using SolbeTec.Resources;

namespace SolbeTec.Inspector
{
	public static class InspectorLayout
	{
		#region Contants

		private const int ASYNC_QUEUE_THREAD_COUNT = 0;

		private const string LAYOUT_NAME_PROPERTY	= "Inspector_{0}";
		private const string LAYOUT_NAME_METHOD		= "InspectorMethod_{0}";
		private const string LAYOUT_NAME_CATEGORY	= "InspectorCategory";

		// Layouts inspectable attributes name in CustomLayout.
		public const string SINGLE					= "Inspector_Single";
		public const string RANGE_FLOAT				= "Inspector_Range_Float";
		public const string RANGE_INT				= "Inspector_Range_Int";
		public const string ALIGN_SLIDER_FLOAT		= "Inspector_AlignedSlider_Float";
		public const string ROTATION_GADGET			= "Inspector_RotationGadget";
		public const string ALIGN_ICON_PANEL		= "Inspector_AlignIconPanel";

		#endregion

		#region Variables

		private static IList<IInspectorFallbackProvider> m_fallbackProviders;

		// layouts that aren't found by the layout manager as a gui resource or as an assembly type are remembered here, 
		// to avoid costly checks for layouts that fail
		private static readonly ConcurrentDictionary<string, bool> m_supportedTypeCheck	= new ConcurrentDictionary<string, bool>();

		private static readonly ConcurrentDictionary<(InspectableEditKind, Type), InspectableAttribute[]> m_attributesCache = new ConcurrentDictionary<(InspectableEditKind, Type), InspectableAttribute[]>();

		private static IAsyncQueue m_asyncQueue;

		private static IInspectorModule ms_module;

		private static Dictionary<Type, Dictionary<string, bool>> ms_typeCategoryExpansionState = new Dictionary<Type, Dictionary<string, bool>>();

		#endregion

		#region Public Methods

		public static void GenerateChildLayout(object _element, GUIBase _parent, IInspectorModule _ownerInspector)
		{
			GenerateLayoutFromStructure(_parent, null, _element, null, eInspectorSelectionType.SingleSelect, _ownerInspector);
		}

		public static void Coalesce(GUIBase _layout, object[] _elements)
		{
			_layout.CoalesceInspectables(_elements, true);
		}

		public static InspectableElement AnalyseObject(object _object, Type _type, InspectableEditKind _resourceOrigin)
		{
			var rootNode = new InspectableElement { IsRoot = true };

			var attributes = GatherAttributesFromType(_object, _type, _resourceOrigin);
			foreach (var attr in attributes)
			{
				rootNode.AddAttribute(attr);
			}
			return rootNode;
		}

		#endregion

		#region Internal Methods

		internal static void Tick()
		{
			// A negative count is passed so every completed request is dispatched on this tick.
			m_asyncQueue?.DispatchCompletedRequests(-1);
		}

		internal static void Initialise()
		{
			// Every concrete implementer of the fallback interface in this assembly is
			// instantiated once. This must run before any layout lookup, because
			// TryCreateFallbackLayout enumerates this list.
			m_fallbackProviders = (from TypeInfo t in Assembly.GetExecutingAssembly().DefinedTypes
								  where t != typeof(IInspectorFallbackProvider) && typeof(IInspectorFallbackProvider).IsAssignableFrom(t)
								  select (IInspectorFallbackProvider)EvdaRenActivator.CreateInstance(t)).ToList();

		}

		internal static void Free()
		{
			m_asyncQueue?.Dispose();
		}

		#endregion

		#region Private Methods

		private static IEnumerable<InspectableAttribute> GatherAttributesFromType(object _object, Type _type, InspectableEditKind _resourceOrigin)
		{
			Type type = _type ?? _object.GetType();
			(InspectableEditKind, Type) key = (_resourceOrigin, type);
			// Cached arrays are reused per (edit kind, type) pair. Each hit returns fresh copies,
			// so binding them to this object leaves the cached instances' InvocationTarget
			// untouched.
			if (m_attributesCache.TryGetValue(key, out var attributes))
			{
				// create copies to preserve the original attributes but set the `InvocationTarget`
				InspectableAttribute[] newAttributes = new InspectableAttribute[attributes.Length];
				for (int i = 0; i < newAttributes.Length; ++i)
				{
					newAttributes[i] = attributes[i].Copy();
					newAttributes[i].InvocationTarget = _object;
				}
				return newAttributes;
			}

			var attributesList = new List<InspectableAttribute>(16);
			// Get all attributes of the class.
			// fields
			IterateMemberInfos(type.GetFields(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic), _resourceOrigin, (_info, _att) =>
			{
				var fieldInfo = ((FieldInfo)_info);
				// Members of open generic types have no concrete type to pick a layout for, so
				// they are skipped.
				if (fieldInfo.FieldType.ContainsGenericParameters)
				{
					// type cannot be resolved - can't do anything with this
					return;
				}
				if (_att.PrefersGeneratedName)
				{
					GenerateNameForAttribute(_info, _att);
				}

				_att.IsDelegate = typeof(Delegate).IsAssignableFrom(fieldInfo.FieldType);
				_att.AttachedField = fieldInfo;
				_att.InvocationTarget = _object;

				attributesList.Add(_att);
			});
			// properties
			ResourceAdapter adapter = (_object as ResourceBase)?.adapter<ResourceAdapter>();
			IterateMemberInfos(type.GetProperties(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic), _resourceOrigin, (_info, _att) =>
			{
				var propertyInfo = (PropertyInfo)_info;
				if (propertyInfo.PropertyType.ContainsGenericParameters)
				{
					// type cannot be resolved - can't do anything with this
					return;
				}
				// Feature gating only applies when the object is a ResourceBase with a
				// ResourceAdapter; otherwise featureFlag is null and nothing is gated.
				string featureFlag = adapter?.FeatureFlagFor(_info.Name);
				if (!string.IsNullOrEmpty(featureFlag) && !IDE.IsFeatureEnabled(featureFlag))
				{
					// inspectable is gated by a feature flag that is currently disabled
					return;
				}
				// Both the layout and the value lookup read through the getter, so a write-only
				// property cannot be shown.
				if (propertyInfo.GetMethod == null)
				{
					YYDebug.BreakDebugger("Inspectable property has no getter (getter is not optional)");
					return;
				}
				if (_att.PrefersGeneratedName)
				{
					GenerateNameForAttribute(_info, _att);
				}

				_att.IsDelegate = typeof(Delegate).IsAssignableFrom(propertyInfo.PropertyType);
				_att.AttachedProperty = propertyInfo;
				_att.InvocationTarget = _object;

				attributesList.Add(_att);
			});
			// methods
			IterateMemberInfos(type.GetMethods(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic), _resourceOrigin, (_info, _att) =>
			{
				var methodInfo = (MethodInfo)_info;
				if (methodInfo.ReturnType.ContainsGenericParameters)
				{
					// type cannot be resolved - can't do anything with this
					return;
				}
				if (_att.PrefersGeneratedName)
				{
					GenerateNameForAttribute(_info, _att);
				}
				_att.AttachedMethod = methodInfo;
				_att.InvocationTarget = _object;

				attributesList.Add(_att);
			});

			// extensions
			IInspectorAssetExt ext = InspectorAssetExtManager.GetExtension(type);
			if (ext != null)
			{
				var extraAttributes = ext.ExtraAttributes;
				if (extraAttributes != null)
				{
					foreach (var att in extraAttributes)
					{
						// Extension extras are added as the extension's own instances, not copies,
						// and their InvocationTarget is set to the current object. In non-FullEdit
						// modes only prefab properties pass.
						if (_resourceOrigin == InspectableEditKind.FullEdit || att.PrefabProp)
						{
							att.InvocationTarget = _object;
							attributesList.Add(att);
						}
					}
				}
				// extensions which provide event proxies
				if (ext is IInspectorProxy extProxy)
				{
					IterateMemberInfos(ext.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic), _resourceOrigin, (_info, _att) =>
					{
						var propertyInfo = (PropertyInfo)_info;
						if (propertyInfo.PropertyType.ContainsGenericParameters)
						{
							// type cannot be resolved - can't do anything with this
							return;
						}
						if (propertyInfo.GetMethod == null)
						{
							YYDebug.BreakDebugger("Inspectable property has no getter (getter is not optional)");
							return;
						}

						_att.AttachedProperty = propertyInfo;
						_att.InvocationTarget = _object;
						// Proxy properties are read from the extension, but the invocation target
						// stays the inspected object; ProxyObject tells the binding where the
						// property lives.
						_att.ProxyObject = extProxy;

						attributesList.Add(_att);
					});
				}
			}

			// once we've gathered attributes order and store locally
			attributes = attributesList.OrderBy(a => a.Order).ToArray();

			// remember the attributes to avoid having to re-iterate the C# members for the same type
			m_attributesCache[key] = attributes;
			// OrderBy is a stable sort, so attributes with equal Order keep the gather order:
			// fields, properties, methods, extension extras, then proxy properties.
			return attributes;
		}

		/// <summary>
		/// Generates layout for each inspectable structure
		/// </summary>
		/// <param name="_parent"></param>
		/// <param name="_stickyPanel"></param>
		/// <param name="_element"></param>
		/// <param name="_inspectorSelectionType"></param>
		public static void GenerateLayoutFromStructure(GUIBase _parent, GUIBase _stickyPanel, object _element, Type _type = null, eInspectorSelectionType _inspectorSelectionType = eInspectorSelectionType.SingleSelect, IInspectorModule _ownerModule = null)
		{
			// The module is held statically so element generators called during this pass can
			// assign it as gadget Owner. It is cleared again at the end.
			ms_module = _ownerModule;
			InspectorLayoutInfo layout = _ownerModule?.LayoutInfo;
			InspectableElement rootNode = AnalyseObject(_element, _type, layout?.InspectableKind ?? InspectableEditKind.FullEdit);
			if (rootNode.Children != null)
			{
				// lazy init of the dictionary as needed
				IDictionary<string, InspectorCategoryPanel> categoryPanels = null;
				// The type used for expansion state is the explicit _type when given, so all
				// instances of a type share one set of expanded categories.
				Type attTargetType = _type != null ? _type : _element.GetType();
				if (!ms_typeCategoryExpansionState.TryGetValue(attTargetType, out var catExpandMap))
				{
					catExpandMap = new Dictionary<string, bool>();
					ms_typeCategoryExpansionState[attTargetType] = catExpandMap;
				}

				GUIBase layoutItem = null;
				LabeledInspectorPanel labeledPanel = null;
				LabeledInspectorPanel prevLabeledPanel = null;
				InspectorFieldPanel fieldPanel = null;
				foreach (var childElement in rootNode.Children)
				{
					// This captures the panel from the previous child before this child can
					// replace labeledPanel. The field-merging branch below compares the two.
					prevLabeledPanel = labeledPanel;
					// Sticky elements are skipped entirely, with no gadget created, when there is
					// no sticky panel to hold them.
					if (!childElement.Attribute.Sticky || _stickyPanel != null)
					{
						layoutItem = GenerateElementLayout(childElement, _inspectorSelectionType);
						if(layoutItem!=null)
						{
							if (layout != null)
							{
								// TryAdd keeps the first gadget when two attributes share a
								// localised name.
								layout.attrGadgetMap.TryAdd(childElement.Attribute.LocalisedName, layoutItem);
							}
							// track latest labeled panel to allow field insert
							if(layoutItem is LabeledInspectorPanel labeled)
							{
								labeledPanel = labeled;
							}
							// any inspector items that we're displaying for reference but are not editable
							if (layout != null && (layout.InspectableKind == InspectableEditKind.ViewOnly || (layout.InspectableKind == InspectableEditKind.GhostEdit && !childElement.Attribute.GhostEdit)))
							{
								LabeledInspectorPanel asLabeled = layoutItem as LabeledInspectorPanel;
								if (asLabeled != null)
								{
									asLabeled.SetDeactivated(true, true);
								}
								else
								{
									layoutItem.Deactivated = true;
								}
							}
							// Field-insert gadgets are never added to the parent. They only appear
							// inside the most recent field panel, and are dropped if no field
							// panel exists yet.
							if(childElement.Attribute.FieldInsert)
							{
								// no-matter what the set the last field panel gets inserted into
								if(fieldPanel!=null)
								{
									fieldPanel.AddInsertGadget(layoutItem);
								}
							}
							else
							{
								if (!string.IsNullOrEmpty(childElement.Attribute.FieldName) || !string.IsNullOrEmpty(childElement.Attribute.FieldIconStyle))
								{
									if (labeledPanel != null)
									{
										GUIBase content = labeledPanel.ContentGadget;
										string style = childElement.Attribute.WideField ? "inspector_field_panel_large_label" : null;
										// if we don't have field content we need to move what the labeled panel has created into the field layout
										if (prevLabeledPanel == null || !prevLabeledPanel.HasFieldContent)
										{
											fieldPanel = labeledPanel.AddFieldContent(childElement.Attribute.FieldName, content, style, childElement.Attribute.FieldIconStyle);
										}
										else
										{
											fieldPanel = prevLabeledPanel.AddFieldContent(childElement.Attribute.FieldName, content, style, childElement.Attribute.FieldIconStyle);
											// remove the pointless first part
											labeledPanel.Destroy();
											labeledPanel = null;
											if (layout != null && childElement.Attribute.AttachedProperty?.Name != null)
											{
												// The property maps to the surviving previous panel,
												// because this child's own panel has been destroyed.
												layout.propertyMap[childElement.Attribute.AttachedProperty.Name] = new InspectorLayoutInfo.PropInfo(prevLabeledPanel, childElement.Attribute);
											}
											// this situation only occurs when we're creating a field panel for two children in a row where the first can't use labels e.g. a category
											continue;
										}
									}
								}
								if (layoutItem is InspectorCategoryPanel category)
								{
									// initial category (these are the top-level labels that group the main sections)
									if (categoryPanels == null)
									{
										categoryPanels = new Dictionary<string, InspectorCategoryPanel>();
									}
									// A later top-level category with the same name replaces the
									// earlier one in this map. Both remain in the parent.
									categoryPanels[childElement.Attribute.Category] = category;
									category.SetLocalisedNameAndTooltip(childElement.Attribute.Category, null);
									AddElementToParent(category, _parent, childElement.Attribute.SameLine);

									if (layout != null)
									{
										layout.categoryMap[childElement.Attribute.Category] = category;
									}
								}
								else if (childElement.IsCategory)
								{
									// this is an attribute/category pair nested within a category struct
									if (categoryPanels == null || !categoryPanels.TryGetValue(childElement.Attribute.Category, out var catPanel))
									{
										// make sure we have a category panel to add this to - 
										if (TryCreateCategoryLayout(out catPanel))
										{
											if (categoryPanels == null)
											{
												categoryPanels = new Dictionary<string, InspectorCategoryPanel>();
											}
											categoryPanels.Add(childElement.Attribute.Category, catPanel);
											catPanel.SetLocalisedNameAndTooltip(childElement.Attribute.Category, null);
											AddElementToParent(catPanel, _parent, childElement.Attribute.SameLine);

											if (layout != null)
											{
												layout.categoryMap[childElement.Attribute.Category] = catPanel;
											}
										}
									}
									if (catPanel != null)
									{
										AddElementToCategory(layoutItem, catPanel, childElement.Attribute.SameLine, childElement.Attribute.SeparatorLabel);

										// if this is not default expanded then we should disable toggling of other categories
										if (!childElement.AutoExpand && !catExpandMap.TryGetValue(childElement.Attribute.Category, out var isExpanded))
										{
											catExpandMap[childElement.Attribute.Category] = false;
										}

										// icon for the panel header
										if (!string.IsNullOrEmpty(childElement.Attribute.CategoryIcon) || !string.IsNullOrEmpty(childElement.Attribute.CategoryIconStyle))
										{
											catPanel.SetCategoryIcon(childElement.Attribute.CategoryIcon, childElement.Attribute.CategoryIconStyle);
										}
									}
								}
								else if (childElement.Attribute.Sticky && _stickyPanel != null)
								{
									_stickyPanel.AddChildGadget(layoutItem);
								}
								else
								{
									// NOTE: this styling must be set only on top-level elements as marginTop doesn't work on other elements
									//       Categories are special classed with _category_last
									if (layoutItem is CollapsibleInspectorPanel collapsible)
									{
										collapsible.SetCategoryIcon(childElement.Attribute.CategoryIcon, childElement.Attribute.CategoryIconStyle);
									}
									else
									{
										layoutItem.StyleName = "inspector_element_margins";
									}
									AddElementToParent(layoutItem, _parent, childElement.Attribute.SameLine, childElement.Attribute.SeparatorLabel);
								}
								if (layout != null)
								{
									if (childElement.Attribute.AttachedProperty?.Name != null)
									{
										layout.propertyMap[childElement.Attribute.AttachedProperty.Name] = new InspectorLayoutInfo.PropInfo(layoutItem, childElement.Attribute);
									}
								}

								if (layoutItem is CollapsibleInspectorPanel panel)
								{
									ApplyExpansionState(panel, catExpandMap, childElement.AutoExpand);
								}
							}
						}
					}
				}
				// create placeholder category content so we have an expand arrow (this is typically used to ensure users don't get confused
				// as to why a category has no content, other than editing the .yy file or adding a new scripted attribute)
				if (categoryPanels != null)
				{
					// Categories are expanded by default here (true) unless the per-type map says
					// otherwise.
					foreach(var catPanel in categoryPanels.Values)
					{
						if(catPanel.StackedGadgets.Count == 0)
						{
							// This ensures every category has at least one gadget, which the index
							// below relies on.
							catPanel.AddChildGadget(new ErrorInspectorPanel(rootNode.Attribute.LocalisedName, rootNode.Attribute.IsLocalised));
						}
						// the visual design needs us to remove the margin between un-collapsible adjacent elements (shown through -/+)
						// so we've got a separate style for the last element.
						catPanel.StackedGadgets[catPanel.StackedGadgets.Count - 1].StyleName = "inspector_category_last";

						// apply the current expansion state AFTER the content is added, so we don't trigger the animation (the content isn't ready)
						ApplyExpansionState(catPanel, catExpandMap, true);
					}
				}
			}
			ms_module = null;
		}

		private static void AddElementToParent(GUIBase _element, GUIBase _parent, bool _sameLine, string _separatorLabel = null)
		{
			// check if we've got a multi-column row setup
			if (_sameLine && _parent.ChildGadgets.Count > 0)
			{
				// check the last element is a labeled gadget (we don't want to try and embed it in a folder gadget)
				LabeledInspectorPanel labeled = _parent.ChildGadgets.Last() as LabeledInspectorPanel;
				if (labeled != null)
				{
					// try and add the gadget to the previous
					labeled.AddSameLineContent(_element);
					// content has been successfully created and added - don't attempt to base
					_element = null;
				}
			}
			// An empty separator label still adds a plain horizontal separator. Only null means no
			// separator.
			if(_separatorLabel!=null)
			{
				AddSeparator(_separatorLabel, _parent);
			}
			if(_element!=null)
			{
				_parent.AddChildGadget(_element);
			}
		}

		private static void AddSeparator(string _label, GUIBase _parent, bool _first = true)
		{
			if (!string.IsNullOrEmpty(_label))
			{
				var labelPanel = new LabeledInspectorPanel();
				labelPanel.StyleName = _first ? "inspector_category_first" : "inspector_separator_inbetween";
				labelPanel.SetLocalisedNameAndTooltip(_label, null);
				labelPanel.LabelStyle = "label_deactivated";

				var sep = new HorizontalSeparator();
				sep.StyleName = "inspector_hseparator";

				labelPanel.AddChildGadget(sep);

				_parent.AddChildGadget(labelPanel);
			}
			else
			{
				var sep = new HorizontalSeparator();
				sep.StyleName = "inspector_hseparator";
				_parent.AddChildGadget(sep);
			}
		}

		private static void AddElementToCategory(GUIBase _element, InspectorCategoryPanel _category, bool _sameLine, string _separatorLabel = null)
		{
			// check if we've got a multi-column row setup
			if (_sameLine && _category.StackedGadgets.Count > 0)
			{
				// check the last element is a labeled gadget (we don't want to try and embed it in a folder gadget)
				if (_category.StackedGadgets.Last() is LabeledInspectorPanel labeled)
				{
					// try and add the gadget to the previous
					labeled.AddSameLineContent(_element);
					// content has been successfully created and added - don't attempt to base
					_element = null;
				}
			}
			// This is measured after any same-line merge, so "first" means the category has no
			// stacked gadgets yet.
			bool first = _category.StackedGadgets.Count == 0;
			if (_separatorLabel != null)
			{
				AddSeparator(_separatorLabel, _category, first);
			}

			if (_element != null)
			{
				// no marging between category panels
				if (_element is CollapsibleInspectorPanel)
				{
					// Adjacent collapsible panels get no gap. A 10 DPI-pixel top margin is added
					// only when the preceding gadget is not collapsible.
					if (!(_category.StackedGadgets.LastOrDefault() is CollapsibleInspectorPanel))
					{
						_element.MarginTop = GUIMeasurement.DpiPixels(10f);
					}
				}
				else
				{
					// Non-collapsible content gets a first or in-between style so spacing differs
					// for the category's opening row.
					_element.StyleName = first ? "inspector_category_first" : "inspector_category_inbetween";
				}

				_category.AddChildGadget(_element);
			}
		}

		public static void StoreTypeCategoryExpansionState(Type _targetType, GUIBase _contentPanel)
		{
			// Without a target type there is no key to store expansion under.
			if(_targetType == null)
			{
				// if this module is bind when not considered "active", we need to bail (e.g. the very first GMLObjectEditor uses its parent editor's inspector)
				return;
			}
			if(_contentPanel == null)
			{
				// some editors don't expose content panels as they don't support collapsible panels, and instead they have resources where they
				// want to persist the expansion state
				return;
			}
			if (!ms_typeCategoryExpansionState.TryGetValue(_targetType, out var expandMap))
			{
				expandMap = new Dictionary<string, bool>();
				ms_typeCategoryExpansionState[_targetType] = expandMap;
			}
			// The traversal returns true for every gadget, so it visits all collapsible panels,
			// nested ones included.
			_contentPanel.TraverseGadgets((_g) =>
			{
				var collapsible = _g as CollapsibleInspectorPanel;
				if(collapsible != null)
				{
					// look up the category title
					string key = collapsible.HeaderLabel?.LocalisationCaption;
					// Panels without a header caption cannot be keyed and are not remembered.
					if(!string.IsNullOrEmpty(key))
					{
						expandMap[key] = collapsible.IsExpanded;
					}
				}
				return true;
			}, true);
		}

		private static void ApplyExpansionState(CollapsibleInspectorPanel panel, Dictionary<string, bool> _catExpandMap, bool defaultExpand)
		{
			bool expand = defaultExpand;
			if (_catExpandMap != null)
			{
				// look up the category title
				string key = panel.HeaderLabel?.LocalisationCaption;
				// The stored state is keyed by the header's localisation caption. Panels without
				// one always take defaultExpand.
				if(!string.IsNullOrEmpty(key) && _catExpandMap.TryGetValue(key, out var catExpand))
				{
					expand = catExpand;
				}
			}
			panel.IsExpanded = expand;
		}

		/// <summary>
		/// Generates a UI layout for the given object 
		/// </summary>
		/// <param name="_obj"></param>
		/// <param name="_inspectorSelectionType"></param>
		/// <returns></returns>
		private static GUIBase GenerateElementLayout(object _obj, eInspectorSelectionType _inspectorSelectionType = eInspectorSelectionType.SingleSelect)
		{
			if (_obj == null)
			{
				return new NullInspectorPanel();
			}
			InspectableElement rootNode = _obj as InspectableElement;
			if (rootNode == null)
			{
				return GenerateElementLayoutForArbitraryTypeOfObject(_obj);
			}
			return GenerateElementLayoutForInspectableElement(_inspectorSelectionType, rootNode);
		}

		private static GUIBase GenerateElementLayoutForInspectableElement(eInspectorSelectionType _inspectorSelectionType, InspectableElement element)
		{
			// do not generate the asset info GUI for multi-layouts
			if (_inspectorSelectionType != eInspectorSelectionType.SingleSelect && element.Attribute.CustomLayout == "Inspector_AssetInfoPanel")
			{
				return null;
			}
			// okay this element doesn't need to support multi-select
			if (_inspectorSelectionType == eInspectorSelectionType.MultiSelect && !element.Attribute.AllowCoalesce)
			{
				return null;
			}

			if(element.Attribute.FieldInsert)
			{
				// The custom layout is expected to yield at least one GUIBase root. Only its first
				// entry is used.
				GUIBase insert = LayoutManager.CreateLayout(element.Attribute.CustomLayout)[0] as GUIBase;
				insert.Owner = ms_module;
				insert.BindInspectable(element.Attribute, true);
				return insert;
			}

			IInspectorRootGadget gadget = null;
			if (element.IsPropertyOrField)
			{
				gadget = CreatePropertyGadget(element.Attribute);
			}
			else if (element.IsMethod)
			{
				gadget = CreateMethodGadget(element.Attribute);
			}
			else if (!string.IsNullOrEmpty(element.Attribute.CustomLayout))
			{
				gadget = CreateAttributeGadget(element.Attribute);
			}
			else
			{
				YYDebug.BreakDebugger("Unhandled inspector node attribute type");
			}

			// Any missing layout ends up as an error panel, so the caller always gets a gadget
			// from this path.
			if (gadget == null)
			{
				// if this type doesn't exist as a valid layout fallback to an error panel
				gadget = new ErrorInspectorPanel(element.Attribute.LocalisedName, element.Attribute.IsLocalised);
			}

			var gad = (GUIBase)gadget;
			// attempt to set the gadget name so that the main auto-naming code can use it for the identifier
			if (element.Attribute.IsLocalised)
			{
				gadget.SetLocalisedNameAndTooltip(element.Attribute.LocalisedName, element.Attribute.LocalisedDescription);
			}
			else
			{
				gadget.SetNameAndTooltip(element.Attribute.LocalisedName, element.Attribute.LocalisedDescription);
			}


			// Children are laid out into this gadget before binding, through a recursive call with
			// no sticky panel.
			if (element.Children != null)
			{
				GenerateLayoutFromStructure(gad, null, element, null, _inspectorSelectionType, null);
			}

			gad.Owner = ms_module;

			// A binding failure is logged and replaced with a generic error panel, so one faulty
			// member cannot abort the whole inspector.
			try
			{
				// we always want a bind even if it's null, as we're removing from the previous data binding
				gad.BindInspectable(element.Attribute);
			}
			catch (Exception e)
			{
				Log.WriteLine(eLog.Critical, "Error creating inspector layout - {0}", e);
				gad = new ErrorInspectorPanel() { LocalisationCaption = "InspectorGadget_UnknownLayoutErrorLabel" };
			}

			return gad;
		}

		private static GUIBase GenerateElementLayoutForArbitraryTypeOfObject(object _obj)
		{
			IInspectorRootGadget gadget;

			InspectableAttribute attr;
			if (_obj is Delegate del)
			{
				// A raw delegate becomes a method attribute whose invocation target is the
				// delegate's own target.
				attr = new InspectableAttribute(del.Method.Name, String.Empty, PropertyTag.SEPARATE_LINE) { AttachedMethod = del.Method, InvocationTarget = del.Target, IsLocalised = false };
				gadget = CreateMethodGadget(attr);
			}
			else
			{
				gadget = CreateObjectGadget(_obj);
				attr = new InspectableAttribute(_obj.GetType().Name, String.Empty, PropertyTag.SEPARATE_LINE | PropertyTag.IGNORE_PROPERTIES_ON_CLASS) { AttachedObject = _obj, IsLocalised = false };

			}

			// fallback to an empty gadget if no gadget is returned
			GUIBase gad = (GUIBase)gadget ?? new ErrorInspectorPanel(_obj?.GetType().FullName ?? "'null'", false);
			// gadget has to be parented to gotten Bind to be executed
			gad.Owner = ms_module; // by binding the inspector owner before we create any sub-panels, they'll pass it on to their sub-panels
			gad.BindInspectable(attr);

			// class members should always show and can't be collapsed
			if (gadget != null && !attr.AutoExpand)
			{
				gadget.IsExpanded = false;
			}

			return gad;
		}

		private static IInspectorRootGadget CreateObjectGadget(object _obj)
		{
			// yeah we can't accept a null type at all, but _obj can be null
			Type sourceType = _obj.GetType();

			// create a layout based on the type hierarchy, this allows us to 
			// assign a specific inspector to an exact type and not have to handle
			// each type's members explicitly
			string layoutName = string.Format(LAYOUT_NAME_PROPERTY, sourceType.Name);

			if (!TryCreateLayout(sourceType.Name, layoutName, out IInspectorRootGadget gadget))
			{
				TryCreateFallbackLayout(_obj, sourceType, false, out gadget);
			}

			return gadget;
		}

		/// <summary>
		/// Create an element by converting the given attribute information into a UI gadget
		/// </summary>
		/// <param name="_attribute">Singular attribute containing the relevant information to construct a UI element</param>
		/// <returns>Returns a layout designed for displaying this type of property</returns>
		private static IInspectorRootGadget CreateAttributeGadget(InspectableAttribute _attribute)
		{
			string resCustomLayout = _attribute.CustomLayout;
			if (!string.IsNullOrEmpty(resCustomLayout))
			{
				var layout = LayoutManager.CreateLayout(resCustomLayout);
				// A custom layout must produce exactly one root that is an inspector root gadget;
				// anything else counts as no layout.
				if (layout == null || layout.Count != 1 || !(layout[0] is IInspectorRootGadget))
				{
					return null;
				}
				return (IInspectorRootGadget)layout[0];
			}
			return null;
		}

		/// <summary>
		/// Create an element by converting the given attribute information into a UI gadget
		/// </summary>
		/// <param name="_attribute">Singular attribute containing the relevant information to construct a UI element</param>
		/// <returns>Returns an GUI element that should be added as child of a UI element</returns>
		private static IInspectorRootGadget CreatePropertyGadget(InspectableAttribute _attribute)
		{
			Type type = _attribute.AttachedProperty?.PropertyType ?? _attribute.AttachedField.FieldType;

			// Members declared as object are laid out by the runtime type of their current value.
			// A null value, or a getter that throws, falls through to the layout for Object
			// itself.
			if (type == typeof(object))
			{
				// attempt to determine the runtime type of this then we can create a more useful gadget
				try
				{
					if (_attribute.AttachedProperty != null)
					{
						var val = _attribute.AttachedProperty.GetValue(_attribute.InvocationTarget);
						if (val != null)
						{
							return CreateObjectGadget(val);
						}
					}
					else
					{
						var val = _attribute.AttachedField.GetValue(_attribute.InvocationTarget);
						if (val != null)
						{
							return CreateObjectGadget(val);
						}
					}
				}
				catch (Exception)
				{
					YYDebug.BreakDebugger("Exception thrown during invocation of inspector property to determine boxed value");
				}
			}

			// CustomLayout takes priority. The layout name is checked against the negative
			// cache of layout names.
			string layoutName = _attribute.CustomLayout ?? string.Format(LAYOUT_NAME_PROPERTY, type.Name);
			if (!TryCreateLayout(type.Name, layoutName, out IInspectorRootGadget gadget))
			{
				TryCreateFallbackLayout(_attribute.GetValue(_attribute.InvocationTarget), type, false, out gadget);
			}

			return gadget;
		}

		/// <summary>
		/// Creates a UI element that corresponds to an Action/Lambda/Method
		/// </summary>
		/// <param name="_attribute"></param>
		/// <returns></returns>
		private static IInspectorRootGadget CreateMethodGadget(InspectableAttribute _attribute)
		{
			// Without an attached method the return type is treated as void, so the void method
			// layout is used.
			Type type = _attribute.AttachedMethod?.ReturnType ?? typeof(void);
			string name = type.Name;

			// when method is initially bound - evaluate the layout
			IInspectorRootGadget gadget;

			// There are at most two passes. The first uses the return type's name, the second uses
			// "Void". For a method returning Boolean with no CustomLayout, it tries
			// "InspectorMethod_Boolean", then "InspectorMethod_Void". If both miss, it stops with
			// a null gadget.
			while (true)
			{
				string str = _attribute.CustomLayout ?? string.Format(LAYOUT_NAME_METHOD, name);
				// attempt to create a layout of the specified type
				if (!TryCreateLayout(name, str, out gadget) &&
					// create fallback layout if name-matched layout can't be found
					!TryCreateFallbackLayout(_attribute.GetValue(_attribute.InvocationTarget), type, true, out gadget))
				{
					// avoid infinite loop
					if (name == typeof(void).Name)
					{
						break;
					}
					// fallback to basic inspector handling
					name = typeof(void).Name;
					continue;
				}
				break;
			}
			return gadget;
		}

		private static bool TryCreateLayout(string _typeName, string _layoutName, out IInspectorRootGadget _gadget)
		{
			// The cache is keyed by the layout name. Once a layout name has failed, every later
			// request for that layout name fails at once without asking the layout manager.
			bool hasCheckedBefore = m_supportedTypeCheck.TryGetValue(_layoutName, out bool supported);
			if (hasCheckedBefore && !supported)
			{
				_gadget = null;
				return false;
			}

			var layout = LayoutManager.CreateLayout(_layoutName);
			if (layout == null || layout.Count != 1 || !(layout[0] is IInspectorRootGadget))
			{
				// The first result for a layout name is stored and never overwritten here.
				if (!hasCheckedBefore)
				{
					m_supportedTypeCheck[_layoutName] = false;
				}
				_gadget = null;
				return false;
			}

			if (!hasCheckedBefore)
			{
				m_supportedTypeCheck[_layoutName] = true;
			}

			_gadget = (IInspectorRootGadget)layout[0];
			// found a layout with the same name as the passed type name (no inheritance)
			return true;
		}

		/// <summary>
		/// Traverses the C# type hierarchy for the given type and attempts to create a layout with a  
		/// matching type name. This allows us to handle inheritance and avoids the need to handle 
		/// every type separately or create loads of dummy layout resources for each new type.
		/// </summary>
		/// <param name="_target">The object instance which we're attempting to generate the layout for
		/// <para>Can be null if a type is being inspected rather than an instance</para></param>
		/// <param name="_type">The target type, first evaluated by name then used to traverse the class hierarchy to
		/// find an eligible layout</param>
		/// <param name="_ismethod">Used to determine which prefix to use for looking up resources associated with methods</param>
		/// <param name="_gadget">Returns the gadget hierarchy for the matched type if and only if there is a match</param>
		/// <returns>Returns true if and only if a layout could be found for the given type</returns>
		private static bool TryCreateFallbackLayout(object _target, Type _type, bool _ismethod, out IInspectorRootGadget _gadget)
		{
			_gadget = null;
			// Providers are asked in discovery order. The first one whose layout actually builds
			// wins.
			foreach (var provider in m_fallbackProviders)
			{
				if (provider.HasLayoutForType(_target, _type, _ismethod))
				{
					// try and create the passed layout (that we know exists)
					string fallbackLayoutName = provider.GetLayout(_target, _type, _ismethod);
					m_supportedTypeCheck.TryRemove(fallbackLayoutName, out _);
					if (TryCreateLayout(_type.Name, fallbackLayoutName, out _gadget))
					{
						break;
					}
				}
			}

			return _gadget != null;
		}

		private static bool TryCreateCategoryLayout(out InspectorCategoryPanel window)
		{
			// The category layout must produce exactly one InspectorCategoryPanel. Otherwise it is
			// reported as missing and callers skip the category.
			var layout = LayoutManager.CreateLayout(LAYOUT_NAME_CATEGORY);
			if (layout == null || layout.Count != 1 || !(layout[0] is InspectorCategoryPanel))
			{
				window = null;
				YYDebug.MissingLayout(LAYOUT_NAME_CATEGORY);
				return false;
			}
			window = ((InspectorCategoryPanel)layout[0]);
			return true;
		}

		#endregion

		#region Attribute Generator

		private static void IterateMemberInfos(IEnumerable<MemberInfo> _membersList, InspectableEditKind _resourceOrigin, Action<MemberInfo, InspectableAttribute> _callback)
		{
			foreach (var member in _membersList)
			{
				var memberAttributes = member.GetCustomAttributes();
				// Only the first InspectableAttribute on a member counts. An Ignore flag, or a
				// non-prefab attribute in ViewOnly mode, drops the whole member, and the callback
				// is never invoked for it.
				foreach (Attribute attr in memberAttributes)
				{
					if (attr is InspectableAttribute inspector)
					{
						if (inspector.Ignore)
						{
							break;
						}
						if (_resourceOrigin == InspectableEditKind.ViewOnly && !inspector.PrefabProp)
						{
							break;
						}
						_callback(member, inspector);
						break;
					}
				}
			}
		}
		/// <summary>
		/// This will generate a naming convention and check for Type_PropertyName localisation and tooltip strings.
		/// </summary>
		/// <param name="member">The InspectableElement<br/>
		/// that the InspectableAttribute is attached to.</param>
		/// <param name="attr">The InspectableAttribute on the InspectableElement</param>
		private static void GenerateNameForAttribute(MemberInfo member, InspectableAttribute attr)
		{
			// A member Speed declared on Player gives "Player_Speed" with tooltip key
			// "Inspector_Tooltip_Player_Speed". Without a declaring type, the prefix is "Static".
			string hcName = (member.DeclaringType?.Name ?? "Static") + "_" + member.Name;
			if(Language.HasString(hcName))
			{
				attr.LocalisedName = hcName;
				attr.LocalisedDescription = "Inspector_Tooltip_" + hcName;
			}
			else
			{
				// for a proper language build we need localisation on all the editor stuff, but for debugging simplicity 
				// we'll just display the member's raw name. 
				attr.LocalisedName = member.Name;
				// The raw member name is not a localisation key, so IsLocalised is cleared and it
				// is shown as plain text.
				attr.LocalisedDescription = string.Empty;
				attr.IsLocalised = false;

            }
        }

        #endregion
    }
}
