/*
 * Delegate signatures the asset browser uses for property-change notices, click, apply, delete and
 * rename callbacks, and for handling nodes dropped at a FastAssetTree location.
 */
using SolbeTec.Resources;
using System.Collections.Generic;

namespace SolbeTec.Plugins.AssetBrowser;

public delegate void AssetChangeDelegate(object _sender, string _propertyName);

public delegate void ClickDelegate(IAssetBrowser _caller);
public delegate void ApplyDelegate();
public delegate void DeleteDelegate();
public delegate void RenameDelegate(string _newName);
public delegate bool HandleDroppedNodesDel(List<object> _nodeKeys, bool _bDoDrop, FastAssetTree.eDropLocation _dropLocation);
