/*
 * Exports a Revit 3D view into a scene through Revit's custom-export callbacks, which arrive in
 * nesting order: Start, then OnViewBegin, then per element OnElementBegin, nested instance, link,
 * material, polymesh, light and RPC calls and OnElementEnd, and last OnViewEnd and Finish.
 * DocStack holds the current document and scene, and TransformStack holds the position being
 * built; each position carries a MeshData that OnPolymesh fills and the matching end callback
 * closes into a mesh object. OnMaterial must run before the OnPolymesh calls it governs, since it
 * sets the material ids those meshes use. A static progress bar reports progress and carries the
 * cancel flag. Handlers that call checkIOException mark the bar canceled and rethrow an
 * IOException, and other errors are logged.
 */
#define TRACE
using System;
using System.Linq;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;

using Autodesk.Revit.DB;

using vim;
using vimexp;
using amazon.lib;
using static ralveto.Utils;

using Guid = vimexp.Guid;

namespace Evvirel
{
	public class Export: IExportContext, IDisposable
	{
		public Export(vimexp.Project project, Document doc, ICollection<ElementId> selection, ExportArgs exportArgs, ProgressBar progress_bar)
		{
			if (exportArgs == null)
				throw new ArgumentNullException("exportArgs");

			m_export_args = exportArgs;
			m_progress_bar = progress_bar;
			// The 3D scene's share of the progress bar: with model3d and sheets both on it is 0.6,
			// leaving room for sheet export; with model3d alone it is 1; with model3d off it is 0,
			// so element steps never move the bar.
			sceneProgressScale = exportArgs.export_params.model3d ? (exportArgs.export_params.sheets ? DEFAULT_SCENE_PROGRESS_SCALE : 1f) : 0f;

			sw = Stopwatch.StartNew();

			m_base_doc = doc;
			m_selection = new HashSet<ElementId>(selection);
			m_project = project;

			// These dictionaries are static, so each export replaces them, and overrides from an
			// earlier export cannot carry over.
			ColorOverrides.MaterialOverrides = new Dictionary<Document, Dictionary<MaterialDesc, ICollection<ElementId>>>();
			ColorOverrides.MatCatOverrides = new Dictionary<ElementId, MaterialDesc>();
			ColorOverrides.m_transparency_override = new Dictionary<ElementId, double>();

			Utils.ReinitUnits();
		}

		/// <summary>
		/// Stays null until Finish has closed the DocStack.
		/// </summary>
		public ResultInfo Result => res;

#region Progress bar functions

		/// <summary>
		/// Static, so other code can call it without an instance; it returns the bar's cancel flag
		/// after setting the message, or false when there is no bar.
		/// </summary>
		internal static bool SetProgress(string msg)
		{
			if (m_progress_bar != null)
			{
				m_progress_bar.SetInfo(msg);
				return m_progress_bar.isCanceled;
			}
			else
			{
				return false;
			}
		}

		internal static string GetProgressMsg()
		{
			if (m_progress_bar != null)
				return m_progress_bar.GetInfo();
			return string.Empty;
		}
		#endregion

		#region Utils
		/// <summary>
		/// Proxies the mesh of whatever position is on top of TransformStack, so its value changes
		/// with every push and pop.
		/// </summary>
		private MeshComponent m_mesh
		{
			get { return TransformStack.GetCurrentPosition().meshData.mesh; }
			set { TransformStack.GetCurrentPosition().meshData.mesh = value; }
		}

		private List<MaterialLinker> m_matLinkers
		{
			get { return TransformStack.GetCurrentPosition().meshData.matLinkers; }
			set { TransformStack.GetCurrentPosition().meshData.matLinkers = value; }
		}



		/// <summary>
		/// Only an IOException is rethrown: it is stored in io_exc and the export is marked
		/// canceled so Revit stops. Any other exception returns here silently, and the caller goes
		/// on to log it and skip.
		/// </summary>
		private void checkIOException(Exception e) 
		{
			if (e is System.IO.IOException)
			{
				io_exc = e as System.IO.IOException;
				if (m_progress_bar != null) m_progress_bar.isCanceled = true;
				throw e;
			}
		}

		/// <summary>
		/// Static, so the last IOException can still be read after the export object is gone.
		/// </summary>
		internal static System.IO.IOException io_exc;


		private ResultInfo res;

