/*
 * Image layers and folders of layers: GMImageLayer carries per-layer display settings, and
 * GMImageFolderLayer holds a nested list of layers and acts as a resource container over them.
 * After loading, a folder sets each child's parent and then runs that child's PostDeserialise, so
 * nested folders recurse down the tree. Lookup and listing walk the tree depth-first, and the
 * container's add and remove methods act only on folder layers.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

using SolbeTec.Inspector;

namespace SolbeTec.Resources
{
	[DataContract]
	public class GMImageFolderLayer : GMImageLayer, IResourceContainer
	{
		#region Serialisation

		[DataMember] [InspectableIgnore]
		public ResourceList<GMImageLayer> layers { get { return GetValue( mLayers ); } set{ SetValueAndAlwaysThrowChange(value, ref mLayers); } }

		/// <summary>
		/// The layers directly in this folder, in order.
		/// </summary>
		public List<GMImageLayer> GetChildLayers()
		{
			// The result is a new list, so callers can change it without touching layers. It is
			// empty when layers is null, and null entries are dropped.
			List<GMImageLayer> children = new List<GMImageLayer>();
			if (layers != null)
				children.AddRange(layers.Where(_layer => _layer != null));
			return children;
		}

		public override string GetPath( string _name = null )
		{
			return string.Empty;
		}

		public override void PostDeserialise(GMProject _project)
		{
			base.PostDeserialise(_project);

			foreach(var l in layers)
			{
				// Each child gets this folder's parent rather than the folder itself, so at every
				// depth the layers share the top folder's parent. It is set before the child's own
				// PostDeserialise runs.
				l.parent = parent;
				l.PostDeserialise( _project );
			}

			RemoveBadReferences();
		}

		protected override void SetIChangeableOwners()
		{
			base.SetIChangeableOwners();

			if(layers != null)
				layers.Owner = this;
		}

		#endregion


		#region IResourceContainer Methods

		public bool ContainsChildren()
		{
			return false;
		}

		public bool ContainsSubResources()
		{
			return true;
		}

		public IEnumerable<ResourceBase> GetResources(ContainerSortDelegate _sort, bool _recursive)
		{
			// A nested folder's contents, already sorted by the nested call, come before the
			// folder itself, and the whole list then passes through _sort. For layers [A, F(B)]
			// the list before the final sort is A, B, F.
			List<ResourceBase> reslist = new List<ResourceBase>();
			foreach(var res in layers)
			{
				var folder = res as GMImageFolderLayer;
				if(folder != null)
					reslist.AddRange(folder.GetResources(_sort, _recursive));
				reslist.Add(res);
			}
			return _sort(reslist);
		}

		public bool AddResource( ResourceBase _res )
		{
			if( ReferenceEquals( _res, this ) == true )
				return false;
			if( ReferenceEquals( _res.parent, this ) == true )
				return false;

			var folder = _res as GMImageFolderLayer;

			if(folder != null)
			{
				// While a project is loading, the duplicate check is skipped. Otherwise a folder
				// already in layers is refused. Non-folder layers always get false here.
				if( ProjectInfo.Loading != null || layers.Contains( folder ) == false )
				{
					layers.Add( folder );
					return true;
				}
			}
			return false;
		}

		public bool RemoveResource( ResourceBase _res )
		{
			var folder = _res as GMImageFolderLayer;
			return (folder != null && layers.Remove( folder ) == true);
		}

		public bool GetResource(string _resourceName, string _resourcePath, bool _recursive, out ResourceBase _res)
		{
			// This folder's own name is checked first, then each direct layer's name before the
			// search descends into that layer when _recursive is set, so a match higher up the
			// tree wins.
			if(_resourceName == name)
			{
				_res = this;
				return true;
			}

			foreach(var res in layers)
			{
				if(_resourceName == res.name)
				{
					_res = res;
					return true;
				}

				if(_recursive == true)
				{
					var folder = res as GMImageFolderLayer;
					if(folder != null && folder.GetResource(_resourceName, _resourcePath, _recursive, out _res) == true)
						return true;
				}
			}

			_res = null;
			return false;
		}

		#endregion


		#region Fields

		private ResourceList<GMImageLayer> mLayers = new ResourceList<GMImageLayer>();

		#endregion
	}



	[DataContract]
	public class GMImageLayer : ResourceBase
	{
		#region Serialisation

		[DataMember] public bool visible { get { return GetValue(mVisible); } set{ SetValueAndThrowChange(value, ref mVisible); } }
		[DataMember] public bool isLocked { get { return GetValue(mIsLocked); } set{ SetValueAndThrowChange(value, ref mIsLocked); } }
		[DataMember] public eLayerBlendType blendMode { get { return GetValue(mBlendMode); } set{ SetValueAndThrowChange(value, ref mBlendMode); } }
		/// <summary>
		/// Defaults to 100, the top of the inspector range of 0 to 100.
		/// </summary>
		[DataMember] [ InspectableRange( MinRange=0.0f, MaxRange=100.0f ) ] public float opacity { get { return GetValue(mOpacity); } set{ SetValueAndThrowChange(value, ref mOpacity); } }
		[DataMember] public string displayName { get { return GetValue(mDisplayName); } set{ SetValueAndThrowChange(value, ref mDisplayName); } }

		public override string GetPath( string _name = null )
		{
			return string.Empty;
		}

		#endregion


		#region Fields

		private bool mVisible = true;
		private bool mIsLocked;
		private float mOpacity = 100.0f;
		private eLayerBlendType mBlendMode;
		private string mDisplayName = string.Empty;

		#endregion


		#region Constructors

		public GMImageLayer()
		{
			// Each new layer gets a fresh GUID string as its name, which GetResource matches
			// against. displayName is a separate label that starts empty.
			name = System.Guid.NewGuid().ToString();
		}

		#endregion
	}
}
