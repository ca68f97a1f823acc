/*
 * Walks an IFC model's spatial tree and writes each geometric element to the export scene.
 * StartExport takes the first IfcProject and recurses through aggregation (LoadIsDecomposedBy) and
 * spatial containment (LoadContainsElements). CheckMeshes handles each visited instance: it turns
 * grids into grid data and everything else into a mesh, its materials, a property component, a
 * descriptor and a position component, and grows the shared bounding box. AddDescriptor sets
 * m_scale, and Close later divides the bounding box by it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using ralveto;
using vimexp;
using vim.Vimexp2;

namespace ImportIFC
{
	public class IFC_Scene : Scene
	{

		//PB
		private IFCModel m_model;
		/// <summary>
		/// Used for step reporting and cancellation, and only set by StartExport, so the traversal
		/// methods need StartExport to have run first.
		/// </summary>
		private Evvirel.ProgressBar pb;
		public Dictionary<string, IFCUnit> _dicUnits;
		private IFC_Prop_Component fileHeader_prop = null;
		private DateTime m_StartedExportTime;

		public void AddBBoxPoint(IFC_Mesh_Component mesh, IFC_pos_component pos)
		{
			bbox.AddPoint(mesh, pos);
		}

		public IFCModel GetModel()
		{
			return m_model;
		}
		#region //Member Variables


		private CultureInfo m_culture = new CultureInfo("en-US");
		public vLevels vLevels = new vLevels();
		public vGrid vGrid = new vGrid();

		/// <summary>
		/// Stays 1 unless AddDescriptor replaces it with the scene descriptor's unit scale.
		/// </summary>
		public double m_scale = 1;

		#endregion

		#region //Construction

		/// <summary>
		/// Ensures the scene node has a bounding box and shares that same object as bbox, so every
		/// AddBBoxPoint updates the node's box directly.
		/// </summary>
		public IFC_Scene(vimexp.Project.Scene sc)
			: base(sc)
		{
			if (sc.node.aabb == null)
				sc.node.aabb = new vim.BoundingBoxXYZ();
			this.bbox = sc.node.aabb;
			m_StartedExportTime = DateTime.Now;
		}

		#endregion

		#region //Public methods

		/// <summary>
		/// The file-header property is added before any element. Its component is also passed to
		/// every element's property component.
		/// </summary>
		public void StartExport(IFCModel model, Evvirel.ProgressBar _pb)
		{
			fileHeader_prop = new IFC_Prop_Component(model);
			this.Add(fileHeader_prop);

			m_model = model;
			pb = _pb;
			// This cast requires the scene descriptor to be an IFCSceneDesc, so AddDescriptor must
			// have been called before StartExport.
			_dicUnits = ((IFCSceneDesc)m_sceneDesc).units_collection;

			//IfcProject
			long ifcProject = IfcEngine.x86_64.sdaiGetEntityExtentBN(m_model.Model, Encoding.Unicode.GetBytes("IfcProject"));
			long count = IfcEngine.x86_64.sdaiGetMemberCount(ifcProject);
			for (long i = 0; i < count; i++)
			{
				long iInstanceObject = 0;
				IfcEngine.x86_64.engiGetAggrElement(ifcProject, i, IfcEngine.x86_64.sdaiINSTANCE, out iInstanceObject);

				var newParent = new IFC_Prop_Component(iInstanceObject, this);
				CheckMeshes(iInstanceObject, null);

				LoadIsDecomposedBy(iInstanceObject);
				// Only the first IfcProject instance is processed. Any others are ignored.
				break;
			}
		}

		/// <summary>
		/// Instances not in m_model.Items, or without geometry after RetrieveGeometry, produce
		/// nothing. Every call in this file passes a null parent, so position components stay at
		/// the root.
		/// </summary>
		private void CheckMeshes(long iChildInstance, IFC_pos_component parent)
		{
			if (m_model.Items.Keys.Contains(iChildInstance))
			{
				var ifcItem = m_model.Items[iChildInstance];
				var _prop_comp = new IFC_Prop_Component(iChildInstance, this, fileHeader_prop);
				m_model.RetrieveGeometry(m_model.Model, ifcItem);
				if (ifcItem.hasGeometry)
				{
					if (_prop_comp.m_type == "IfcGrid")
					{
						Grids.ParseGrids(this, ifcItem);
					}
					else
					{
						pb.PerformStep(ifcItem._ifcType);
						var _meshComp = new IFC_Mesh_Component(ifcItem);
						// A space is exported as a unit box placed from its real mesh's bounds,
						// keeping only its first material.
						if (_prop_comp.m_type == "IfcSpace")
						{
							IFC_Mesh_Component _meshComp2 = new IFC_Mesh_Component();
							_meshComp2.SetRoomMesh(_meshComp, m_scale);
							_meshComp = _meshComp2;
						}

						if (_meshComp.IsClosed())
						{
							// Materials and the linker are stored before the mesh, and the
							// descriptor is built from the mesh, linker and property ids. The
							// position component then points to that descriptor through
							// data_model_id.
							var _mlinkerGuid = _meshComp.StoreMaterials(this);
							Add(_meshComp);
							Add(_prop_comp);
							var _pos_comp = new IFC_pos_component(parent, _prop_comp.Id);
							var meshObjectDesc = new IFC_MeshObjectDesc(_meshComp.Id, _mlinkerGuid, _prop_comp.Id);
							Add(meshObjectDesc);
							_pos_comp.data_model_id = meshObjectDesc.Id;
							// The bounding box grows before UpdateByOffset applies the mesh's
							// offset to the position.
							AddBBoxPoint(_meshComp, _pos_comp);
							_pos_comp.UpdateByOffset(_meshComp.vOffset);
							_pos_comp.data_authoring_tool_id = _prop_comp.m_batid;
							base.Add(_pos_comp, _prop_comp.m_batid);
						}

						// Engine memory is released after each processed non-grid item, whether or
						// not the mesh was stored.
						IfcEngine.x86_64.cleanMemory(m_model.Model, 0);
					}
				}
			}
		}


		/// <summary>
		/// Depth-first walk over IfcRelAggregates relations. Each related object is processed, then
		/// its own decompositions and contained elements.
		/// </summary>
		private void LoadIsDecomposedBy(long iParentInstance)
		{
			IntPtr IsDecomposedBy = IntPtr.Zero;
			IfcEngine.x86_64.sdaiGetAttrBN(iParentInstance, Encoding.Unicode.GetBytes("IsDecomposedBy"), IfcEngine.x86_64.sdaiAGGR, out IsDecomposedBy);
			if (IsDecomposedBy == IntPtr.Zero)
			{
				return;
			}

			long nIsDecomposedBy = IfcEngine.x86_64.sdaiGetMemberCount((long)IsDecomposedBy);
			if (nIsDecomposedBy == 0)
			{
				return;
			}

			for (long j = 0; j < nIsDecomposedBy; j++)
			{
				long iRel = 0;
				IfcEngine.x86_64.engiGetAggrElement((long)IsDecomposedBy, j, IfcEngine.x86_64.sdaiINSTANCE, out iRel);

				if (IsInstanceOf(iRel, "IFCRELAGGREGATES"))
				{
					IntPtr RelatedObjects = IntPtr.Zero;
					IfcEngine.x86_64.sdaiGetAttrBN(iRel, Encoding.Unicode.GetBytes("RelatedObjects"), IfcEngine.x86_64.sdaiAGGR, out RelatedObjects);
					long nRelatedObjects = IfcEngine.x86_64.sdaiGetMemberCount((long)RelatedObjects);
					for (long i = 0; i < nRelatedObjects; i++)
					{
						// Cancellation returns from this level only. Each caller's loop sees the
						// same flag on its next iteration and unwinds too.
						if (pb.isCanceled)
						{
							return;
						}

						long iInstanceObject = 0;
						IfcEngine.x86_64.engiGetAggrElement((long)RelatedObjects, i, IfcEngine.x86_64.sdaiINSTANCE, out iInstanceObject);

						CheckMeshes(iInstanceObject, null);
						LoadIsDecomposedBy(iInstanceObject);
						LoadContainsElements(iInstanceObject);
					}
				}
			}
		}

		private void LoadContainsElements(long iParentInstance)
		{
			//2. contains elements
			IntPtr ContainsElements = IntPtr.Zero;
			IfcEngine.x86_64.sdaiGetAttrBN(iParentInstance, Encoding.Unicode.GetBytes("ContainsElements"), IfcEngine.x86_64.sdaiAGGR, out ContainsElements);
			if (ContainsElements == IntPtr.Zero)
			{
				return;
			}

			long nContainsElements = IfcEngine.x86_64.sdaiGetMemberCount((long)ContainsElements);
			if (nContainsElements == 0)
			{
				return;
			}

			for (long j = 0; j < nContainsElements; j++)
			{
				long iRel = 0;
				IfcEngine.x86_64.engiGetAggrElement((long)ContainsElements, j, IfcEngine.x86_64.sdaiINSTANCE, out iRel);

				if (IsInstanceOf(iRel, "IFCRELCONTAINEDINSPATIALSTRUCTURE"))
				{
					IntPtr RelatedElements = IntPtr.Zero;
					IfcEngine.x86_64.sdaiGetAttrBN(iRel, Encoding.Unicode.GetBytes("RelatedElements"), IfcEngine.x86_64.sdaiAGGR, out RelatedElements);
					long nRelatedElements = IfcEngine.x86_64.sdaiGetMemberCount((long)RelatedElements);
					for (long i = 0; i < nRelatedElements; i++)
					{
						if (pb.isCanceled)
						{
							return;
						}

						long iInstanceObject = 0;
						IfcEngine.x86_64.engiGetAggrElement((long)RelatedElements, i, IfcEngine.x86_64.sdaiINSTANCE, out iInstanceObject);

						CheckMeshes(iInstanceObject, null);

						LoadIsDecomposedBy(iInstanceObject);
						LoadContainsElements(iInstanceObject);
					}
				}
			}
		}

		/// <summary>
		/// Compares exact entity types, so an instance of a subtype of strType returns false.
		/// </summary>
		private bool IsInstanceOf(long iInstance, string strType)
		{
			long iTypeSpace = IfcEngine.x86_64.sdaiGetInstanceType(iInstance);
			long iTypeBaseMat = IfcEngine.x86_64.sdaiGetEntity(m_model.Model, Encoding.Unicode.GetBytes(strType));
			if (iTypeSpace == iTypeBaseMat)
			{
				return true;
			}
			return false;
		}

		/// <summary>
		/// Must precede Close, because Close divides the bounding box by m_scale set here.
		/// </summary>
		public void AddDescriptor(IFCSceneDesc sd)
		{
			this.SceneDesc = sd;

			m_scale = sd.GetUnitScale();

			m_saver.WriteSceneObjectInMainThread(sd);
		}

		public void AddLevelsAndGrids()
		{
			// Levels are added only when at least one exists, but the grid object is always added.
			if (vLevels.m_levels.Count > 0)
				this.Add(vLevels);
			this.Add(vGrid);
		}


		public void Close()
		{
			// Converts the box by dividing by the unit scale. For example, with m_scale 0.001, a
			// maxPt coordinate of 5 becomes 5000.
			bbox.maxPt = bbox.maxPt / m_scale;
			bbox.minPt = bbox.minPt / m_scale;
		}

		#endregion
	}
}