		/// <summary>
		/// Scene export start
		/// </summary>
		/// <returns></returns>
		public bool Start()
		{
			// Clears the temporary texture folder before any texture of this export is written;
			// returning true lets the export go ahead.
			Utils.RemoveTemTextureFolder();

			m_progress_bar.Begin("Export 3D scene started...");
			return true;
		}
		/// <summary>
		/// Scene export finish
		/// </summary>
		public void Finish()
		{
			printNumMeshes();

			// Grids hang under the scene's root object, so a scene whose only content is linked
			// children and grids needs a placeholder mesh object as a parent.
			if (m_export_args.export_params.grids && DocStack.CurrentScene != null && DocStack.CurrentScene.m_meshes.Count == 0 && DocStack.CurrentScene.hasChilds() && DocStack.CurrentScene.HasGrids)
			{
				//create fake object so children will have correct parents
				Log.Write("grids exists, but no scene content, creating fake obj");
				Utils.CreateFakeObject();
			}
			// Passing the cancel flag lets Close know whether it is finishing a full or an aborted
			// export.
			res = DocStack.Close(m_progress_bar.isCanceled);
			if (!res.IsSucceeded)
			{
				Log.WriteError(string.Format("DocStack.Close {0}", res));
			}

			Trace.WriteLine(string.Format("\nScene export finished: {0}", DateTime.Now.ToString("F", m_culture)));

			Log.Write("instances : {0} / {1}", eq_instances, "n/a");
		}

		/// <summary>
		/// Test cancellation
		/// </summary>
		/// <returns></returns>
		public bool IsCanceled()
		{
			return m_progress_bar.isCanceled;
		}


		#endregion
		public RenderNodeAction OnViewBegin(ViewNode node)
		{
			// Kept for room export, which OnLinkBegin also runs for each linked document.
			m_viewId = node.ViewId;

			DocStack.Init(m_project, m_base_doc, m_export_args, node.ViewId);
			Utils.SearchingAddititonalTexturePaths();

			// Root push with the identity transform; OnViewEnd pops it.
			DocStack.Push_WithHierarchyCreating(DocStack.GetCurrent(), Transform.Identity);

			try
			{
				ColorOverrides.CalculateOverrides(node.ViewId);
			}
			catch (Exception ex)
			{
				Log.Write("CalculateOverrides ", ex);
			}

			// Progress total: with no selection it is the view's host elements plus the
			// model-category instance elements of each distinct linked document, for example 500 +
			// 300 = 800; with a selection it is the selection's size.
			if (m_selection.Count == 0)
			{
				int linked_elems = 0;
				HashSet<string> docs = new HashSet<string>();

				Utils.traverseDocs(DocStack.GetCurrent(), (doc) =>
				{
					if (doc != DocStack.GetCurrent())
					{
						try
						{
							var id = Utils.GetDocId(doc);
							// A document linked twice has the same id, so its elements are counted
							// only once.
							if (docs.Contains(id))
								return true;

							docs.Add(id);

							using (var collector = new FilteredElementCollector(doc)
								.WhereElementIsNotElementType()
								.WhereElementIsViewIndependent())
							{
								collector
									.Where(el => el.Category != null && el.Category.CategoryType == CategoryType.Model);
								linked_elems += collector
									.Count(el => el.Category != null && el.Category.CategoryType == CategoryType.Model);
							}
						}
						catch (Exception ex)
						{
							Log.WriteError("OnViewBegin.traverseDocs", ex);
						}
					}
					return true;
				});

				using (FilteredElementCollector collector = new FilteredElementCollector(DocStack.GetCurrent(), node.ViewId))
				{
					m_progress_bar.m_elements_count = collector.ToElements().Count;
				}
				m_progress_bar.m_elements_count += linked_elems;
			}
			else
			{
				// OnElementBegin skips every element outside the selection, so only selected
				// elements advance the bar.
				m_progress_bar.m_elements_count = m_selection.Count;
			}

			//export rooms
			if (m_export_args.export_params.rooms)
			{
				// These host-document exports run here, and OnLinkBegin repeats them once for each
				// linked scene.
				ROOMS.ExportRoomsFromCurrentDocument(m_viewId);
			}

			//export point cloud
			if (m_export_args.export_params.point_cloud)
			{
				PointCloudUtils.Process(DocStack.GetCurrent(), null);
			}

			return RenderNodeAction.Proceed;
		}

		///
		/// <summary>
		/// Export ends
		/// </summary>
		/// <param name="elementId"></param>
		public void OnViewEnd(ElementId elementId)
		{
			try
			{
				//export grids
				if (m_export_args.export_params.grids)
				{
					m_progress_bar.Step(-1, "Export grids");
					GRIDS.GridsExport();
				}

				if (m_export_args.export_params.levels)
				{
					m_progress_bar.Step(-1, "Export levels");
					Levels.ExportLevels();
				}

				if (m_export_args.export_params.phases)
				{
					m_progress_bar.Step(-1, "Export phases");
					Phases.ExportPhases();
				}

				m_progress_bar.Step(-1, "");

				// Matches the push in OnViewBegin; it is skipped if one of the exports above
				// throws.
				DocStack.Pop_WithHierarchyCreating();
			}
			catch (Exception ex)
			{
				Log.WriteError("OnViewEnd ", ex);
			}
		}

