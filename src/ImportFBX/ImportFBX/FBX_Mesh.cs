/*
 * Converts an FBX mesh into one or more exported meshes and hands each one, with its material
 * linker, to createObjectFunc. Polygons become index triples grouped into surfaces: consecutive
 * polygons with the same material extend the last surface, and a material change starts a new one.
 * A mesh of only triangles with more than 256,000 of them is cut into submeshes of at most that
 * size, and the parent mesh itself is then never passed on. For meshes over a million points, UVs
 * go to a temporary memory-mapped file; MMF_Storage later copies that file into the output and
 * deletes it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FbxWrapper;
using System.IO.MemoryMappedFiles;
using System.Diagnostics;

using amazon;
using amazon.lib;
using vbr = ralveto.Utils;
using FbxWrapper;
using System.IO;
using vim;

namespace ImportFBX {
	// memory mapped file provider
	internal class MMF_Storage : vim.Vimexp2.vMesh.IStorage {
		/// <summary>
		/// Writes the value count first, then the mapped bytes in 64 KiB chunks, and deletes the
		/// temporary file afterwards. Any failure is logged and swallowed, so the writer may end up
		/// holding only the count.
		/// </summary>
		public void WriteData(BinaryWriter writer) {
			writer.Write(num);
			try {
				using (MemoryMappedFile mmf = MemoryMappedFile.CreateFromFile(filePath, FileMode.Open, MapName, length)) {
					using (MemoryMappedViewAccessor accessor = mmf.CreateViewAccessor(offset, length)) {
						var reading = true;
						var chunkSize = 65536;
						var buffer = new byte[chunkSize];
						var pos = (long)0;
						while (reading) {
							// Reading stops when pos reaches length or a read returns zero bytes.
							var read = pos < length ? accessor.ReadArray(pos, buffer, 0, chunkSize) : 0;
							if (read > 0) {
								writer.Write(buffer, 0, read);
								pos += read;
							} else {
								writer.Flush();
								reading = false;
							}
						}
					}
				}
				File.Delete(filePath);
			} catch (Exception e) {
				Log.WriteError("MMF_Storage.WriteData",e);
			}
		}
		/// <summary>
		/// The map name comes from the temp file name, so each temporary file gets its own map
		/// name.
		/// </summary>
		internal string MapName {
			get { return Path.GetFileNameWithoutExtension(filePath); }
		}
		internal string filePath;
		/// <summary>
		/// Number of floats (two per texture coordinate), written ahead of the raw bytes.
		/// </summary>
		internal int num;
		internal long length;
		internal long offset;
	}

public class FBX_Mesh : vim.Vimexp2.vMesh{

		private FBX_Mesh():base() { }



	/// <summary>
	/// The whole body runs under a stopwatch that exists only for huge meshes; createObjectFunc is
	/// called for this mesh only when no split happens.
	/// </summary>
	public FBX_Mesh (	FbxWrapper.Mesh fmesh, vimexp.Guid FakeId,
						List<vimexp.Guid> mat_guids,
						bool render_appearance,
						Action<FBX_Mesh, Mat_Linker> createObjectFunc) : base()
	{
		var ml = new Mat_Linker();
		var materialIds = fmesh.MaterialIDs;

		

		var verts = fmesh.Vertices;
		int numPoints = verts.Length;
		var splitIsPossible = true;
		// Over 1,000,000 points turns on timing, progress logging and the memory-mapped UV path.
		var isHugeMesh = numPoints > 1000000;;
		using (
		isHugeMesh ? new vbr.LogStopwatch ("process huge mesh") : null) {
			var pols = fmesh.Polygons;
			if (isHugeMesh) Log.Write ("getting indices...");
			// With no polygons and a vertex count divisible by 3, the vertices are read as a plain
			// triangle list. For example, 9 vertices give indices 0..8 and one surface of 3 faces
			// that uses FakeId.
			if (pols.Length == 0 && (verts.Length % 3 == 0)) {
				// мб она нарисована через Metash, меташей не анализирую
				this.Indexes.Capacity = verts.Length;
				for (var i = 0; i < verts.Length; i++)
					this.Indexes.Add((UInt32)i);
				ml.data.materials.Add(FakeId);
				var surfDef = new vimexp.SurfaceDef ();
				surfDef.first_face = 0;
				surfDef.face_count = Indexes.Count / 3;
				data.surfaces.Add (surfDef);
			}else{
				var idx_count = 0;
				foreach(var pg in pols) idx_count += pg.Indices.Length;
				// Splitting counts polygons as triangles, so it is allowed only when every polygon
				// has exactly 3 indices.
				if(pols.Length*3 != idx_count){
					Log.Write("ACHTUNG!!! pols.Length * 3 != num_indices. Splitting disabled");
					splitIsPossible = false;
				}
				var splitNum = 256000;
				// Splits when there are more than 768,000 indices, that is, more than 256,000
				// triangles.
				if(splitIsPossible  && idx_count > splitNum*3){ // need to split shit
					var fullMeshPolysNum = pols.Length;
					var numPassedPolys = 0;
					var numPolysInSubmesh = splitNum;
					// This count is used only in messages. With 600,000 polygons it reports 2, but
					// the loop builds 3 submeshes of 256,000, 256,000 and 88,000.
					var numSubmeshes = fullMeshPolysNum / splitNum;
					Log.Write($"spliting mesh to {numSubmeshes} parts...");
					bool displayProgress = false;
					var progressDisplayDelay = 30000;
					var stopwatch = Stopwatch.StartNew();
					long first_ms = stopwatch.ElapsedMilliseconds;
					var prev_ms = first_ms;
					while(true) {
						var subMesh = new FBX_Mesh();
						var subMl = new Mat_Linker();
						subMesh.CreateSplittedMesh(this, fmesh, verts, pols, numPassedPolys, numPolysInSubmesh, subMl, FakeId, mat_guids, render_appearance);
						createObjectFunc(subMesh, subMl);
						numPassedPolys += numPolysInSubmesh;
						if(fullMeshPolysNum == numPassedPolys) break;
						var restNumPolys = fullMeshPolysNum - numPassedPolys;
						if(restNumPolys < numPolysInSubmesh) numPolysInSubmesh = restNumPolys;

						// Progress appears only after 30 s, then at most every 500 ms;
						// cancellation is checked only at those updates.
						if(!displayProgress) {
							if(stopwatch.ElapsedMilliseconds-first_ms > progressDisplayDelay) {
								displayProgress = true;
							}
						}else{
							if(stopwatch.ElapsedMilliseconds - prev_ms > 500) {
								prev_ms = stopwatch.ElapsedMilliseconds;
								vizFBX_Loader.pb.SetInfo($"splitting mesh : {numPassedPolys/splitNum} of {numSubmeshes}");
								if(vizFBX_Loader.pb.isCanceled) break;
							}
						}
					}
					// Every submesh has already been passed to createObjectFunc, so the parent
					// mesh keeps no positions, UVs or guid.
					return; // now we are done
				}


				this.Indexes.Capacity = idx_count;
				for(var pol_idx = 0; pol_idx<pols.Length; pol_idx++) {
					Polygon pol = pols[pol_idx];
					var matIdx = fmesh.GetMaterialId(pol_idx);
					// Clamps the index into [0, Count-1]. With no materials this gives -1, but it
					// is never used as an index: the Count == 0 checks pick FakeId or merge first.
					matIdx = matIdx<0 ? 0 : matIdx > mat_guids.Count-1 ? mat_guids.Count-1 : matIdx;
					if(pol_idx == 0) {
						CreateNewSurface(matIdx, mat_guids, FakeId, ml, pol);
					}else{
						// Only a change from the previous polygon's material starts a surface, so
						// a material that comes back after another one gets a second surface.
						if(mat_guids.Count == 0 || mat_guids[matIdx] == ml.data.materials.Last()) {
							MergeNewSurface(pol);
						}else{
							CreateNewSurface(matIdx, mat_guids, FakeId, ml, pol);
						}

					}
				}
			}
			if (isHugeMesh) Log.Write ($"getting {numPoints} verts...");
			// Adds points only until numPoints is reached.
			base.GrowPositions(numPoints);
			foreach (var v in verts) {
				base.AddPoint (v.X, v.Y,
				              v.Z, true);
				if (base.NumPoints == numPoints)
					break;
			}
			if (render_appearance) {
				if (isHugeMesh) Log.Write ($"getting texCoords...");
				// Called with no target buffers, so it returns only the number of texture
				// coordinates.
				var num_tc = fmesh.GetTexCoords(null, null, 0, -1);

				Action getUvs = ()=>{
					// The capacity is num_tc*2, so it must fit in an int.
					if(num_tc > int.MaxValue/2) {
						Log.Write("num tc more than int.MaxValue/2");
						throw new ArgumentException("num tc more than int.MaxValue/2");
					}
					UV0.Capacity = (int)num_tc*2;
					fmesh.GetTexCoords(UV0, null, 0, -1);
				};


				// UVs stay in memory unless the mesh is huge and the fileMode log flag is off.
				if(!isHugeMesh || vbr.GlobalConfig.HasLogFlags(vbr.GlobalConfig.LogFlag.fileMode)) {
					getUvs();
				}else { //  huge mesh. wtf!!!
					Log.Write($"use memory map");
					try {
						var storage = new MMF_Storage();
						storage.offset = 0;
						// 4 bytes per float, two floats per coordinate.
						storage.length = 4 * num_tc * 2;
						storage.num = (int)num_tc * 2;
						storage.filePath = Path.GetTempFileName();


						using(MemoryMappedFile mmf = MemoryMappedFile.CreateFromFile(storage.filePath, FileMode.Open, storage.MapName, storage.length)) {
							using (MemoryMappedViewAccessor accessor = mmf.CreateViewAccessor(storage.offset, storage.length)) {
								fmesh.GetTexCoords(null, accessor, 0, -1);
								if(isHugeMesh) Log.Write($"flushing mmap file...");
								accessor.Flush();
							}
						}
						// The temporary file stays on disk until MMF_Storage.WriteData copies it
						// and deletes it. Any failure above falls back to filling UVs in memory.
						this.uvStorage = storage;
					}catch (Exception e) { Log.WriteError("createing uvStorage",e); Log.Write("try to fill uv in memory.."); getUvs(); }
				}
			}

			base.CheckFarMesh (true);
			if (isHugeMesh) Log.Write ($"compute guid...");
			// Runs after positions and UVs are filled.
			base.CalculateGuid (0);
		}
		createObjectFunc(this, ml);
	}


	/// <summary>
	/// Fills this submesh from polygons [startPol, startPol+numPolys) with the same surface
	/// grouping as the main constructor. Each polygon corner's position is appended, then texture
	/// coordinates for the same range are fetched. The bounding box and guid are computed
	/// afterwards.
	/// </summary>
	void CreateSplittedMesh(FBX_Mesh baseMesh, FbxWrapper.Mesh fmesh, FbxWrapper.Vector3[] verts, Polygon[] pols, int startPol, int numPolys, Mat_Linker ml, vimexp.Guid FakeId, List<vimexp.Guid> mat_guids, bool render_appearance ){
		Indexes.Capacity = numPolys*3;

		var endPol = startPol + numPolys;
		for(var pol_idx =startPol; pol_idx < endPol; pol_idx++) { 
			Polygon pol = pols[pol_idx];
			var matIdx = fmesh.GetMaterialId(pol_idx);
			matIdx = matIdx<0 ? 0 : matIdx > mat_guids.Count-1 ? mat_guids.Count-1 : matIdx;
			if(pol_idx == startPol) {
				CreateNewSurface(matIdx, mat_guids, FakeId, ml, pol);
			}else{
				if(mat_guids.Count == 0 || mat_guids[matIdx] == ml.data.materials.Last()) {
					MergeNewSurface(pol);
				}else{
					CreateNewSurface(matIdx, mat_guids, FakeId, ml, pol);
				}
			}
			foreach(var idx in pol.Indices) {
				var p = verts[idx];
				base.AddPoint(p.X, p.Y, p.Z, false);
			}
		}

		if(render_appearance){
			fmesh.GetTexCoords(this.UV0, null, startPol, endPol);
		}
		
		base.optimizePositions();
		base.CheckFarMesh(true);
		base.ResetBBox();
		base.CalculateGuid(0);
	}

	/// <summary>
	/// first_face is the triangle count so far. For example, with 30 indices already stored,
	/// first_face is 10, and appending one triangle gives face_count 1.
	/// </summary>
	public void CreateNewSurface(int matIdx, List<vimexp.Guid> mat_guids, vimexp.Guid FakeId, Mat_Linker ml, Polygon polygon ) {
		if(mat_guids.Count > 0)
			ml.data.materials.Add(mat_guids[matIdx]);
		else
			ml.data.materials.Add(FakeId);

		var surfDef = new vimexp.SurfaceDef();
		surfDef.first_face = Indexes.Count / 3;
		foreach(var idx in polygon.Indices) {
			Indexes.Add((UInt32)idx);
		}
		surfDef.face_count = Indexes.Count / 3 - surfDef.first_face;
		
		data.surfaces.Add(surfDef);

	}

	/// <summary>
	/// Extends the last surface by recomputing its face_count from the total index count.
	/// </summary>
	public void MergeNewSurface( Polygon polygon ) {
		foreach(var idx in polygon.Indices) {
			Indexes.Add((UInt32)idx);
		}
		data.surfaces.Last().face_count = Indexes.Count/3 - data.surfaces.Last().first_face;
	}
}

}
