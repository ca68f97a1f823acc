/*
 * Collects the Navisworks properties of a model item, light or named node into a component whose
 * entries are string-store indexes keyed by group and name. The stores belong to the remote scene
 * when state.isRemoteExport is set and to the current scene otherwise. The ModelItem constructor
 * fills the properties first, then sets the authoring-tool id and the layer or group parent, and
 * only then computes the Guid. While walking categories it registers levels in
 * vimexpProject.vLevels and phases in the current scene's phase list, and it sends material
 * categories to the caller's list.
 */
using System;
using System.Collections.Generic;
using amazon.lib;
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.Interop.ComApi;
using vim;
using vim.Vimexp2;
using vimexp;

namespace Evvirel
{
	
	/// <summary>
	/// A node in a tree of property sets; each Props entry is keyed by Hash.incInt of the group and
	/// name indexes.
	/// </summary>
	public class PropComponent : vProp_Component
	{
		
		/// <summary>
		/// Holds the chosen IFC GUID candidate. In the calls shown, nameForLog is null whenever a
		/// GUID is passed, so the priority stays 9999 and the first non-empty GUID is kept.
		/// </summary>
		private string ifcGuid;

		/// <summary>
		/// Maps material name indexes to value indexes from the material string store; AddProperty
		/// fills it when isMaterial is true.
		/// </summary>
		public MatProps matProps;

		private State state;

		/// <summary>
		/// Keeps the first id passed to set_authoring_tool_id; a later, different id is only
		/// logged.
		/// </summary>
		public string authoring_tool_id = string.Empty;

		private int ifcGuidGroupPrty = 9999;

		
		/// <summary>
		/// Stays Element unless CreatePropertyComponent takes a type from state.objType or from
		/// state.setCategory.
		/// </summary>
		public vimexp.ObjectDesc.ObjectType m_ObjectType = vimexp.ObjectDesc.ObjectType.Element;

		
		/// <summary>
		/// Group priorities for IFC GUID candidates, where a lower number wins; a group that is not
		/// listed gets 9999.
		/// </summary>
		private static Dictionary<string, int> ifcGuidPrty = new Dictionary<string, int>
		{
			
			{
				"IFC.GLOBALID",0
			}
		};

		
		/// <summary>
		/// Category display names that carry level data, with their priority. When
		/// CreatePropertyComponent picks the level Id, a lower number wins, so a "Level" category
		/// (0) beats "Top Constraint" (2).
		/// </summary>
		private static Dictionary<string, int> levelsPrty = new Dictionary<string, int>
		{
			
			{
				"Level",0
			},
			
			{
				"Base Level",0
			},
			
			{
				"ReferenceLevel",0
			},
			
			{
				"Base Constraint",1
			},
			
			{
				"Top Constraint",2
			},
			
			{
				"Top Level",2
			}
		};

		
		/// <summary>
		/// Internal property names that CollectCategoryProps never copies.
		/// </summary>
		private static readonly HashSet<string> skipProps = new HashSet<string>
		{
			"LcOaNodeIcon",
			"LcOaNodeHidden",
			"LcOaNodeRequired"
		};

		
		/// <summary>
		/// Internal category names that CreatePropertyComponent ignores entirely.
		/// </summary>
		private static readonly HashSet<string> skipCategories = new HashSet<string>
		{
			"LcOdpTimeLinerProperty",
			"LcOaExTrans",
			"LcOaExTransRot",
			"LcOaExTransRot",
			"LcOaExTransform",
			"LcOpGeometryProperty",
			"FacingOrientation",
			"HandOrientation",
			"Orientation",
			"Transform",
			"ParametersMap",
			"Parameters",
			"Category",
			"RoofType",
			"PanelType",
			"MullionType",
			"FasciaType",
			"FloorType",
			"GutterType",
			"FootingType",
			"WallType",
			"DuctType",
			"PipeType",
			"Element Properties",
			"revit_element_properties",
			"Document",
			"Host",
			"Symbol",
			"LineStyle",
			"SketchPlane",
			"CurveNormal",
			"GeometryCurve",
			"LcOpDwgEntityAttrib"
		};

		
		internal string GetIfcGuidForNodeType(NodeType nodeType)
		{
			// Only node types accepted by PosComponent.IsBATIdNodeType expose the IFC GUID; every
			// other type gets null.
			if (!PosComponent.IsBATIdNodeType(nodeType))
			{
				return null;
			}
			return ifcGuid;
		}

		
		public SceneType m_sceneType
		{
			get
			{
				return state.st;
			}
		}

		
		/// <summary>
		/// Builds a component holding only a Name property, such as the "Lights" group node made by
		/// Lights.AddLights.
		/// </summary>
		public PropComponent(string _name, ref State st)
		{
			AddProperty("Name", _name, null, false, ref st);
			base.CalculateGuid();
		}

		
		/// <summary>
		/// Adds a separate source-file component to the current scene. CollectCategoryProps calls
		/// this only while the scene's SourceFileUIKey is still empty.
		/// </summary>
		internal static void AddSourceFileData(string key, string name, string group, ref State st)
		{
			vimexpProject.m_current_scene.Add(new PropComponent(key, name, group, ref st));
		}
		