		/// <summary>
		/// Per-element state kept on elemStack between OnElementBegin and OnElementEnd.
		/// noMeshInstanceId and instanceTransform are set by OnInstanceEnd when the element has no
		/// mesh of its own, and proceeded marks that a position was pushed.
		/// </summary>
		internal class ElementInfo
		{
			internal ElementId noMeshInstanceId;
			internal Transform instanceTransform;
			internal bool proceeded;
			internal bool revitLinkInstance;
		}
		/// <summary>
		/// One entry per OnElementBegin, popped by OnElementEnd, so nested calls each see their own
		/// element; OnInstanceEnd reads the top entry.
		/// </summary>
		private Stack<ElementInfo> elemStack = new Stack<ElementInfo>();

		[Flags]
		enum LogFlags
		{
			None		= 0,
			Elems		= 1 << 0,
			Inst		= 1 << 1,
			Polymesh	= 1 << 2,
			Light		= 1 << 3,
			All			= -1
		}
		/// <summary>
		/// Zero-initialised to None, so the logging branches it guards stay off unless it is set.
		/// </summary>
		private LogFlags logFlags;

		/// <summary>
		/// Counts repeat instances of a symbol, but only while instance logging is on.
		/// </summary>
		private int eq_instances;

		/// <summary>
		/// True for elements in either of two fixed category ids; those elements are skipped whole.
		/// </summary>
		private bool skipElement(Element element)
		{
			return (element.Category != null && (element.Category.Id.IntegerValue == -2000500 || element.Category.Id.IntegerValue == -2000192));
		}

		public RenderNodeAction OnElementBegin(ElementId elementId)
		{
			try
			{
				ElementInfo einfo = new ElementInfo();
				// Pushed before any early return so each OnElementEnd pop has a matching entry;
				// proceeded stays false on skip paths, so OnElementEnd does nothing for them.
				elemStack.Push(einfo);

				if (!SelectionTest(elementId))//selection test
				{
					return RenderNodeAction.Skip;
				}

				if (m_progress_bar.isCanceled) { return RenderNodeAction.Skip; }

				Element element = DocStack.GetCurrent().GetElement(elementId);
				// A link instance pushes no position and is not marked proceeded; its content
				// comes through OnLinkBegin and OnLinkEnd.
				if (element is RevitLinkInstance)
				{
					RevitLinkInstance link = element as RevitLinkInstance;
					einfo.revitLinkInstance = true;
			
					Log.Write("OnElementBegin : RevitLinkInstance '{0}:{1}'", Utils.GetLinkInstanceFileName(link), Utils.GetLinkInstanceNum(link));

					return RenderNodeAction.Proceed;
				}

				Scene scene = DocStack.CurrentScene;
				scene.m_current_elementId = elementId;
				// Reset for each element; OnPolymesh adds surfaces only while it is false.
				m_isInstanceExist = false;

				if (element != null)
				{
					if (this.skipElement(element))
					{
						return RenderNodeAction.Skip;
					}

					if ((logFlags & LogFlags.Elems) != 0)
					{
						Log.Write("OnElementBegin '{0}'[{1}]", element.Name, elementId);
						Log.PushIndent(2);
					}

					// Counted before the category check, so elements skipped below still advance
					// the bar. Example: scale 0.6 and element 50 of 200 gives 0.6 * 50 / 200 =
					// 0.15.
					m_progress_bar.m_current_element++;
					if (m_progress_bar.m_elements_count != 0)
					{
						m_progress_bar.isCanceled = m_progress_bar.Step(sceneProgressScale * m_progress_bar.m_current_element / m_progress_bar.m_elements_count, string.Format("{0}", element.Name));
					}

					if (element.Category != null)
						scene.m_current_categoryId = element.Category.Id;
					else
					{
						scene.m_current_categoryId = ElementId.InvalidElementId;
						Log.Write("OnElementBegin element.Category == null [{0}]", elementId);
						return RenderNodeAction.Skip;
					}

					// The type property record parents the element's own record.
					scene.m_prop_type = PropComponent.Create(element.GetTypeId(), element.Category, DocStack.Get_ProjectProps(), "TypeElement");
					scene.Add(scene.m_prop_type);
				}
				else
				{
					if ((logFlags & LogFlags.Elems) != 0)
						Log.Write("OnElementBegin element is null [{0}]", elementId);
				}

				// With a null element, m_prop_type is still null from the last OnElementEnd, so
				// the element record hangs off the project properties.
				scene.m_prop_element = PropComponent.Create(elementId, null, ((scene.m_prop_type == null) ? DocStack.Get_ProjectProps() : scene.m_prop_type), "Element");

				scene.Add(scene.m_prop_element);

				// This position gathers the element's meshes; finishElement pops it. An element
				// with id 345 gets authoring id "345".
				PositionComponent m_PositionComponent = TransformStack.PushPositionIdentity();
				m_PositionComponent.data_prop_id = scene.m_prop_element.Id;
				m_PositionComponent.data_authoring_tool_id = elementId.IntegerValue.ToString();

				einfo.proceeded = true;
			}
			catch (Exception ex)
			{
				Log.WriteError("OnElementBegin ", ex);
				this.checkIOException(ex);
				return RenderNodeAction.Skip;
			}

			return RenderNodeAction.Proceed;
		}

