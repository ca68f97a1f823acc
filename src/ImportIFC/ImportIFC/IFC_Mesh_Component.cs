/*
 * Converts one imported IFC item's triangle geometry into a vMesh, with one surface per material
 * in the item's material chain. It keeps those materials so StoreMaterials can later add them to a
 * scene behind a single material linker. SetRoomMesh fills an empty instance with a placeholder
 * box built from another mesh's bounds. The constructor ends with CheckFarMesh and CalculateGuid,
 * after all surfaces exist.
 */
using System.Collections.Generic;
using vimexp;
using vim.Vimexp2;

namespace ImportIFC
{
	
	public class IFC_Mesh_Component : vMesh
	{
		#region //Private members
		/// <summary>
		/// Holds materials in the same order as the surfaces added to data.surfaces, so the linker
		/// built from this list lines up with surface order.
		/// </summary>
		private readonly List<IFC_Material> _skinMaterials = new List<IFC_Material>();

		#endregion


		#region //Public methods
		public IFC_Mesh_Component()
		{
		}

		/// <summary>
		/// Walks the item's linked list of material ranges. Each range covers
		/// __noPrimitivesForFaces triangles, starting at __indexArrayOffset in _facesIndices.
		/// </summary>
		public IFC_Mesh_Component(IFCItem ifcItem)
		{
			var materialsUsed = ifcItem._materials;

			while (materialsUsed != null)
			{	
				var mat = new IFC_Material(materialsUsed.material, ifcItem._ifcType);
				_skinMaterials.Add(mat);
				
				vimexp.SurfaceDef surface = new vimexp.SurfaceDef();
				// The surface starts at the current triangle count. For example, with 12 indices
				// already stored, first_face is 4.
				surface.first_face = Indexes.Count/3;

				for (long i = 0; i < materialsUsed.__noPrimitivesForFaces; i++)
				{
					// Each vertex takes 6 doubles in _vertices, and the first three are read as a
					// position. The output is (x, z, -y), swapping axes, and corners are emitted
					// in the order 0, 2, 1.
					AddPoint(new vimexp.Vector3d
					(
						ifcItem._vertices[ifcItem._facesIndices[materialsUsed.__indexArrayOffset + i*3]*6],
						ifcItem._vertices[ifcItem._facesIndices[materialsUsed.__indexArrayOffset + i*3]*6 + 2],
						-ifcItem._vertices[ifcItem._facesIndices[materialsUsed.__indexArrayOffset + i*3]*6 + 1]));
					// Each corner gets its own new index equal to its position, so no vertex is
					// shared between triangles.
					Indexes.Add((uint) Indexes.Count);

					AddPoint(new vimexp.Vector3d
					(
						ifcItem._vertices[ifcItem._facesIndices[materialsUsed.__indexArrayOffset + i*3 + 2]*6],
						ifcItem._vertices[ifcItem._facesIndices[materialsUsed.__indexArrayOffset + i*3 + 2]*6 + 2],
						-ifcItem._vertices[ifcItem._facesIndices[materialsUsed.__indexArrayOffset + i*3 + 2]*6 + 1]));
					Indexes.Add((uint) Indexes.Count);

					AddPoint(new vimexp.Vector3d
					(
						ifcItem._vertices[ifcItem._facesIndices[materialsUsed.__indexArrayOffset + i*3 + 1]*6],
						ifcItem._vertices[ifcItem._facesIndices[materialsUsed.__indexArrayOffset + i*3 + 1]*6 + 2],
						-ifcItem._vertices[ifcItem._facesIndices[materialsUsed.__indexArrayOffset + i*3 + 1]*6 + 1]));
					Indexes.Add((uint) Indexes.Count);
				}
				// face_count is the number of triangles added for this material. For example, 30
				// indices with first_face 4 gives 10 - 4 = 6.
				surface.face_count = Indexes.Count/3 - surface.first_face;
				data.surfaces.Add(surface);
				materialsUsed = materialsUsed.next;
			}

			CheckFarMesh(true);
			CalculateGuid();

		}

		/// <summary>
		/// Returns true once at least one point has been added. A mesh with no triangles returns
		/// false.
		/// </summary>
		public bool IsClosed()
		{
			return this.Positions.Count > 0;
		}

		/// <summary>
		/// Adds every kept material to the scene, then one linker listing their ids in surface
		/// order. It returns the linker's Id for use in the mesh-object descriptor.
		/// </summary>
		public vimexp.Guid StoreMaterials(IFC_Scene scene)
		{
			var materialLinker = new vMaterialLinker();

			foreach (var mat in _skinMaterials)
			{
				scene.Add(mat);
				materialLinker.data.materials.Add(mat.Id);
			}

			scene.Add(materialLinker);

			return materialLinker.Id;
		}

		/// <summary>
		/// Returns null when no material was kept, for example an item with an empty material
		/// chain.
		/// </summary>
		public IFC_Material GetFirstMaterial()
		{
			return _skinMaterials.Count > 0 ? _skinMaterials[0] : null;
		}

		/// <summary>
		/// Replaces the geometry with a box of 12 triangles (36 corners), each corner on its own
		/// index. In x and z the box spans ±1 around the centre of the other mesh's bounding box.
		/// In y it spans ±1 around that box's minimum y. Only the other mesh's first material is
		/// kept, if it has one.
		/// </summary>
		public void SetRoomMesh(IFC_Mesh_Component other, double scale)
		{
			vimexp.Vector3d center = other.bbox.GetCenter();
			if (other.GetFirstMaterial() != null)
				_skinMaterials.Add(other.GetFirstMaterial());

			double[] verts =
			{
				-1, 1, -1, 1, 1, -1, -1, -1, -1,
				1, 1, -1, 1, -1, -1, -1, -1, -1,
				-1, 1, 1, -1, -1, 1, 1, 1, 1,
				1, -1, 1, 1, 1, 1, -1, -1, 1,
				1, 1, -1, 1, 1, 1, 1, -1, 1,
				1, 1, -1, 1, -1, 1, 1, -1, -1,
				-1, 1, -1, -1, -1, 1, -1, 1, 1,
				-1, 1, -1, -1, -1, -1, -1, -1, 1,
				-1, -1, 1, -1, -1, -1, 1, -1, 1,
				1, -1, 1, -1, -1, -1, 1, -1, -1,
				-1, 1, 1, 1, 1, 1, -1, 1, -1,
				1, 1, 1, 1, 1, -1, -1, 1, -1
			};

			// verts holds 108 doubles, so the loop adds 36 corners with indices 0 to 35.
			for (uint i = 0; i < verts.Length/3; i++)
			{
				AddPoint(center.x + verts[i*3],
					other.bbox.minPt.y + verts[i*3 + 1], center.z + verts[i*3 + 2]);
				Indexes.Add(i);
			}

			// Replaces any existing surfaces with one surface spanning every triangle, so the
			// single material kept above covers the whole box.
			data.surfaces.Clear();
			SurfaceDef surface = new SurfaceDef();
			surface.first_face = 0;
			surface.face_count = Indexes.Count/3;
			data.surfaces.Add(surface);
			CalculateGuid();
		}
		#endregion
	}
}
