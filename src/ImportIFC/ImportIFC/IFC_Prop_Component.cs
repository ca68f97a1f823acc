/*
 * Turns IFC model data, read through the IfcEngine native API, into property components made of
 * name, value and group entries. One constructor reads the STEP file header of a whole model into
 * a "File Header" group. The other reads one instance's type, Name, GlobalID and Description, adds
 * room naming for spaces and a scene level for storeys, then follows the instance's property-set
 * and quantity-set relations. Type checks and unit fallbacks read the static
 * vizIFC_Loader.m_scene, so that scene's model and units must be set before instances are read,
 * and every value passes through that scene's shared string store.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using DorviLin;
using vim;
using vim.Vimexp2;
using vimexp;

namespace ImportIFC
{
	using IfcEngine = global::IfcEngine.x86_64;

	/// <summary>
	/// Holds the properties of one IFC element or of the file header; m_type and m_batid keep
	/// values that the scene reads after construction to choose how the element is exported and to
	/// register it.
	/// </summary>
	public class IFC_Prop_Component : vProp_Component
	{
		#region //Public Members

		public string m_fam;

		/// <summary>
		/// GlobalID text of the instance; the scene uses it both as the authoring-tool id and as
		/// the key the position component is added under. It stays null when the constructor got
		/// instance 0.
		/// </summary>
		public string m_batid;

		/// <summary>
		/// Entity name exactly as the engine returns it, compared case-sensitively with mixed-case
		/// names such as "IfcSpace", "IfcBuildingStorey" and, in the scene, "IfcGrid".
		/// </summary>
		public string m_type;
		#endregion

		#region //Construction


		/// <summary>
		/// Reads the model's header fields by index, and each index is paired with the label it is
		/// stored under. Multi-valued fields repeat the same label once per value, so two authors
		/// give two "Author" entries.
		/// </summary>
		public IFC_Prop_Component(IFCModel model)
		{
			const string strGroup = "File Header";
			// GetFileName keeps only the last path part, so "File Name" and "File Path" differ
			// whenever the path has folders.
			string filename = System.IO.Path.GetFileName(model.FilePath);

			AddProperty("File Name", filename, strGroup);
			AddProperty("File Path", model.FilePath, strGroup);

			// The post-increment makes the labels 1-based: index 0 is stored as "Description 1".
			// Each loop stops at the first nonzero engine result.
			int descriptionNo = 0;
			IntPtr SPFFHeaderItem;
			while (IfcEngine.GetSPFFHeaderItem(model.Model, 0, descriptionNo++, IfcEngine.sdaiUNICODE, out SPFFHeaderItem) == 0)
			{
				AddProperty("Description " + descriptionNo, System.Runtime.InteropServices.Marshal.PtrToStringUni(SPFFHeaderItem), strGroup);
			}

			descriptionNo = 0;
			while (IfcEngine.GetSPFFHeaderItem(model.Model, 4, descriptionNo++, IfcEngine.sdaiUNICODE, out SPFFHeaderItem) == 0)
			{
				AddProperty("Author", System.Runtime.InteropServices.Marshal.PtrToStringUni(SPFFHeaderItem), strGroup);
			}

			// Single-valued header fields always read index 0, and the return code is not checked.
			IfcEngine.GetSPFFHeaderItem(model.Model, 1, 0, IfcEngine.sdaiUNICODE, out SPFFHeaderItem);
			AddProperty("ImplementationLevel", System.Runtime.InteropServices.Marshal.PtrToStringUni(SPFFHeaderItem), strGroup);

			IfcEngine.GetSPFFHeaderItem(model.Model, 2, 0, IfcEngine.sdaiUNICODE, out SPFFHeaderItem);
			AddProperty("Project Name", System.Runtime.InteropServices.Marshal.PtrToStringUni(SPFFHeaderItem), strGroup);

			IfcEngine.GetSPFFHeaderItem(model.Model, 3, 0, IfcEngine.sdaiUNICODE, out SPFFHeaderItem);
			AddProperty("Time Stamp", System.Runtime.InteropServices.Marshal.PtrToStringUni(SPFFHeaderItem), strGroup);

			descriptionNo = 0;
			while (IfcEngine.GetSPFFHeaderItem(model.Model, 5, descriptionNo++, IfcEngine.sdaiUNICODE, out SPFFHeaderItem) == 0)
			{
				AddProperty("Organization", System.Runtime.InteropServices.Marshal.PtrToStringUni(SPFFHeaderItem), strGroup);
			}

			IfcEngine.GetSPFFHeaderItem(model.Model, 6, 0, IfcEngine.sdaiUNICODE, out SPFFHeaderItem);
			AddProperty("PreprocessorVersion", System.Runtime.InteropServices.Marshal.PtrToStringUni(SPFFHeaderItem), strGroup);

			IfcEngine.GetSPFFHeaderItem(model.Model, 7, 0, IfcEngine.sdaiUNICODE, out SPFFHeaderItem);
			AddProperty("OriginatingSystem", System.Runtime.InteropServices.Marshal.PtrToStringUni(SPFFHeaderItem), strGroup);

			IfcEngine.GetSPFFHeaderItem(model.Model, 8, 0, IfcEngine.sdaiUNICODE, out SPFFHeaderItem);
			AddProperty("Authorization", System.Runtime.InteropServices.Marshal.PtrToStringUni(SPFFHeaderItem), strGroup);

			descriptionNo = 0;
			while (IfcEngine.GetSPFFHeaderItem(model.Model, 9, descriptionNo++, IfcEngine.sdaiUNICODE, out SPFFHeaderItem) == 0)
			{
				AddProperty("FileSchemas", System.Runtime.InteropServices.Marshal.PtrToStringUni(SPFFHeaderItem), strGroup);
			}
			
			CalculateGuid();
		}


		/// <summary>
		/// Builds the properties of one instance. _parent is stored even when iInstance is 0; in
		/// that case the attribute reads are skipped, but AddMoreProperties and CalculateGuid still
		/// run.
		/// </summary>
		public IFC_Prop_Component(long iInstance, IFC_Scene scene, IFC_Prop_Component _parent = null)
		{
			Parent = _parent;
			double scale = scene.m_scale;
			if (iInstance == 0)
			{
				SLog.Write("Warning: iInstanceId is 0");
			}
			else
			{
				// Attributes of the element itself go into the null group, separate from the named
				// groups of its property sets.
				string strGroup = null;

				//Type
				long iType = IfcEngine.sdaiGetInstanceType(iInstance);
				IntPtr TypeName = IntPtr.Zero;
				// If the engine gives no name pointer, PtrToStringUni returns null, so m_type is
				// null and none of the type checks below match.
				IfcEngine.engiGetEntityName(iType, IfcEngine.sdaiUNICODE, out TypeName);
				m_type = System.Runtime.InteropServices.Marshal.PtrToStringUni(TypeName);

				// For spaces the Name property is added further down, derived from LongName.
				if (m_type == "IfcSpace")
				{
					AddProperty(Constants.FamilyName, "Rooms", null);
					AddProperty(Constants.CategoryName, "Rooms", null);
				}
				else
				{
					AddProperty(Constants.CategoryName, m_type, strGroup);
				}

				//Name
				IntPtr Name = IntPtr.Zero;
				IfcEngine.sdaiGetAttrBN(iInstance, Encoding.Unicode.GetBytes("Name"), IfcEngine.sdaiUNICODE, out Name);
				string strName = System.Runtime.InteropServices.Marshal.PtrToStringUni(Name);
				// An empty name falls back to the type, e.g. "IfcWall NoName".
				if (string.IsNullOrEmpty(strName))
					strName = m_type + " NoName";

				if (m_type != "IfcSpace")
				{
					AddProperty(Constants.Name, strName, strGroup);
				}

				//Global ID
				IntPtr Id = IntPtr.Zero;
				// Kept in m_batid so the scene can register the element under it after
				// construction.
				IfcEngine.sdaiGetAttrBN(iInstance, Encoding.Unicode.GetBytes("GlobalID"), IfcEngine.sdaiUNICODE, out Id);
				m_batid = System.Runtime.InteropServices.Marshal.PtrToStringUni(Id);
				AddProperty("GlobalID", m_batid, strGroup);

				//Description
				IntPtr Description = IntPtr.Zero;
				IfcEngine.sdaiGetAttrBN(iInstance, Encoding.Unicode.GetBytes("Description"), IfcEngine.sdaiUNICODE, out Description);
				string strDescription = System.Runtime.InteropServices.Marshal.PtrToStringUni(Description);

				// A null description becomes "" in AddProperty, so this property is present on
				// every element read.
				AddProperty("Description", strDescription, strGroup);

				if (m_type == "IfcSpace")
				{
					IntPtr LongName = IntPtr.Zero;
					IfcEngine.sdaiGetAttrBN(iInstance, Encoding.Unicode.GetBytes("LongName"), IfcEngine.sdaiUNICODE, out LongName);
					string strLongName = System.Runtime.InteropServices.Marshal.PtrToStringUni(LongName);
					// An empty LongName keeps the plain name, and a differing one gives
					// "LongName[Name]". When the two are equal, the plain name is used.
					if (string.IsNullOrEmpty(strLongName))
					{
						AddProperty(Constants.Name, strName, strGroup);
					}
					else if (strLongName != strName)
					{
						AddProperty(Constants.Name, String.Format("{0}[{1}]", strLongName, strName), strGroup);
					}
					else
					{
						AddProperty(Constants.Name, strName, strGroup);
					}
				}

				// Elevation is read as invariant-culture text and divided by the scene scale; text
				// that is not numeric makes Single.Parse throw. Both elevation fields get the same
				// value.
				if (m_type == "IfcBuildingStorey")
				{
					IntPtr pszElevation = IntPtr.Zero;
					IfcEngine.sdaiGetAttrBN(iInstance, Encoding.Unicode.GetBytes("Elevation"), IfcEngine.sdaiUNICODE, out pszElevation);
					// Storeys without an Elevation value get neither the property nor a level; if
					// no storey has one, AddLevelsAndGrids skips the level list.
					if (pszElevation != IntPtr.Zero)
					{
						string strElevation = System.Runtime.InteropServices.Marshal.PtrToStringUni(pszElevation);
						AddProperty("Elevation", strElevation, strGroup);
						// Example: the text "3000" with a scene scale of 1000 gives elevation 3.
						// The scale comes from AddDescriptor; with the field's default of 1 the
						// value is kept unchanged.
						scene.vLevels.Add(new Level
						{
							name = string.IsNullOrEmpty(strName) ? "Building Storey" : strName,
							elevation = Single.Parse(strElevation, CultureInfo.InvariantCulture)/(float)scale,
							project_elevation = Single.Parse(strElevation, CultureInfo.InvariantCulture)/(float)scale
						});
					}
				}

			}

			// Relation-based properties are added after the element's own attributes, so they
			// follow them in the component.
			AddMoreProperties(iInstance);
			CalculateGuid();
		}

		/// <summary>
		/// Compares exact entity types only, so subtypes of strType do not match.
		/// </summary>
		private bool IsInstanceOf(long iInstance, string strType)
		{
			long iTypeSpace = IfcEngine.sdaiGetInstanceType(iInstance);
			// Looks the type up in the model of the static loader scene, not of any scene passed
			// in, so GetModel must already return the loaded model.
			long iTypeBaseMat = IfcEngine.sdaiGetEntity(vizIFC_Loader.m_scene.GetModel().Model, Encoding.Unicode.GetBytes(strType));
			if (iTypeSpace == iTypeBaseMat)
			{
				return true;
			}
			return false;
		}

		/// <summary>
		/// Follows the IsDefinedBy relations. Only by-properties relations contribute; other
		/// relation types are ignored.
		/// </summary>
		private void AddMoreProperties(long iChildInstance)
		{
			//1. Property Sets
			IntPtr setD = IntPtr.Zero;
			// IsDefinedBy is read as an aggregate of relation instances, walked by position from 0
			// up to its member count.
			IfcEngine.sdaiGetAttrBN(iChildInstance, Encoding.Unicode.GetBytes("IsDefinedBy"), IfcEngine.sdaiAGGR, out setD);
			long setCount = IfcEngine.sdaiGetMemberCount((long)setD);
			for (long j = 0; j < setCount; j++)
			{
				long iPSetRel = 0;
				IfcEngine.engiGetAggrElement((long)setD, j, IfcEngine.sdaiINSTANCE, out iPSetRel);

				if (IsInstanceOf(iPSetRel, "IFCRELDEFINESBYPROPERTIES"))
				{
					LoadRelDefinesByProperties(iPSetRel);

				}
			}
		}

		private void LoadRelDefinesByProperties(long iInstance)
		{
			IntPtr RelatingPropertyDefinition = IntPtr.Zero;
			// The related definition is read as an instance handle into an IntPtr and converted
			// back with ToInt64 for each engine call.
			IfcEngine.sdaiGetAttrBN(iInstance, Encoding.Unicode.GetBytes("RelatingPropertyDefinition"), IfcEngine.sdaiINSTANCE, out RelatingPropertyDefinition);

			string strGroup = string.Empty;
			string sValue = string.Empty;

			// Quantity sets and property sets are handled separately; each branch returns when
			// done. Definitions of any other type add nothing.
			if (IsInstanceOf(RelatingPropertyDefinition.ToInt64(), "IFCELEMENTQUANTITY"))
			{
				// The set's own Name becomes the group, so every quantity of one set lands in the
				// same group. A definition with handle 0 gives an empty group.
				strGroup = BuildItemText(RelatingPropertyDefinition.ToInt64());

				IntPtr Quantities = IntPtr.Zero;
				IfcEngine.sdaiGetAttrBN(RelatingPropertyDefinition.ToInt64(), Encoding.Unicode.GetBytes("Quantities"), IfcEngine.sdaiAGGR, out Quantities);
				if (Quantities == IntPtr.Zero)
				{
					return;
				}

				long nHasProperties = IfcEngine.sdaiGetMemberCount((long)Quantities);
				for (long i = 0; i < nHasProperties; i++)
				{
					long propertyI = 0;
					IfcEngine.engiGetAggrElement((long)Quantities, i, IfcEngine.sdaiINSTANCE, out propertyI);
					string name = string.Empty;

					if (IsInstanceOf(propertyI, "IFCQUANTITYLENGTH"))
					{
						name = BuildPropertyText(propertyI, "IFCQUANTITYLENGTH", out sValue);
					}
					else if (IsInstanceOf(propertyI, "IFCQUANTITYAREA"))
					{
						name = BuildPropertyText(propertyI, "IFCQUANTITYAREA", out sValue);
					}
					else if (IsInstanceOf(propertyI, "IFCQUANTITYVOLUME"))
					{
						name = BuildPropertyText(propertyI, "IFCQUANTITYVOLUME", out sValue);
					}
					else if (IsInstanceOf(propertyI, "IFCQUANTITYCOUNT"))
					{
						name = BuildPropertyText(propertyI, "IFCQUANTITYCOUNT", out sValue);
					}
					else if (IsInstanceOf(propertyI, "IFCQUANTITYWEIGHT"))
					{
						// This key must stay spelled exactly like the matching case label in
						// BuildPropertyText, or that call throws.
						name = BuildPropertyText(propertyI, "IFCQUANTITYWEIGTH", out sValue);
					}
					else if (IsInstanceOf(propertyI, "IFCQUANTITYTIME"))
					{
						name = BuildPropertyText(propertyI, "IFCQUANTITYTIME", out sValue);
					}

					// Quantities whose type is not listed above leave name empty and are skipped.
					if (!string.IsNullOrEmpty(name))
					{
						AddProperty(name, sValue, strGroup);
					}
				}

				return;
			}

			if (IsInstanceOf(RelatingPropertyDefinition.ToInt64(), "IFCPROPERTYSET"))
			{
				strGroup = BuildItemText(RelatingPropertyDefinition.ToInt64());

				IntPtr HasProperties = IntPtr.Zero;
				IfcEngine.sdaiGetAttrBN(RelatingPropertyDefinition.ToInt64(), Encoding.Unicode.GetBytes("HasProperties"), IfcEngine.sdaiAGGR, out HasProperties);
				if (HasProperties == IntPtr.Zero)
				{
					return;
				}

				long nHasProperties = IfcEngine.sdaiGetMemberCount((long)HasProperties);
				for (long i = 0; i < nHasProperties; i++)
				{
					long iProp = 0;
					IfcEngine.engiGetAggrElement((long)HasProperties, i, IfcEngine.sdaiINSTANCE, out iProp);
					// Only single-value properties are read; every other property type in the set
					// is skipped without a message.
					if (IsInstanceOf(iProp, "IFCPROPERTYSINGLEVALUE"))
					{
						string name = BuildPropertyText(iProp, "IFCPROPERTYSINGLEVALUE", out sValue);

						if (!string.IsNullOrEmpty(name))
						{
							AddProperty(name, sValue, strGroup);
						}
					}
				}

				return;
			}
		}

		/// <summary>
		/// Returns the property's name and writes the value followed by a space and the unit into
		/// svalue. With no unit, this leaves a trailing space, e.g. "3.5 ". When the instance gives
		/// no unit, the model-wide unit from the units dictionary is used where one exists. An
		/// unrecognised strProperty throws.
		/// </summary>
		public static String BuildPropertyText(long iInstance, String strProperty, out string svalue)
		{
			// svalue is cleared first, so the early return for instance 0 still leaves it assigned
			// and empty.
			svalue = string.Empty;
			string value = string.Empty;

			// Instance 0 returns an empty name, so callers skip it.
			if (iInstance == 0)
			{
				return string.Empty;
			}

			// baseType Type:
			long iTypeSpace = IfcEngine.sdaiGetInstanceType(iInstance);
			IntPtr pszBaseTypeName = IntPtr.Zero;
			IfcEngine.engiGetEntityName(iTypeSpace, IfcEngine.sdaiUNICODE, out pszBaseTypeName);
			String strBaseTypeName = System.Runtime.InteropServices.Marshal.PtrToStringUni(pszBaseTypeName);

			// Name:
			IntPtr Name = IntPtr.Zero;
			IfcEngine.sdaiGetAttrBN(iInstance, Encoding.Unicode.GetBytes("Name"), IfcEngine.sdaiUNICODE, out Name);
			string strName = System.Runtime.InteropServices.Marshal.PtrToStringUni(Name);

			string strUnit = string.Empty;
			IntPtr Unit = IntPtr.Zero;
			IfcEngine.sdaiGetAttrBN(iInstance, Encoding.Unicode.GetBytes("Unit"), IfcEngine.sdaiUNICODE, out Unit);
			if (Unit != IntPtr.Zero)
			{
				strUnit = System.Runtime.InteropServices.Marshal.PtrToStringUni(Unit);
			}

			//special properties:
			switch (strProperty)
			{
				case "IFCQUANTITYLENGTH":
					IntPtr LengthValue = IntPtr.Zero;
					IfcEngine.sdaiGetAttrBN(iInstance, Encoding.Unicode.GetBytes("LengthValue"), IfcEngine.sdaiUNICODE, out LengthValue);
					value = System.Runtime.InteropServices.Marshal.PtrToStringUni(LengthValue);
					// Example: LengthValue "2.4" with no Unit and a LENGTHUNIT entry named "m"
					// gives svalue "2.4 m". _dicUnits must already be filled by StartExport, or
					// this lookup throws.
					if (string.IsNullOrEmpty(strUnit) && vizIFC_Loader.m_scene._dicUnits.Keys.Contains("LENGTHUNIT"))
					{
						strUnit = vizIFC_Loader.m_scene._dicUnits["LENGTHUNIT"].Name;
					}
					break;

				case "IFCQUANTITYAREA":
					IntPtr AreaValue = IntPtr.Zero;
					IfcEngine.sdaiGetAttrBN(iInstance, Encoding.Unicode.GetBytes("AreaValue"), IfcEngine.sdaiUNICODE, out AreaValue);
					value = System.Runtime.InteropServices.Marshal.PtrToStringUni(AreaValue);
					if (string.IsNullOrEmpty(strUnit) && vizIFC_Loader.m_scene._dicUnits.Keys.Contains("AREAUNIT"))
					{
						strUnit = vizIFC_Loader.m_scene._dicUnits["AREAUNIT"].Name;
					}
					break;
				case "IFCQUANTITYVOLUME":
					IntPtr VolumeValue = IntPtr.Zero;
					IfcEngine.sdaiGetAttrBN(iInstance, Encoding.Unicode.GetBytes("VolumeValue"), IfcEngine.sdaiUNICODE, out VolumeValue);
					value = System.Runtime.InteropServices.Marshal.PtrToStringUni(VolumeValue);
					if (string.IsNullOrEmpty(strUnit) && vizIFC_Loader.m_scene._dicUnits.Keys.Contains("VOLUMEUNIT"))
					{
						strUnit = vizIFC_Loader.m_scene._dicUnits["VOLUMEUNIT"].Name;
					}
					break;
				// Counts get no fallback unit, so a count of 4 with no Unit gives "4 ".
				case "IFCQUANTITYCOUNT":
					IntPtr CountValue = IntPtr.Zero;
					IfcEngine.sdaiGetAttrBN(iInstance, Encoding.Unicode.GetBytes("CountValue"), IfcEngine.sdaiUNICODE, out CountValue);
					value = System.Runtime.InteropServices.Marshal.PtrToStringUni(CountValue);
					break;
				case "IFCQUANTITYWEIGTH":
					IntPtr WeigthValue = IntPtr.Zero;
					IfcEngine.sdaiGetAttrBN(iInstance, Encoding.Unicode.GetBytes("WeightValue"), IfcEngine.sdaiUNICODE, out WeigthValue);
					value = System.Runtime.InteropServices.Marshal.PtrToStringUni(WeigthValue);
					if (string.IsNullOrEmpty(strUnit) && vizIFC_Loader.m_scene._dicUnits.Keys.Contains("MASSUNIT"))
					{
						strUnit = vizIFC_Loader.m_scene._dicUnits["MASSUNIT"].Name;
					}
					break;
				case "IFCQUANTITYTIME":
					IntPtr TimeValue = IntPtr.Zero;
					IfcEngine.sdaiGetAttrBN(iInstance, Encoding.Unicode.GetBytes("TimeValue"), IfcEngine.sdaiUNICODE, out TimeValue);
					value = System.Runtime.InteropServices.Marshal.PtrToStringUni(TimeValue);
					if (string.IsNullOrEmpty(strUnit) && vizIFC_Loader.m_scene._dicUnits.Keys.Contains("TIMEUNIT"))
					{
						strUnit = vizIFC_Loader.m_scene._dicUnits["TIMEUNIT"].Name;
					}
					break;
				// Single values also get no fallback unit; NominalValue is read as text, and only
				// the instance's own Unit attribute is appended.
				case "IFCPROPERTYSINGLEVALUE":
					IntPtr NominalValue = IntPtr.Zero;
					IfcEngine.sdaiGetAttrBN(iInstance, Encoding.Unicode.GetBytes("NominalValue"), IfcEngine.sdaiUNICODE, out NominalValue);
					value = System.Runtime.InteropServices.Marshal.PtrToStringUni(NominalValue);
					break;
				default:
					throw new Exception("Unknown property.");
			}

			svalue = value + " " + strUnit;
			return strName;
		}

		/// <summary>
		/// Returns the instance's Name, used as the group of a property or quantity set. A zero
		/// handle gives an empty string, and a Name the engine does not return gives null from
		/// PtrToStringUni.
		/// </summary>
		public static String BuildItemText(long iInstance)
		{
			if (iInstance == 0)
			{
				return string.Empty;
			}

			// Name:
			IntPtr Name = IntPtr.Zero;
			IfcEngine.sdaiGetAttrBN(iInstance, Encoding.Unicode.GetBytes("Name"), IfcEngine.sdaiUNICODE, out Name);
			return System.Runtime.InteropServices.Marshal.PtrToStringUni(Name);
		}


		#endregion

		#region //Private methods
		/// <summary>
		/// Null values are stored as empty strings, and all strings go through the shared scene
		/// string store.
		/// </summary>
		private void AddProperty(string s_name, string s_value, string s_group)
		{
			s_value = string.IsNullOrEmpty(s_value) ? "" : s_value;
			AddProperty(vizIFC_Loader.m_scene.m_StringsStore, s_name, s_value, s_group);
		}
		#endregion
	}
}