		/// <summary>
		/// Pops the element's position and turns its mesh into a scene object. A meshData passed in
		/// from an instance check is used as is, with no Close and no clearing; otherwise the
		/// position's own mesh is closed and then detached. Returns whether a mesh was kept.
		/// </summary>
		private bool finishElement(ElementId elementId, MeshData meshData = null)
		{
			bool meshExists = false;
			Scene scene = DocStack.CurrentScene;

			var pos = TransformStack.PopPosition();
			bool userMesh = meshData != null;
			if (meshData == null)
				meshData = pos.meshData;
			if (meshData.mesh != null)
			{
				// Close honors the global instance-check setting and returns false when nothing
				// usable was gathered.
				if (userMesh || meshData.mesh.Close(ralveto.Utils.GlobalConfig.IsRevitCheckInstances()))
				{
					meshExists = true;

					if (meshData.mesh.use_analytic)
					{
						pos.UpdatedByAnalyticTransform(meshData.mesh.analytic_transform);
					}

					scene.Add(meshData.matLinkers);

					var objDesc = new MeshObjectDesc(meshData, scene.m_prop_type.Id);

					// The object is added and linked only when the bounding-box point is accepted.
					if (scene.AddBBoxPoint(meshData.mesh, pos))
					{
						pos.UpdateByOffset(meshData.mesh.vOffset);
						scene.Add(objDesc);
						pos.data_model_id = objDesc.Id;
					}
				}

				if (!userMesh)
				{
					meshData.mesh = null;
					meshData.matLinkers = null;
				}
			}

			// When lights were collected and a mesh is still attached, a material-less object
			// gives the position its model id.
			if (scene.m_current_light.Count > 0)
			{
				if (meshData.mesh != null)
				{
					var objDesc = new MeshObjectDesc(null, scene.m_prop_type.Id);
					if (scene.AddBBoxPoint(meshData.mesh, pos))
					{
						pos.UpdateByOffset(meshData.mesh.vOffset);
						scene.Add(objDesc);
						pos.data_model_id = objDesc.Id;
					}
				}
				else
				{
					Log.Write("mesh is null for light");
				}
			}

			// The position is always recorded, even with no mesh, so the hierarchy keeps the
			// element.
			scene.Add(pos, ExportUtils.GetExportId(DocStack.GetCurrent(), elementId));
			return meshExists;
		}

		public void OnElementEnd(ElementId elementId)
		{
			var hasMesh = false;
			try
			{
				ElementInfo einfo = elemStack.Pop();

				// Skipped elements return here, but the finally block still clears the per-element
				// properties.
				if (!einfo.proceeded)
					return;

				Scene scene = DocStack.CurrentScene;

				// May return the mesh data of an instance recorded in einfo; finishElement then
				// uses it in place of the position's own mesh.
				MeshData meshData = scene.checkInstanceMesh(TransformStack.GetCurrentPosition(), einfo, elementId);

				hasMesh = finishElement(elementId, meshData);
			}
			catch (Exception ex)
			{
				Log.WriteError("OnElementEnd ", ex);
				this.checkIOException(ex);
			}
			finally
			{
				Scene scene = DocStack.CurrentScene;
				// Cleared so the next element, and any null element, never inherits these records.
				scene.m_prop_element = null;
				scene.m_prop_type = null;

				if ((logFlags & LogFlags.Elems) != 0)
				{
					String strName = DocStack.GetCurrent().GetElement(elementId).Name;
					if (strName != null)
					{
						Log.PopIndent();
						Log.Write("OnElementEnd   '{0}'[{1}] {2}", strName, elementId, hasMesh ? "Mesh" : "");
					}
				}
			}
		}



