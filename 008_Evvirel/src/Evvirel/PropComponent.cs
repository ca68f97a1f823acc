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
	/// Gathers one model item's properties into group/name/value entries keyed by a hash of group
	/// and name. It also tracks the item's authoring-tool id, IFC GUID, category-derived object
	/// type and level.
	/// </summary>
	public class PropComponent : vProp_Component
	{
		
		private string ifcGuid;

		public MatProps matProps;

		private State state;

		public string authoring_tool_id = string.Empty;

		/// <summary>
		/// Priority of the group that supplied ifcGuid; lower wins. 9999 means no ranked group yet,
		/// so any first GUID is taken.
		/// </summary>
		private int ifcGuidGroupPrty = 9999;

		
		public vimexp.ObjectDesc.ObjectType m_ObjectType = vimexp.ObjectDesc.ObjectType.Element;

		
		private static Dictionary<string, int> ifcGuidPrty = new Dictionary<string, int>
		{
			
			{
				"IFC.GLOBALID",0
			}
		};

		
		/// <summary>
		/// Level property names mapped to priorities, where 0 beats 1 beats 2. "Level" (0)
		/// therefore wins over "Top Level" (2) when both carry an Id.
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
		/// Node properties that are dropped outright and never exported.
		/// </summary>
		private static readonly HashSet<string> skipProps = new HashSet<string>
		{
			"LcOaNodeIcon",
			"LcOaNodeHidden",
			"LcOaNodeRequired"
		};

		
		/// <summary>
		/// Categories skipped entirely while walking an item's property categories.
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

		
		/// <summary>
		/// Returns the IFC GUID only for node types that PosComponent treats as BAT id carriers,
		/// and null for all others.
		/// </summary>
		internal string GetIfcGuidForNodeType(NodeType nodeType)
		{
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
		/// Builds a component holding only a "Name" property, as used for the "Lights" grouping
		/// node.
		/// </summary>
		public PropComponent(string _name, ref State st)
		{
			AddProperty("Name", _name, null, false, ref st);
			base.CalculateGuid();
		}

		
		internal static void AddSourceFileData(string key, string name, string group, ref State st)
		{
			PropComponent value = new PropComponent(key, name, group, ref st);
			vimexpProject.m_current_scene.Add(value);
		}
		
		/// <summary>
		/// Every source-file component gets the same fixed Id, so the scene holds one shared
		/// identity for source-file data.
		/// </summary>
		private PropComponent(string key, string name, string group, ref State st)
		{
			AddProperty(key, name, group, false, ref st);
			base.Id = new vimexp.Guid(ralveto.Project.ViewerSceneProps.SourceFileUIKeyId, 0UL);
		}

		
		public PropComponent(InwOaCommonLight light, ref State st)
		{
			// Falls back to "Light" when the COM light has no object name.
			AddProperty("Name", (light.ObjectName == null) ? "Light" : light.ObjectName, null, false, ref st);
			base.CalculateGuid();
		}

		
		public PropComponent(rProperty rprop)
		{
			base.Id = rprop.Id;
			Props = rprop.props;
		}

		
		/// <summary>
		/// Shares the other component's property dictionaries by reference; it does not copy them.
		/// The Guid is calculated after reparenting because SetParent also recalculates it.
		/// </summary>
		public PropComponent(PropComponent other, PropComponent parent)
		{
			Props = other.Props;
			Props2 = other.Props2;
			SetParent(parent);
			base.CalculateGuid();
		}

		
		/// <summary>
		/// The isSpace overload assigns the state field from the argument. The "Family Name" call
		/// passes the argument.
		/// </summary>
		public PropComponent(ModelItem mi, ref State st, bool isSpace)
		{
			state = st;
			List<PropertyCategory> mat_props = null;
			CreateProperyComponent(mi, ref st, mat_props);
			AddProperty("Family Name", "Rooms", null, false, ref st);
			base.CalculateGuid();
		}

		
		/// <summary>
		/// Any exception is logged and swallowed, so a partly filled component can still reach the
		/// scene. Elapsed time is added to stats only when the stopwatch gave a nonzero start.
		/// </summary>
		internal PropComponent(ModelItem mi, ref State st, List<PropertyCategory> mat_props = null)
		{
			long num = 0L;
			if (vimexpProject.stats._sw != null)
			{
				num = vimexpProject.stats._sw.ElapsedMilliseconds;
			}
			try
			{
				state = st;
				// With no model item there are no properties to hash, so a random Guid is used
				// instead.
				if (mi == null)
				{
					base.Id = vimexp.Guid.NewGuid();
				}
				else
				{
					CreateProperyComponent(mi, ref st, mat_props);
					SetUpElementId(mi);
					// Properties are nested only under layer or group parents, which lets item
					// properties inherit through that hierarchy.
					if (base.m_Object != null && base.m_Object.pos.Parent != null && ((NodeType)base.m_Object.pos.Parent.m_Object.NodeType == NodeType.ND_LAYER || (NodeType)base.m_Object.pos.Parent.m_Object.NodeType == NodeType.ND_GROUP))
					{
						SetParent(base.m_Object.pos.Parent.m_Object.prop);
					}
					base.CalculateGuid();
				}
			}
			catch (Exception ex)
			{
				Log.WriteError("PropComponent.c_tor", ex);
			}
			finally
			{
				if (num != 0L)
				{
					vimexpProject.stats.tm_props += vimexpProject.stats._sw.ElapsedMilliseconds - num;
				}
			}
		}

		
		/// <summary>
		/// Unlike AddProperty, this replaces any existing value under the same group and name. It
		/// is used where a better "Name" is found later.
		/// </summary>
		public void AddPropertyForce(string s_name, string s_value, string s_group, ref State st)
		{
			uint num = uint.MaxValue;
			uint num2 = uint.MaxValue;
			uint num3 = uint.MaxValue;
			if (st.isRemoteExport)
			{
				num = vimexpProject.m_remoteScene.m_rStringStore.AddStringToDict(s_group, false);
				num2 = vimexpProject.m_remoteScene.m_rStringStore.AddStringToDict(s_name, false);
				num3 = vimexpProject.m_remoteScene.m_rStringStore.AddStringToDict(s_value, true);
			}
			else
			{
				num = vimexpProject.m_current_scene.m_StringsStore.AddStringToDict(s_group, false);
				num2 = vimexpProject.m_current_scene.m_StringsStore.AddStringToDict(s_name, false);
				num3 = vimexpProject.m_current_scene.m_StringsStore.AddStringToDict(s_value, true);
			}
			// The key is derived from the group and name string indices only. The same group and
			// name always map to one slot, whatever the value.
			uint index = Hash.incInt(num, (int)num2);
			if (Props.ContainsKey(index))
			{
				Props.Remove(index);
			}
			Props.Add(index, new GroupKeyValue(num, num2, num3));
		}

		
		/// <summary>
		/// Material properties go to matProps and are keyed by name only; the group is interned but
		/// not used in the key. The first value for a name wins. Returns true only when a new
		/// material entry is added.
		/// </summary>
		private bool AddProperty(string s_name, string s_value, string s_group, bool isMaterial, ref State st)
		{
			if (isMaterial)
			{
				uint key = uint.MaxValue;
				uint value = uint.MaxValue;
				if (st.isRemoteExport)
				{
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
				if (!matProps.matProps.ContainsKey(key))
				{
					matProps.matProps.Add(key, value);
					return true;
				}
			}
			else if (st.isRemoteExport)
			{
				uint incInt = vimexpProject.m_remoteScene.m_rStringStore.AddStringToDict(s_group, false);
				uint s = vimexpProject.m_remoteScene.m_rStringStore.AddStringToDict(s_name, false);
				uint value2 = vimexpProject.m_remoteScene.m_rStringStore.AddStringToDict(s_value, true);
				GroupKeyValue groupKeyValue;
				// Keeps the first value for a group and name pair; later duplicates are ignored.
				if (!Props.TryGetValue(Hash.incInt(incInt, s), out groupKeyValue))
				{
					Props.Add(Hash.incInt(incInt, s), new GroupKeyValue(incInt, s, value2));
				}
			}
			else
			{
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
		/// Family name is taken from the base-class user name only for the "Item" category, and
		/// only when the state has no family name yet.
		/// </summary>
		internal void CollectCategoryProps(PropertyCategory category, string cat_name, bool isMaterialCategory, ref State st, bool procees_family = true)
		{
			string a = cat_name;
			bool flag2 = !isMaterialCategory && cat_name == "Item";
			procees_family = (procees_family && flag2 && string.IsNullOrEmpty(st.familyName));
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
							set_authoring_tool_id(null, null, value.ToDisplayString());
						}
						else if (procees_family && name == "LcOaSceneBaseClassUserName")
						{
							AddProperty("Family Name", value.ToDisplayString(), null, false, ref st);
						}
						else
						{
							if (st.st == SceneType.IFC && dataProperty.DisplayName == "IfcGUID")
							{
								set_authoring_tool_id(null, null, value.ToDisplayString());
							}
							string text = Utils.DataTypeToString(value, true);
							// In "Item", an empty material value is dropped, while empty values of
							// other properties are kept.
							if (text != null && (!flag2 || !string.IsNullOrEmpty(text) || !(name == "LcOaNodeMaterial")))
							{
								if (vimexpProject.exportSettings.SFL_props)
								{
									if (name == "LcOaNodeLayer")
									{
										// Skips a layer that equals the level already recorded on
										// a parent, so the same level is not repeated down the
										// tree.
										if (st.ExistParentProp(ExistPropsFlags.Level) && st.levelName == text)
										{
											continue;
										}
										st.AddExistParentProp(ExistPropsFlags.Level);
									}
									if (name == "LcOaNodeSourceFile")
									{
										// Only the first source file's key becomes the scene's UI
										// key and gets a data component. Later ones are only
										// counted.
										if (string.IsNullOrEmpty(vimexpProject.m_current_scene.SourceFileUIKey))
										{
											vimexpProject.m_current_scene.SourceFileUIKey = dataProperty.DisplayName;
											AddSourceFileData(dataProperty.DisplayName, text, a, ref st);
										}
										vimexpProject.m_current_scene.stats.sourceFilenames++;
										continue;
									}
								}
								string prop_name = dataProperty.DisplayName;
								AddProperty(prop_name, text, a, isMaterialCategory, ref st);
							}
						}
					}
				}
			}
		}

		
		/// <summary>
		/// Accepts a native Int32 or a string that parses as an int. val is 0 whenever this returns
		/// false.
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
				string text = Utils.DataTypeToString(dataProperty.Value, true);
				if (text != null)
				{
					return int.TryParse(text, out val);
				}
			}
			return false;
		}

		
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
				string text = Utils.DataTypeToString(dataProperty.Value, true);
				if (text != null)
				{
					return double.TryParse(text, out val);
				}
			}
			return false;
		}

		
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
		/// Looks up by internal name, whereas findStringProp looks up by display name.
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
		/// Returns false only when level export is off. Otherwise it registers the level and keeps
		/// the Id of the best-priority level seen. An unnamed level is logged, and true is still
		/// returned.
		/// </summary>
		private bool parseLevel(PropertyCategory category, int lev_prty, ref int level, ref int level_priority)
		{
			if (!vimexpProject.exportArgs.export_params.levels)
			{
				return false;
			}
			string text = findStringProp(category.Properties, "Name");
			if (text == null && state.st == SceneType.REVIT)
			{
				text = findStringProp2(category.Properties, "LcRevitPropertyElementName");
			}
			if (text != null)
			{
				Level level2 = vimexpProject.vLevels.FindByName(text);
				int num;
				bool flag = getIntProp(category.Properties, "Id", out num);
				if (level2 == null)
				{
					double num2;
					getDoubleProp(category.Properties, "Elevation", out num2);
					// A new level with no parsed Id or Elevation gets 0 for that value.
					vimexpProject.vLevels.Add(new Level
					{
						name = text,
						Id = new vimexp.Guid((ulong)num, 0UL),
						elevation = (float)num2,
						project_elevation = (float)num2
					});
				}
				else if (flag && (long)(level2.Id.lo & 4294967295UL) != num)
				{
					level2.Id.lo &= 18446744069414584320UL;
					level2.Id.lo |= (ulong)num;
				}
				// level 0 means none chosen yet. A lower lev_prty number replaces the current
				// choice, for example Base Level (0) replaces Top Level (2).
				if (flag && (level == 0 || level_priority > lev_prty))
				{
					level = num;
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
		/// Records one phase at the index given by its sequence number. A sequence number below the
		/// current list length means the slot exists and the phase is dropped.
		/// </summary>
		private void parsePhases(PropertyCategory category)
		{
			PhaseDesc phaseDesc = new PhaseDesc();
			vPhases phases = vimexpProject.m_current_scene.phases;
			int num = 0;
			foreach (DataProperty dataProperty in category.Properties)
			{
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
						if (name == "lcldrevit_parameter_-1012111")
						{
							int.TryParse(Utils.DataTypeToString(dataProperty.Value, true), out num);
							if (num < phases.m_phases.Count)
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
						int.TryParse(Utils.DataTypeToString(dataProperty.Value, true), out num);
						if (num < phases.m_phases.Count)
						{
							phaseDesc = null;
						}
						break;
				}
			}
			if (phaseDesc != null && num >= 0)
			{
				// Pads with nulls up to the sequence number, so a phase numbered 3 in an empty
				// list lands at index 3.
				while (phases.m_phases.Count < num)
				{
					phases.m_phases.Add(null);
				}
				phases.m_phases.Insert(num, phaseDesc);
			}
		}

		
		private void CreateProperyComponent(ModelItem mi, ref State state, List<PropertyCategory> mat_props)
		{
			// Items with no display name fall back to the class display name.
			string text = string.IsNullOrEmpty(mi.DisplayName) ? mi.ClassDisplayName : mi.DisplayName;
			bool flag = false;
			string text2;
			// flag decides whether CollectCategoryProps may take a family name. Finding a category
			// or a family name clears it.
			if (state.st == SceneType.REVIT)
			{
				if (mi.IsCollection)
				{
					flag = true;
				}
			}
			else
			{
				flag = (state.nodeType == NodeType.ND_OBJECT);
			}
			if (!string.IsNullOrEmpty(state.categoryName))
			{
				m_ObjectType = state.objType;
				text2 = state.categoryName;
				AddProperty("Category name", text2, null, false, ref state);
			}
			else if (state.nodeType == NodeType.ND_OBJECT)
			{
				text2 = Utils.GetItemCategory(mi, state.st);
				if (!string.IsNullOrEmpty(text2))
				{
					AddProperty("Category name", text2, null, false, ref state);
					m_ObjectType = state.setCategory(text2);
					flag = false;
				}
			}
			string text3 = null;
			if (!string.IsNullOrEmpty(state.familyName))
			{
				text3 = state.familyName;
			}
			else if (state.nodeType == NodeType.ND_OBJECT && state.st == SceneType.REVIT)
			{
				state.familyName = (text3 = Utils.GetRevitFamilyName(mi));
			}
			AddProperty("Name", text, null, false, ref state);
			if (state.isRoom)
			{
				AddProperty("Family Name", "Rooms", null, false, ref state);
				// A room directly under a "Rooms" or "Räume" folder keeps its own name. Other room
				// geometry takes its parent's name.
				if (mi.HasGeometry && mi.Parent != null && (string.Compare(mi.Parent.DisplayName, "Räume", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(mi.Parent.DisplayName, "Rooms", StringComparison.OrdinalIgnoreCase) == 0))
				{
					AddPropertyForce("Name", mi.DisplayName, null, ref state);
				}
				else if (mi.HasGeometry && mi.Parent != null)
				{
					AddPropertyForce("Name", mi.Parent.DisplayName, null, ref state);
				}
			}
			else if (!string.IsNullOrEmpty(text3))
			{
				AddProperty("Family Name", text3, null, false, ref state);
				flag = false;
			}
			bool flag2;
			// With NoProps set, only the basic properties above are written, unless material
			// categories are being gathered.
			if ((flag2 = vimexpProject.exportSettings.NoProps) && mat_props == null)
			{
				return;
			}
			// num is the chosen level Id (0 means none) and num2 is its priority. 100 ranks below
			// every entry in levelsPrty.
			int num = 0;
			int num2 = 100;
			foreach (PropertyCategory propertyCategory in mi.PropertyCategories)
			{
				string name = propertyCategory.Name;
				if (!skipCategories.Contains(name))
				{
					string displayName = propertyCategory.DisplayName;
					if (state.st != SceneType.AUTOCAD || !displayName.Contains("Entity Handle"))
					{
						string text4 = string.IsNullOrEmpty(displayName) ? name : displayName;
						bool flag3 = name.ToLower().Contains("material") || text4 == "Material";
						if (flag3)
						{
							if (mat_props != null)
							{
								mat_props.Add(propertyCategory);
							}
						}
						else if (!flag2)
						{
							string a;
							if ((a = text4) != null)
							{
								int num3;
								if (a == "WorksetId")
								{
									continue;
								}
								if (a == "Id" || a == "ID")
								{
									DataProperty dataProperty = propertyCategory.Properties.FindPropertyByDisplayName("IntegerValue");
									if (dataProperty == null)
									{
										continue;
									}
									string text5 = Utils.DataTypeToString(dataProperty.Value, true);
									if (text5 == null)
									{
										continue;
									}
									set_authoring_tool_id(text5, text + "  cat:" + text4, null);
									continue;
								}
								else if (a == "Element ID")
								{
									DataProperty dataProperty2 = propertyCategory.Properties.FindPropertyByDisplayName("Value");
									if (dataProperty2 == null)
									{
										continue;
									}
									Utils.DataTypeToString(dataProperty2.Value, true);
									continue;
								}
								else
								{
									if (a == "LevelId")
									{
										int num4;
										// LevelId is taken unless a priority-0 level is already
										// set; once taken, it also locks in priority 0.
										if ((num != 0 && num2 <= 0) || !getIntProp(propertyCategory.Properties, "IntegerValue", out num4))
										{
											continue;
										}
										num = num4;
										num2 = 0;
										continue;
									}
									else if (a == "Phase" || a == "Phase Demolished")
									{
										// For Phase and Phase Demolished, the category Id is
										// stored as "DemolishedPhaseId".
										parsePhases(propertyCategory);
										DataProperty dataProperty3 = propertyCategory.Properties.FindPropertyByDisplayName("Id");
										if (dataProperty3 == null)
										{
											continue;
										}
										string text6 = Utils.DataTypeToString(dataProperty3.Value, true);
										if (text6 == null)
										{
											continue;
										}
										AddProperty("DemolishedPhaseId", text6, string.Empty, flag3, ref state);
										continue;
									}
									else if (a == "Phase Created")
									{
										if (!state.isRemoteExport)
										{
											parsePhases(propertyCategory);
										}
										continue;
									}
									else if (a == "CreatedPhaseId" || a == "DemolishedPhaseId")
									{
										DataProperty dataProperty4 = propertyCategory.Properties.FindPropertyByDisplayName("IntegerValue");
										if (dataProperty4 == null)
										{
											continue;
										}
										string text7 = Utils.DataTypeToString(dataProperty4.Value, true);
										if (text7 == null)
										{
											continue;
										}
										AddProperty(text4, text7, string.Empty, flag3, ref state);
										continue;
									}
									else
									{
										if (!(a == "IFC"))
										{
											if (levelsPrty.TryGetValue(text4, out num3) && !state.isRemoteExport)
											{
												parseLevel(propertyCategory, num3, ref num, ref num2);
												continue;
											}
											CollectCategoryProps(propertyCategory, text4, flag3, ref state, flag);
											continue;
										}
										else
										{
											// An IFC LONGNAME takes precedence over NAME as the
											// item's name.
											DataProperty dataProperty5 = propertyCategory.Properties.FindPropertyByDisplayName("LONGNAME");
											if (dataProperty5 != null)
											{
												string text8 = Utils.DataTypeToString(dataProperty5.Value, true);
												if (text8 == null)
												{
													continue;
												}
												AddPropertyForce("Name", text8, null, ref state);
												continue;
											}
											else
											{
												dataProperty5 = propertyCategory.Properties.FindPropertyByDisplayName("NAME");
												if (dataProperty5 == null)
												{
													continue;
												}
												string text9 = Utils.DataTypeToString(dataProperty5.Value, true);
												if (text9 == null)
												{
													continue;
												}
												AddPropertyForce("Name", text9, null, ref state);
												continue;
											}
										}
									}
								}
							}
							CollectCategoryProps(propertyCategory, text4, flag3, ref state, flag);
						}
					}
				}
			}
			// Without a level Id, the level is taken from state.levelName, and the low 32 bits of
			// that level's Guid are used as its Id. A level newly added here leaves num at 0.
			if (num == 0 && !string.IsNullOrEmpty(state.levelName) && vimexpProject.exportArgs.export_params.levels)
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
					num = (int)(vimexp.Utils.GUIDToLong(level.Id) & 4294967295L);
				}
			}
			// LevelId and LevelName are exclusive; a name is written only when no Id was found.
			if (num != 0)
			{
				AddProperty("LevelId", num.ToString(), string.Empty, false, ref state);
				return;
			}
			if (!string.IsNullOrEmpty(state.levelName))
			{
				AddProperty("LevelName", state.levelName, string.Empty, false, ref state);
			}
		}

		
		/// <summary>
		/// The first non-empty id is kept, and a different later id is only logged. An IFC GUID is
		/// replaced only by one from a strictly better-priority group.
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
				int num = 9999;
				string key;
				if ((key = nameForLog) == null || !ifcGuidPrty.TryGetValue(key, out num))
				{
					num = 9999;
				}
				if (!string.IsNullOrEmpty(ifcGuid) && num >= ifcGuidGroupPrty)
				{
					return;
				}
				ifcGuidGroupPrty = num;
				ifcGuid = ifc_guid;
			}
		}

		
		private void SetUpElementId(ModelItem mi)
		{
			string id = ClashUtils.TryFindAT_ID(m_sceneType, mi, true);
			set_authoring_tool_id(id, null, null);
		}

		
		/// <summary>
		/// Recomputes Guids from this node down, because children's Guids are calculated from their
		/// parent.
		/// </summary>
		internal void traverseChildsRecomputeGuid()
		{
			base.RecomputeGuid();
			if (base.Childs != null)
			{
				foreach (vProp_Component vProp_Component in base.Childs)
				{
					(vProp_Component as PropComponent).traverseChildsRecomputeGuid();
				}
			}
		}

		
		/// <summary>
		/// Adds this node to the parent's children unless that parent is already set; the Guid
		/// depends on the parent. Any previous parent's Childs list is left unchanged.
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
