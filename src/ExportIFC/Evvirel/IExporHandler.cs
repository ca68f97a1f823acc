/*
 * Contracts for IFC export. IExporHandler adds Clear to IExporter. IObjectFactory builds a scaled
 * Xbim building element proxy from a MeshObject for IFC2x3 or IFC4. ISCModel<T> is a scene built
 * from a site, levels, objects, groups and meshes, with face sets kept per Guid.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using vimed;

namespace Evvirel
{
	interface IExporHandler : IExporter
	{
		void Clear();
	}

	interface IObjectFactory
	{
		Xbim.Ifc2x3.ProductExtension.IfcBuildingElementProxy Generate2x3(MeshObject obj, ISCModel<TriangulatedFaceSet2x3> scene, double scale);
		Xbim.Ifc4.SharedBldgElements.IfcBuildingElementProxy Generate4(MeshObject obj, ISCModel<TriangulatedFaceSet> scene, double scale);
	}

	interface ISCModel<T>
	{
		void Clear();
		void CreateSite(vim.Transform_d trans);
		void CreateObject(MeshObject obj);
		void GroupBigin(vim.ObjectDescripData gr_props);
		void GroupEnd();
		void AddMeshToModel(vimed.MeshData mesh);
		void CreateLevels(Dictionary<int, vimexp.Level> levels);
		Dictionary<Guid, T> m_tfs { get;}
		iProps m_iprops { get; set; }
	}
}