		public RenderNodeAction OnInstanceBegin(InstanceNode node)
		{
			try
			{
				ElementId instanceId = node.GetSymbolId();

				if ((logFlags & LogFlags.Inst) != 0)
				{
					Log.Write("OnInstanceBegin {0}", instanceId);
					Log.PushIndent(2);
				}

				Scene scene = DocStack.CurrentScene;


				// scene.instances caches one object per symbol id; a repeat is only counted here
				// and is resolved in OnInstanceEnd.
				if (scene.instances.ContainsKey(instanceId.IntegerValue))
				{
					if ((logFlags & LogFlags.Inst) != 0)
						Log.Write("already processed ({0})", ++eq_instances);
				}

				// With an invalid symbol id the instance shares the element's property record.
				PropComponent prop_instance = ElementId.InvalidElementId == instanceId ? scene.m_prop_element : PropComponent.Create(instanceId, null, scene.m_prop_element, "Instance");
				scene.Add(prop_instance);

				var pos = TransformStack.PushTransform(node.GetTransform(), "instance");

				pos.data_prop_id = prop_instance.Id;
				pos.meshData.props = prop_instance;

				// A family symbol's position carries no authoring id.
				if (DocStack.GetCurrent().GetElement(instanceId) is FamilySymbol)
				{
					pos.data_authoring_tool_id = string.Empty;
				}
				else
				{
					pos.data_authoring_tool_id = prop_instance.authoring_tool_id;
				}

				scene.m_prop_instance = prop_instance;
			}
			catch (Exception ex)
			{
				this.checkIOException(ex);
				Log.WriteError("OnInstanceBegin ", ex);
				return RenderNodeAction.Skip;
			}

			return RenderNodeAction.Proceed;
		}

		public void OnInstanceEnd(InstanceNode node)
		{
			bool meshExists = false;
			try
			{
				ElementId instanceId = node.GetSymbolId();

				Scene scene = DocStack.CurrentScene;

				// After this pop, m_mesh refers to the enclosing element's position.
				PositionComponent position = TransformStack.PopTransform();

				Guid meshId = Guid.Empty;
				PropComponent prop_instance = position.meshData.props;
				// The enclosing element has no mesh of its own, so the instance is recorded on its
				// ElementInfo for checkInstanceMesh in OnElementEnd.
				if (m_mesh == null)
				{
					var einfo = elemStack.Peek();
					einfo.noMeshInstanceId = instanceId;
					einfo.instanceTransform = node.GetTransform();
				}

				MeshObjectDesc desc = null;
				// First sighting of a symbol: reuse a mesh id from m_instances or close the
				// gathered mesh, add the object and cache it. Later sightings take the else
				// branch.
				if (!scene.instances.TryGetValue(instanceId.IntegerValue, out desc))
				{
					if (scene.m_prop_instance == null)
					{
						scene.m_prop_instance = ElementId.InvalidElementId == instanceId ? scene.m_prop_element : PropComponent.Create(instanceId, null, scene.m_prop_element, "InstanceEnd");
					}
					// Only a closed mesh gives an id; an empty id means no mesh object is made.
					if (!scene.m_instances.TryGetValue(instanceId.IntegerValue, out meshId) && position.meshData.mesh != null)
					{
						//wire boxes maybe null
						if (position.meshData.mesh.Close())
						{
							meshId = position.meshData.mesh.Id;
						}


						if (position.meshData.mesh.use_analytic)
						{
							position.UpdatedByAnalyticTransform(position.meshData.mesh.analytic_transform);
						}
					}

					if (!meshId.IsEmpty())
					{
						scene.Add(position.meshData.matLinkers);//view:material_ids

						// instance does not exist yet add it to the Dictionary as well as to Document by MeshObjDesc
						desc = new MeshObjectDesc(meshId, position.meshData.matLinkers, scene.m_prop_type.Id, position.meshData.mesh.analytic_transform);
						if (scene.AddBBoxPoint(position.meshData.mesh, position))
						{
							position.UpdateByOffset(position.meshData.mesh.vOffset);
							scene.Add(desc);
							position.data_model_id = desc.Id;
						}
					}

					// object desc is null in case the instance does not have any valid mesh
					if (desc != null)
					{
						scene.instances.Add(instanceId.IntegerValue, desc);
					}

					// Lights get their own object with no mesh, so a null mesh is passed for the
					// bounding box.
					if (scene.m_current_light.Count > 0)
					{
						desc = MeshObjectDesc.CreateLightDesc(scene.m_prop_type.Id, scene.m_current_light);
						if (scene.AddBBoxPoint((MeshComponent)null, position))
						{
							scene.Add(desc);
							position.data_model_id = desc.Id;
						}
					}
				}
				else
				{
					// A repeat instance with its own mesh builds a new object from the new
					// material links, falling back to the cached mesh id.
					if (desc != null && position.meshData.mesh != null)
					{
						desc.UpdateTransformByAnalitic(position);

						if (position.meshData.matLinkers != null)
						{
							scene.Add(position.meshData.matLinkers);

							//wire boxes maybe null
							if (position.meshData.mesh != null)
							{
								if (position.meshData.mesh.Close())
								{
									meshId = position.meshData.mesh.Id;
								}

								if (position.meshData.mesh.use_analytic)
								{
									position.UpdatedByAnalyticTransform(position.meshData.mesh.analytic_transform);
								}
							}
							else
							{
								meshId = desc.data.mesh_id;
							}

							desc = new MeshObjectDesc(meshId, position.meshData.matLinkers, scene.m_prop_type.Id, position.meshData.mesh.analytic_transform);
							//view:material_ids
							scene.Add(desc);
						}

						if (scene.AddBBoxPoint(position.meshData.mesh, position))
						{
							position.data_model_id = desc.Id;
						}
					}

					if (scene.m_current_light.Count > 0)
					{
						desc = MeshObjectDesc.CreateLightDesc(scene.m_prop_type.Id, scene.m_current_light);
						if (scene.AddBBoxPoint((MeshComponent)null, position))
						{
							scene.Add(desc);
							position.data_model_id = desc.Id;
						}
					}
				}

				// The export id is used only when the instance has a valid symbol and an authoring
				// id; otherwise an empty guid is passed.
				var guid = (prop_instance != null && instanceId != ElementId.InvalidElementId && !String.IsNullOrEmpty(prop_instance.authoring_tool_id)) ? ExportUtils.GetExportId(DocStack.GetCurrent(), instanceId) : System.Guid.Empty;
				scene.Add(position, guid);

				// Detached after recording so the popped position no longer holds mesh, links or
				// properties.
				meshExists = position.meshData.mesh != null;
				position.meshData.mesh = null;
				position.meshData.matLinkers = null;
				position.meshData.props = null;

				scene.m_prop_instance = null;
			}
			catch (Exception ex)
			{
				Log.WriteError("OnInstanceEnd ", ex);
				this.checkIOException(ex);
			}
			finally
			{
				if ((logFlags & LogFlags.Inst) != 0)
				{
					Log.PopIndent();
					Log.Write("OnInstanceEnd   {0} {1}", node.GetSymbolId(), meshExists ? "mesh" : "");
				}
			}
		}