		private PropComponent(string key, string name, string group, ref State st)
		{
			AddProperty(key, name, group, false, ref st);
			// The Id is fixed from SourceFileUIKeyId and no Guid is computed from the content.
			base.Id = new vimexp.Guid(ralveto.Project.ViewerSceneProps.SourceFileUIKeyId, 0UL);
		}

		
		public PropComponent(InwOaCommonLight light, ref State st)
		{
			AddProperty("Name", (light.ObjectName == null) ? "Light" : light.ObjectName, null, false, ref st);
			base.CalculateGuid();
		}

		
		/// <summary>
		/// Takes the Id and the props of a remote property record as they are; no Guid is computed.
		/// </summary>
		public PropComponent(rProperty rprop)
		{
			base.Id = rprop.Id;
			Props = rprop.props;
		}

		
		public PropComponent(PropComponent other, PropComponent parent)
		{
			Props = other.Props;
			Props2 = other.Props2;
			SetParent(parent);
			// SetParent returns early when parent equals the current Parent, for instance when
			// both are null, so the Guid is computed here as well.
			base.CalculateGuid();
		}

		
		/// <summary>
		/// The isSpace overload assigns the state field from the argument. The "Family Name" call
		/// passes the argument.
		/// </summary>
		public PropComponent(ModelItem mi, ref State st, bool isSpace)
		{
			state = st;
			// Passing a null list means material categories are dropped.
			List<PropertyCategory> mat_props = null;
			CreatePropertyComponent(mi, ref st, mat_props);
			AddProperty("Family Name", "Rooms", null, false, ref st);
			base.CalculateGuid();
		}

		
		internal PropComponent(ModelItem mi, ref State st, List<PropertyCategory> mat_props = null)
		{
			long startMs = 0L;
			// Time is recorded only when the stats stopwatch exists; a start reading of 0 ms also
			// skips recording.
			if (vimexpProject.stats._sw != null)
			{
				startMs = vimexpProject.stats._sw.ElapsedMilliseconds;
			}
			try
			{
				state = st;
				if (mi == null)
				{
					// A null item gets a random Guid and no properties.
					base.Id = vimexp.Guid.NewGuid();
				}
				else
				{
					CreatePropertyComponent(mi, ref st, mat_props);
					SetUpElementId(mi);
					// Only a layer or group parent position makes its property component this
					// component's parent.
					if (base.m_Object != null && base.m_Object.pos.Parent != null && ((NodeType)base.m_Object.pos.Parent.m_Object.NodeType == NodeType.ND_LAYER || (NodeType)base.m_Object.pos.Parent.m_Object.NodeType == NodeType.ND_GROUP))
					{
						SetParent(base.m_Object.pos.Parent.m_Object.prop);
					}
					base.CalculateGuid();
				}
			}
			catch (Exception ex)
			{
				// The failure is logged and not rethrown, so the component may hold only part of
				// its properties.
				Log.WriteError("PropComponent.c_tor", ex);
			}
			finally
			{
				if (startMs != 0L)
				{
					// The finally block also runs after a failure, so time spent before an
					// exception is counted too.
					vimexpProject.stats.tm_props += vimexpProject.stats._sw.ElapsedMilliseconds - startMs;
				}
			}
		}

		
		/// <summary>
		/// Unlike AddProperty, this replaces an existing entry with the same group and name. For
		/// example, an IFC LONGNAME overwrites the Name that CreatePropertyComponent added earlier.
		/// </summary>
		public void AddPropertyForce(string s_name, string s_value, string s_group, ref State st)
		{
			uint groupIndex = uint.MaxValue;
			uint nameIndex = uint.MaxValue;
			uint valueIndex = uint.MaxValue;
			if (st.isRemoteExport)
			{
				groupIndex = vimexpProject.m_remoteScene.m_rStringStore.AddStringToDict(s_group, false);
				nameIndex = vimexpProject.m_remoteScene.m_rStringStore.AddStringToDict(s_name, false);
				valueIndex = vimexpProject.m_remoteScene.m_rStringStore.AddStringToDict(s_value, true);
			}
			else
			{
				groupIndex = vimexpProject.m_current_scene.m_StringsStore.AddStringToDict(s_group, false);
				nameIndex = vimexpProject.m_current_scene.m_StringsStore.AddStringToDict(s_name, false);
				valueIndex = vimexpProject.m_current_scene.m_StringsStore.AddStringToDict(s_value, true);
			}
			// The key depends only on the group and name indexes, so different values for the same
			// group and name share one slot.
			uint index = Hash.incInt(groupIndex, (int)nameIndex);
			if (Props.ContainsKey(index))
			{
				Props.Remove(index);
			}
			Props.Add(index, new GroupKeyValue(groupIndex, nameIndex, valueIndex));
		}

		
		/// <summary>
		/// Returns true when a new material entry is added. The remote branch returns false whether
		/// or not it adds an entry, and the local branch returns the result of the store-based
		/// overload.
		/// </summary>
		private bool AddProperty(string s_name, string s_value, string s_group, bool isMaterial, ref State st)
		{
			if (isMaterial)
			{
				uint key = uint.MaxValue;
				uint value = uint.MaxValue;
				if (st.isRemoteExport)
				{
					// The group string is registered, but only the name and value indexes are
					// stored in matProps.
					vimexpProject.m_remoteScene.m_matStringsStore.AddStringToDict(s_group, false);
					key = vimexpProject.m_remoteScene.m_matStringsStore.AddStringToDict(s_name, false);
					value = vimexpProject.m_remoteScene.m_matStringsStore.AddStringToDict(s_value, true);
				}
				else
				{
					vimexpProject.m_current_scene.m_matStringsStore.AddStringToDict(s_group, false);
					key = vimexpProject.m_current_scene.m_matStringsStore.AddStringToDict(s_name, false);
					value = vimexpProject.m_current_scene.m_matStringsStore.AddStringToDict(s_value, true);
				}
				// For a material name that is already present, the first value is kept.
				if (!matProps.matProps.ContainsKey(key))
				{
					matProps.matProps.Add(key, value);
					return true;
				}
			}
			else if (st.isRemoteExport)
			{
				uint groupIndex = vimexpProject.m_remoteScene.m_rStringStore.AddStringToDict(s_group, false);
				uint nameIndex = vimexpProject.m_remoteScene.m_rStringStore.AddStringToDict(s_name, false);
				uint valueIndex = vimexpProject.m_remoteScene.m_rStringStore.AddStringToDict(s_value, true);
				GroupKeyValue groupKeyValue;
				// For a group and name already present, the first value is kept.
				if (!Props.TryGetValue(Hash.incInt(groupIndex, nameIndex), out groupKeyValue))
				{
					Props.Add(Hash.incInt(groupIndex, nameIndex), new GroupKeyValue(groupIndex, nameIndex, valueIndex));
				}
			}
			else
			{
				// With no current scene, a message is logged once and nothing is stored.
				if (vimexpProject.m_current_scene == null)
				{
					Log.WriteOnce("AddProperty : vimexpProject.m_current_scene == null, prop_name:'{0}' ", new object[] { s_name });
					return false;
				}
				return AddProperty(vimexpProject.m_current_scene.m_StringsStore, s_name, s_value, s_group);
			}
			return false;
		}

		
		/// <summary>
		/// Copies each property of one category under its display name, with special handling for
		/// the node GUID, the family name, the IFC GUID, the layer and the source file.
		/// </summary>
		internal void CollectCategoryProps(PropertyCategory category, string cat_name, bool isMaterialCategory, ref State st, bool process_family = true)
		{
			bool isItemCategory = !isMaterialCategory && cat_name == "Item";
			// The family name comes from LcOaSceneBaseClassUserName only in the Item category, and
			// only while the state has no family name yet.
			process_family = (process_family && isItemCategory && string.IsNullOrEmpty(st.familyName));
			using (IEnumerator<DataProperty> enumerator = category.Properties.GetEnumerator())
			{
				while (enumerator.MoveNext())
				{
					DataProperty dataProperty = enumerator.Current;
					string name = dataProperty.Name;
					if (!skipProps.Contains(name) && !("LcOaSceneBaseClassName" == name))
					{
						VariantData value = dataProperty.Value;
						if (name == "LcOaNodeGuid")
						{
							// LcOaNodeGuid becomes the IFC GUID candidate and is not stored as a
							// property.
							set_authoring_tool_id(null, null, value.ToDisplayString());
						}
						else if (process_family && name == "LcOaSceneBaseClassUserName")
						{
							AddProperty("Family Name", value.ToDisplayString(), null, false, ref st);
						}
						else
						{
							// In IFC scenes the IfcGUID becomes the candidate as well, and it is
							// still stored as a normal property below.
							if (st.st == SceneType.IFC && dataProperty.DisplayName == "IfcGUID")
							{
								set_authoring_tool_id(null, null, value.ToDisplayString());
							}
							string valueText = Utils.DataTypeToString(value, true);
							// A null text is dropped; in the Item category an empty
							// LcOaNodeMaterial is dropped too.
							if (valueText != null && (!isItemCategory || !string.IsNullOrEmpty(valueText) || !(name == "LcOaNodeMaterial")))
							{
								if (vimexpProject.exportSettings.SFL_props)
								{
									if (name == "LcOaNodeLayer")
									{
										// With SFL_props, a layer equal to the level already
										// flagged on a parent is skipped; for example, layer
										// "Level 1" with st.levelName "Level 1" and the Level flag
										// set. Otherwise the flag is set and the layer is kept.
										if (st.ExistParentProp(ExistPropsFlags.Level) && st.levelName == valueText)
										{
											continue;
										}
										st.AddExistParentProp(ExistPropsFlags.Level);
									}
									if (name == "LcOaNodeSourceFile")
									{
										// Only the first source file of the scene creates the
										// shared source-file component. Each one is counted, and
										// none is stored on this component.
										if (string.IsNullOrEmpty(vimexpProject.m_current_scene.SourceFileUIKey))
										{
											vimexpProject.m_current_scene.SourceFileUIKey = dataProperty.DisplayName;
											AddSourceFileData(dataProperty.DisplayName, valueText, cat_name, ref st);
										}
										vimexpProject.m_current_scene.stats.sourceFilenames++;
										continue;
									}
								}
								AddProperty(dataProperty.DisplayName, valueText, cat_name, isMaterialCategory, ref st);
							}
						}
					}
				}
			}
		}

		
		/// <summary>
		/// Looks the property up by display name. A native Int32 is taken directly, otherwise the
		/// text is parsed: "12" gives 12 and true, "abc" gives 0 and false. A missing property
		/// gives 0 and false.
		/// </summary>
		private bool getIntProp(DataPropertyCollection props, string name, out int val)
		{
			val = 0;
			DataProperty dataProperty = props.FindPropertyByDisplayName(name);
			if (dataProperty != null)
			{
				if (dataProperty.Value.IsInt32)
				{
					val = dataProperty.Value.ToInt32();
					return true;
				}
				string valueText = Utils.DataTypeToString(dataProperty.Value, true);
				if (valueText != null)
				{
					return int.TryParse(valueText, out val);
				}
			}
			return false;
		}

		
		/// <summary>
		/// Same as getIntProp, but for any double type, with double.TryParse as the fallback.
		/// </summary>
		private bool getDoubleProp(DataPropertyCollection props, string name, out double val)
		{
			val = 0.0;
			DataProperty dataProperty = props.FindPropertyByDisplayName(name);
			if (dataProperty != null)
			{
				if (dataProperty.Value.IsAnyDouble)
				{
					val = dataProperty.Value.ToAnyDouble();
					return true;
				}
				string valueText = Utils.DataTypeToString(dataProperty.Value, true);
				if (valueText != null)
				{
					return double.TryParse(valueText, out val);
				}
			}
			return false;
		}

		
		/// <summary>
		/// Finds the property by display name; returns null when it is missing or has no text.
		/// </summary>
		private string findStringProp(DataPropertyCollection props, string name)
		{
			string result = null;
			DataProperty dataProperty = props.FindPropertyByDisplayName(name);
			if (dataProperty != null)
			{
				result = Utils.DataTypeToString(dataProperty.Value, true);
			}
			return result;
		}

		
		/// <summary>
		/// Same as findStringProp, but matches the internal property name.
		/// </summary>
		private string findStringProp2(DataPropertyCollection props, string name)
		{
			string result = null;
			DataProperty dataProperty = props.FindPropertyByName(name);
			if (dataProperty != null)
			{
				result = Utils.DataTypeToString(dataProperty.Value, true);
			}
			return result;
		}

		
		/// <summary>
		/// Registers the level described by a category and may make it this item's level. Returns
		/// false only when level export is off.
		/// </summary>
		private bool parseLevel(PropertyCategory category, int lev_prty, ref int level, ref int level_priority)
		{
			if (!vimexpProject.exportArgs.export_params.levels)
			{
				return false;
			}
			string levelName = findStringProp(category.Properties, "Name");
			if (levelName == null && state.st == SceneType.REVIT)
			{
				levelName = findStringProp2(category.Properties, "LcRevitPropertyElementName");
			}
			if (levelName != null)
			{
				Level known = vimexpProject.vLevels.FindByName(levelName);
				int levelId;
				bool hasId = getIntProp(category.Properties, "Id", out levelId);
				// A new level gets lo = Id, or 0 when there is no Id, and elevation 0 when none is
				// found.
				if (known == null)
				{
					double elevation;
					getDoubleProp(category.Properties, "Elevation", out elevation);
					vimexpProject.vLevels.Add(new Level
					{
						name = levelName,
						Id = new vimexp.Guid((ulong)levelId, 0UL),
						elevation = (float)elevation,
						project_elevation = (float)elevation
					});
				}
				else if (hasId && (long)(known.Id.lo & uint.MaxValue) != levelId)
				{
					// Keeps the high 32 bits and puts the Id in the low 32 bits; for example, lo
					// 0x0000000100000007 with Id 42 becomes 0x000000010000002A.
					known.Id.lo &= 18446744069414584320UL;
					known.Id.lo |= (ulong)levelId;
				}
				// Takes this level when none is chosen yet or when the current choice has a larger
				// priority number; at equal priority the first one stays.
				if (hasId && (level == 0 || level_priority > lev_prty))
				{
					level = levelId;
					level_priority = lev_prty;
				}
			}
			else
			{
				Log.WriteOnce("no level name");
			}
			return true;
		}

		
		/// <summary>
		/// Builds one PhaseDesc from a phase category and inserts it into the scene's phase list at
		/// its sequence number. A sequence number below the list's current count drops the phase.
		/// </summary>
		private void parsePhases(PropertyCategory category)
		{
			PhaseDesc phaseDesc = new PhaseDesc();
			vPhases phases = vimexpProject.m_current_scene.phases;
			int sequenceNumber = 0;
			foreach (DataProperty dataProperty in category.Properties)
			{
				// A phase that has already been dropped stops the scan.
				if (phaseDesc == null)
				{
					break;
				}
				if (state.st == SceneType.REVIT)
				{
					string name;
					if ((name = dataProperty.Name) != null)
					{
						if (name == "LcRevitPropertyElementName")
						{
							phaseDesc.name = Utils.DataTypeToString(dataProperty.Value, true);
							continue;
						}
						// This Revit parameter is read as the sequence number, in the same way as
						// "Sequence Number" below.
						if (name == "lcldrevit_parameter_-1012111")
						{
							int.TryParse(Utils.DataTypeToString(dataProperty.Value, true), out sequenceNumber);
							if (sequenceNumber < phases.m_phases.Count)
							{
								phaseDesc = null;
							}
							continue;
						}
						if (name == "LcRevitPropertyElementId")
						{
							int id;
							int.TryParse(Utils.DataTypeToString(dataProperty.Value, true), out id);
							phaseDesc.id = id;
							continue;
						}
					}
				}
				// Properties that no Revit branch handled, and every property in other scenes, are
				// matched by display name.
				switch (dataProperty.DisplayName)
				{
					case "Name":
						phaseDesc.name = Utils.DataTypeToString(dataProperty.Value, true);
						break;
					case "Id":
						int id2;
						int.TryParse(Utils.DataTypeToString(dataProperty.Value, true), out id2);
						phaseDesc.id = id2;
						break;
					case "Sequence Number":
						int.TryParse(Utils.DataTypeToString(dataProperty.Value, true), out sequenceNumber);
						if (sequenceNumber < phases.m_phases.Count)
						{
							phaseDesc = null;
						}
						break;
				}
			}
			if (phaseDesc != null && sequenceNumber >= 0)
			{
				// For example, with 2 phases stored and sequence number 4, two nulls are added to
				// reach a count of 4, and the phase is inserted at index 4.
				while (phases.m_phases.Count < sequenceNumber)
				{
					phases.m_phases.Add(null);
				}
				phases.m_phases.Insert(sequenceNumber, phaseDesc);
			}
		}

		
		/// <summary>
		/// Fills the component from a model item in a fixed order: category, family name, name,
		/// room or family property, then each property category, and finally the level. It writes
		/// the family name back into the state.
		/// </summary>
		private void CreatePropertyComponent(ModelItem mi, ref State state, List<PropertyCategory> mat_props)
		{
			string itemName = string.IsNullOrEmpty(mi.DisplayName) ? mi.ClassDisplayName : mi.DisplayName;
			bool takeFamilyName = false;
			string itemCategory;
			// takeFamilyName decides whether CollectCategoryProps may take a family name. Finding a
			// category or a family name clears it.
			if (state.st == SceneType.REVIT)
			{
				if (mi.IsCollection)
				{
					takeFamilyName = true;
				}
			}
			else
			{
				takeFamilyName = (state.nodeType == NodeType.ND_OBJECT);
			}
			// A category name already in the state is used before one looked up from the item.
			if (!string.IsNullOrEmpty(state.categoryName))
			{
				m_ObjectType = state.objType;
				itemCategory = state.categoryName;
				AddProperty("Category name", itemCategory, null, false, ref state);
			}
			else if (state.nodeType == NodeType.ND_OBJECT)
			{
				itemCategory = Utils.GetItemCategory(mi, state.st);
				if (!string.IsNullOrEmpty(itemCategory))
				{
					AddProperty("Category name", itemCategory, null, false, ref state);
					m_ObjectType = state.setCategory(itemCategory);
					takeFamilyName = false;
				}
			}
			string familyName = null;
			if (!string.IsNullOrEmpty(state.familyName))
			{
				familyName = state.familyName;
			}
			else if (state.nodeType == NodeType.ND_OBJECT && state.st == SceneType.REVIT)
			{
				// Storing the Revit family name in the state lets later calls with the same state
				// reuse it.
				state.familyName = (familyName = Utils.GetRevitFamilyName(mi));
			}
			AddProperty("Name", itemName, null, false, ref state);
			if (state.isRoom)
			{
				AddProperty("Family Name", "Rooms", null, false, ref state);
				// For a room with geometry whose parent is named "Räume" or "Rooms" in any case,
				// the item's own name is forced. Under any other parent, the parent's name
				// replaces it.
				if (mi.HasGeometry && mi.Parent != null && (string.Compare(mi.Parent.DisplayName, "Räume", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(mi.Parent.DisplayName, "Rooms", StringComparison.OrdinalIgnoreCase) == 0))
				{
					AddPropertyForce("Name", mi.DisplayName, null, ref state);
				}
				else if (mi.HasGeometry && mi.Parent != null)
				{
					AddPropertyForce("Name", mi.Parent.DisplayName, null, ref state);
				}
			}
			else if (!string.IsNullOrEmpty(familyName))
			{
				AddProperty("Family Name", familyName, null, false, ref state);
				takeFamilyName = false;
			}
			bool noProps;
			// With NoProps and no material list, only the basic properties above are kept. With a
			// list, categories are still walked so materials can be collected.
			if ((noProps = vimexpProject.exportSettings.NoProps) && mat_props == null)
			{
				return;
			}
			// levelId is the chosen level Id (0 means none) and levelPriority is its priority. 100
			// ranks below every entry in levelsPrty.
			int levelId = 0;
			int levelPriority = 100;
			foreach (PropertyCategory propertyCategory in mi.PropertyCategories)
			{
				string name = propertyCategory.Name;
				if (!skipCategories.Contains(name))
				{
					string displayName = propertyCategory.DisplayName;
					// In AutoCAD scenes, categories whose display name contains "Entity Handle"
					// are skipped.
					if (state.st != SceneType.AUTOCAD || !displayName.Contains("Entity Handle"))
					{
						string catName = string.IsNullOrEmpty(displayName) ? name : displayName;
						// A category counts as material when its internal name contains "material"
						// in any case, or when its shown name is exactly "Material".
						bool isMaterialCategory = name.ToLower().Contains("material") || catName == "Material";
						if (isMaterialCategory)
						{
							if (mat_props != null)
							{
								mat_props.Add(propertyCategory);
							}
						}
						else if (!noProps)
						{
							if (catName != null)
							{
								int priority;
								if (catName == "WorksetId")
								{
									continue;
								}
								if (catName == "Id" || catName == "ID")
								{
									// An Id category provides the authoring-tool id from its
									// IntegerValue and is not stored as properties.
									DataProperty idProperty = propertyCategory.Properties.FindPropertyByDisplayName("IntegerValue");
									if (idProperty == null)
									{
										continue;
									}
									string idText = Utils.DataTypeToString(idProperty.Value, true);
									if (idText == null)
									{
										continue;
									}
									set_authoring_tool_id(idText, itemName + "  cat:" + catName, null);
									continue;
								}
								else if (catName == "Element ID")
								{
									DataProperty elementIdProperty = propertyCategory.Properties.FindPropertyByDisplayName("Value");
									if (elementIdProperty == null)
									{
										continue;
									}
									Utils.DataTypeToString(elementIdProperty.Value, true);
									continue;
								}
								else
								{
									if (catName == "LevelId")
									{
										int idValue;
										// LevelId takes priority 0. A later LevelId is skipped
										// once a level with priority 0 or below is set, and
										// parseLevel cannot displace it.
										if ((levelId != 0 && levelPriority <= 0) || !getIntProp(propertyCategory.Properties, "IntegerValue", out idValue))
										{
											continue;
										}
										levelId = idValue;
										levelPriority = 0;
										continue;
									}
									else if (catName == "Phase" || catName == "Phase Demolished")
									{
										// Phase and Phase Demolished categories both add their Id
										// as DemolishedPhaseId.
										parsePhases(propertyCategory);
										DataProperty phaseIdProperty = propertyCategory.Properties.FindPropertyByDisplayName("Id");
										if (phaseIdProperty == null)
										{
											continue;
										}
										string phaseId = Utils.DataTypeToString(phaseIdProperty.Value, true);
										if (phaseId == null)
										{
											continue;
										}
										AddProperty("DemolishedPhaseId", phaseId, string.Empty, isMaterialCategory, ref state);
										continue;
									}
									else if (catName == "Phase Created")
									{
										// In remote export, Phase Created is skipped without being
										// parsed.
										if (!state.isRemoteExport)
										{
											parsePhases(propertyCategory);
										}
										continue;
									}
									else if (catName == "CreatedPhaseId" || catName == "DemolishedPhaseId")
									{
										DataProperty valueProperty = propertyCategory.Properties.FindPropertyByDisplayName("IntegerValue");
										if (valueProperty == null)
										{
											continue;
										}
										string valueText = Utils.DataTypeToString(valueProperty.Value, true);
										if (valueText == null)
										{
											continue;
										}
										AddProperty(catName, valueText, string.Empty, isMaterialCategory, ref state);
										continue;
									}
									else
									{
										if (!(catName == "IFC"))
										{
											// Level categories feed the level choice instead of
											// being stored, except in remote export, where they
											// are collected like any other category.
											if (levelsPrty.TryGetValue(catName, out priority) && !state.isRemoteExport)
											{
												parseLevel(propertyCategory, priority, ref levelId, ref levelPriority);
												continue;
											}
											CollectCategoryProps(propertyCategory, catName, isMaterialCategory, ref state, takeFamilyName);
											continue;
										}
										else
										{
											// For IFC categories, LONGNAME is used before NAME,
											// and either one is forced over the earlier Name.
											DataProperty nameProperty = propertyCategory.Properties.FindPropertyByDisplayName("LONGNAME");
											if (nameProperty != null)
											{
												string longName = Utils.DataTypeToString(nameProperty.Value, true);
												if (longName == null)
												{
													continue;
												}
												AddPropertyForce("Name", longName, null, ref state);
												continue;
											}
											else
											{
												nameProperty = propertyCategory.Properties.FindPropertyByDisplayName("NAME");
												if (nameProperty == null)
												{
													continue;
												}
												string shortName = Utils.DataTypeToString(nameProperty.Value, true);
												if (shortName == null)
												{
													continue;
												}
												AddPropertyForce("Name", shortName, null, ref state);
												continue;
											}
										}
									}
								}
							}
							// Every branch inside the check above ends in continue, so only a null
							// catName reaches this line.
							CollectCategoryProps(propertyCategory, catName, isMaterialCategory, ref state, takeFamilyName);
						}
					}
				}
			}
			// Without a level Id, the level is taken from state.levelName, and the low 32 bits of
			// that level's Guid are used as its Id. A level newly added here leaves levelId at 0.
			if (levelId == 0 && !string.IsNullOrEmpty(state.levelName) && vimexpProject.exportArgs.export_params.levels)
			{
				Level level = vimexpProject.vLevels.FindByName(state.levelName);
				if (level == null)
				{
					vimexpProject.vLevels.Add(new Level
					{
						name = state.levelName,
						elevation = 0f,
						project_elevation = 0f
					});
				}
				else
				{
					levelId = (int)(vimexp.Utils.GUIDToLong(level.Id) & uint.MaxValue);
				}
			}
			// A level Id is stored in preference to the level name, so only one of LevelId and
			// LevelName is added.
			if (levelId != 0)
			{
				AddProperty("LevelId", levelId.ToString(), string.Empty, false, ref state);
				return;
			}
			if (!string.IsNullOrEmpty(state.levelName))
			{
				AddProperty("LevelName", state.levelName, string.Empty, false, ref state);
			}
		}

		
		/// <summary>
		/// Keeps the first non-null id; an IFC GUID candidate replaces the stored one only when
		/// none is set or its priority number is lower.
		/// </summary>
		private void set_authoring_tool_id(string id, string nameForLog = null, string ifc_guid = null)
		{
			if (id != null)
			{
				if (!string.IsNullOrEmpty(authoring_tool_id) && authoring_tool_id != id)
				{
					Log.WriteOnce("authoring_tool_id != id [{0}]", new object[] { nameForLog });
				}
				else
				{
					authoring_tool_id = id;
				}
			}
			if (ifc_guid != null)
			{
				int priority = 9999;
				if (nameForLog == null || !ifcGuidPrty.TryGetValue(nameForLog, out priority))
				{
					priority = 9999;
				}
				if (!string.IsNullOrEmpty(ifcGuid) && priority >= ifcGuidGroupPrty)
				{
					return;
				}
				ifcGuidGroupPrty = priority;
				ifcGuid = ifc_guid;
			}
		}

		
		private void SetUpElementId(ModelItem mi)
		{
			// The authoring-tool id found by ClashUtils.TryFindAT_ID for the scene type goes
			// through the same first-id-wins rule.
			set_authoring_tool_id(ClashUtils.TryFindAT_ID(m_sceneType, mi, true), null, null);
		}

		
		/// <summary>
		/// Recomputes Guids top-down, this component first and then each child's subtree.
		/// </summary>
		internal void traverseChildsRecomputeGuid()
		{
			base.RecomputeGuid();
			if (base.Childs != null)
			{
				foreach (vProp_Component child in base.Childs)
				{
					(child as PropComponent).traverseChildsRecomputeGuid();
				}
			}
		}

		
		/// <summary>
		/// Does nothing when the parent is unchanged. Otherwise it adds this component to the new
		/// parent's Childs, creating the list if needed, and computes the Guid again.
		/// </summary>
		public void SetParent(vProp_Component parent)
		{
			if (base.Parent == parent)
			{
				return;
			}
			base.Parent = parent;
			if (parent != null)
			{
				if (parent.Childs == null)
				{
					parent.Childs = new List<vProp_Component>();
				}
				parent.Childs.Add(this);
			}
			base.CalculateGuid();
		}
	}
}