		public void OnLight(LightNode node)
		{
			try
			{
				Light_Component light = new Light_Component(node);
				// Collected lights make finishElement and OnInstanceEnd add light objects for the
				// current node.
				DocStack.CurrentScene.m_current_light.Add(light);
				DocStack.CurrentScene.Add(light);//never add to dictionary, cause we dont have BBox (and dont need one)

				if ((logFlags & LogFlags.Light) != 0)
				{
					Log.Write("OnLight   {0}", node.NodeName);
				}
			}
			catch (Exception ex)
			{
				Log.WriteError("OnLight ", ex);
			}
		}

		/// <summary>
		/// Remembers the document and transform of a link whose scene already existed, so OnLinkEnd
		/// can spot the matching end and not pop.
		/// </summary>
		KeyValuePair<Document, Transform> curSkipLink;

		public RenderNodeAction OnLinkBegin(LinkNode node)
		{
			try
			{
				// A false return means the linked scene already exists; nothing is pushed, so the
				// link is skipped.
				if (!DocStack.Push_WithHierarchyCreating(node.GetDocument(), node.GetTransform()))
				{
					curSkipLink = new KeyValuePair<Document, Transform>(node.GetDocument(), node.GetTransform());
					Log.Write("OnLinkBegin : skip existing scene [{0}]", Utils.GetDocName(node.GetDocument()));
					return RenderNodeAction.Skip;
				}

				// linkBegined makes the one-off document exports run once for each linked scene,
				// however many times the link appears.
				if (!DocStack.CurrentScene.linkBegined)
				{
					DocStack.CurrentScene.linkBegined = true;

					if (m_export_args.export_params.rooms)
					{
						ROOMS.ExportRoomsFromCurrentDocument(m_viewId);
					}

					if (m_export_args.export_params.phases)
					{
						Phases.ExportPhases();
					}

					if (m_export_args.export_params.levels)
					{
						m_progress_bar.Step(-1, "Export levels");
						Levels.ExportLevels();
					}

					if (m_export_args.export_params.point_cloud)
					{
						PointCloudUtils.Process(DocStack.GetCurrent(), null);
					}
				}


				return RenderNodeAction.Proceed;
			}
			catch (Exception ex)
			{
				Log.WriteError("OnLinkBegin ", ex);
				this.checkIOException(ex);
				return RenderNodeAction.Skip;
			}
		}

		public void OnLinkEnd(LinkNode node)
		{
			try
			{
				// Matched by document name and a near-equal transform; the field is then reset so
				// a later link end pops as usual.
				if(curSkipLink.Key != null && Utils.GetDocName(curSkipLink.Key) == Utils.GetDocName(node.GetDocument()) && node.GetTransform().AlmostEqual(curSkipLink.Value))
				{
					curSkipLink = new KeyValuePair<Document, Transform>();
					return;
				}
				
				DocStack.Pop_WithHierarchyCreating();
			}
			catch (Exception ex)
			{
				Log.WriteError("OnLinkEnd ", ex);
				this.checkIOException(ex);
			}
		}

		/// <summary>
		/// Number of material slots kept for each mesh; OnMaterial and OnPolymesh both index 0 to
		/// phasesCount - 1.
		/// </summary>
		int phasesCount = 1;
		/// <summary>
		/// Filled by OnMaterial; OnPolymesh reads it, and it throws, is caught and logs if no
		/// material came first.
		/// </summary>
		private List<Guid> m_currentMaterialIds = new List<Guid>();

		public void OnMaterial(MaterialNode node)
		{
			try
			{
				// Color overrides apply only when render appearance is off; a found override is
				// added to the scene here.
				MaterialDesc desc = m_export_args.export_params.render_appearance ? null : ColorOverrides.TryFindOverrides(DocStack.GetCurrent());
				if (desc == null)
				{
					desc = new MaterialDesc(node, m_export_args.export_params.render_appearance);
				}
				else
				{
					DocStack.CurrentScene.Add(desc);
				}
				m_currentMaterialIds.Clear();
				for (int i = 0; i < phasesCount; ++i)
				{
					m_currentMaterialIds.Add(desc.Id);
				}
			}
			catch (Exception ex)
			{
				Log.WriteError("OnMaterial ", ex);
				this.checkIOException(ex);
			}
			// These counters run even when the material failed; num_polymeshes0 and num_faces0
			// snapshot the running totals at each material.
			num_mats++;
			num_polymeshes0 = num_polymeshes1;
			num_faces0 = num_faces1;
		}

		private int num_polymeshes;
		private int num_faces;
		private int num_polymeshes1;
		private int num_faces1;
		private int num_polymeshes0;
		private int num_faces0;
		private int num_mats;

		/// <summary>
		/// Prints polymeshes and faces as counted/running pairs, then the material count.
		/// </summary>
		private void printNumMeshes()
		{
			Log.Write("num_polymeshes {0}/{2}, num_faces {1}/{3}, num_mats {4}", num_polymeshes, num_faces, num_polymeshes1, num_faces1, num_mats);
		}

		public void OnPolymesh(PolymeshTopology node)
		{
			num_polymeshes++;
			long milliseconds = DocStack.CurrentScene.stats._sw.ElapsedMilliseconds;
			try
			{
				var pos = TransformStack.GetCurrentPosition();
				// Turns one mesh chunk into its own scene object with fresh material links taken
				// from the current material ids. It is used for an oversized running mesh and as
				// the callback for huge surfaces.
				Action<MeshComponent, MaterialLinker> action = (mesh_, ml) =>
				{
					if (mesh_.Close(ralveto.Utils.GlobalConfig.IsRevitCheckInstances()))
					{
						Scene scene = DocStack.CurrentScene;

						if (mesh_.use_analytic)
						{
							pos.UpdatedByAnalyticTransform(mesh_.analytic_transform);
						}

						var meshData = new MeshData();
						meshData.mesh = mesh_;

						meshData.matLinkers = new List<MaterialLinker>();

						for (int i = 0; i < phasesCount; ++i)
						{
							var matLinker = new MaterialLinker();
							matLinker.data.materials.Add(m_currentMaterialIds[i]);
							meshData.matLinkers.Add(matLinker);
						}

						scene.Add(meshData.matLinkers);

						var objDesc = new MeshObjectDesc(meshData, scene.m_prop_type.Id);

						if (scene.AddBBoxPoint(mesh_, pos))
						{
							pos.UpdateByOffset(mesh_.vOffset);
							scene.Add(objDesc);
							pos.data_model_id = objDesc.Id;
						}
					}
				};
				#region check
				// A ref alias of the field: when it is set to null below, meshComponent turns null
				// too, so a new mesh starts at once.
				ref var meshComponent = ref pos.meshData.mesh;
				if (meshComponent != null)
				{
					// Flushes the running mesh before it grows past 134,217,728 UV entries or
					// 268,435,456 indexes. Example: 134,000,000 UVs plus 50,000 facets * 6 =
					// 134,300,000, over the limit; the 2L keeps that sum in long.
					if (meshComponent.UV0.Count + (node.NumberOfFacets * 2L * 3) > 1024 * 1024 * 128 || meshComponent.Indexes.Count + node.NumberOfFacets * 3 > 1024 * 1024 * 256)
					{
						Log.Write("closing large mesh..");
						action(pos.meshData.mesh, null);

						pos.meshData.mesh = null;
						pos.meshData.matLinkers = null;
					}
				}

				if (meshComponent == null)
				{
					pos.meshData.mesh = meshComponent = new MeshComponent();
					pos.meshData.matLinkers = new List<MaterialLinker>();

					for (int i = 0; i < phasesCount; ++i)
					{
						var matLinker = new MaterialLinker();
						pos.meshData.matLinkers.Add(matLinker);
					}
				}
				#endregion

				// Surfaces over a million points or over the per-mesh face limit are split by
				// ProcessHugeSurface, which passes each chunk to the action; a false return ends
				// the call.
				if (node.NumberOfPoints > 1000000 || node.NumberOfFacets > MeshComponent.maxFacesPerMesh)
				{
					if ((logFlags & LogFlags.Polymesh) != 0)
						Log.Write("OnPolymesh {0} (large surface)", m_isInstanceExist);

					if (!MeshComponent.ProcessHugeSurface(node, m_export_args.export_params.render_appearance, action))
						return;
				}
				else
				{
					// Every polymesh appends the current material id, so the linker lists
					// materials in surface order.
					for (int i = 0; i < phasesCount; ++i)
					{
						pos.meshData.matLinkers[i].data.materials.Add(m_currentMaterialIds[i]);
					}

					if (!m_isInstanceExist)
					{
						if ((logFlags & LogFlags.Polymesh) != 0)
							Log.Write("OnPolymesh {0}", m_isInstanceExist);
						if (!meshComponent.AddSurface(node, m_export_args.export_params.render_appearance))
						{
							return;
						}
					}
				}

				// A decal applies once four decal entries and a texture id are set; its material
				// is appended to each slot, then both are reset.
				if (DocStack.CurrentScene.m_current_decal.Count == 4 && !DocStack.CurrentScene.m_current_decal_textureId.IsEmpty())
				{
					MaterialDesc m_desc = new MaterialDesc(DocStack.CurrentScene.m_current_decal_textureId);
					for (int i = 0; i < phasesCount; ++i)
					{
						m_matLinkers[i].data.materials.Add(m_desc.Id);
					}
					DocStack.CurrentScene.m_current_decal_textureId = Guid.Empty;
					DocStack.CurrentScene.m_current_decal.Clear();
				}
			}
			catch (Exception ex)
			{
				Log.WriteError("OnPolymesh ", ex);
			}
			finally
			{
				// In finally, so early returns and failures still add their time.
				DocStack.CurrentScene.stats.tm_meshes += (DocStack.CurrentScene.stats._sw.ElapsedMilliseconds - milliseconds);
			}
		}

		public RenderNodeAction OnFaceBegin(FaceNode node)
		{
			return RenderNodeAction.Proceed;
		}

		public void OnFaceEnd(FaceNode node)
		{
		}

		public void OnRPC(RPCNode node)
		{
			// A global log flag turns off RPC export.
			if (ralveto.Utils.GlobalConfig.HasLogFlags(ralveto.Utils.GlobalConfig.LogFlag.RPCNoExport))
			{
				return;
			}

			long milliseconds = DocStack.CurrentScene.stats._sw.ElapsedMilliseconds;

			try
			{
				// The second creator runs only when the first returns false.
				if (!Archvision.CreateRPC(node))
				{
					RPC.CreateRPC(node);
				}
			}
			catch (Exception ex)
			{
				Log.WriteError("OnRPC", ex);
				this.checkIOException(ex);
			}

			DocStack.CurrentScene.stats.tm_rpc += (DocStack.CurrentScene.stats._sw.ElapsedMilliseconds - milliseconds);
		}

		private static CultureInfo m_culture = new CultureInfo("en-US");

		private bool SelectionTest(ElementId elementId)
		{
			// An empty selection lets every element through.
			if ((m_selection == null) || (m_selection.Count == 0)) { return true; }
			return m_selection.Contains(elementId);
		}

		#region Members
		private HashSet<ElementId> m_selection;                   
		private bool m_isInstanceExist;


		private ExportArgs m_export_args;
		/// <summary>
		/// Static and shared by all instances; each constructor replaces it, and SetProgress uses
		/// it.
		/// </summary>
		static private ProgressBar m_progress_bar;


		private ElementId m_viewId;
		private Document m_base_doc;
		private vimexp.Project m_project;

		private Stopwatch sw;

		/// <summary>
		/// With both model and sheets exported, the scene takes 60% of the bar.
		/// </summary>
		private const float DEFAULT_SCENE_PROGRESS_SCALE = 0.6f;
		private readonly float sceneProgressScale;
		#endregion

		public void Dispose()
		{
		}
	}
}
