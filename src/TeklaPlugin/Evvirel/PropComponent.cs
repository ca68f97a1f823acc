/*
 * Builds a list of display properties for a Tekla bolt array, rebar set or part and passes each
 * name, value and group to the base class through the scene string store. Distances are formatted
 * in the current unit system, and profiles are converted to current units. A static initialiser
 * reads the catalog's user property definitions into three name lists grouped by type. The
 * bolt-array and part constructors pass these lists to the model's report query. Each constructor
 * adds name and category first, then its object-specific fields and the model GUID as Id, and ends
 * with CalculateGuid.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Tekla.Structures.Catalogs;
using Tekla.Structures.Dialog;
using TeklaHandler = Tekla.Structures.Dialog.UIControls;
using List_T = System.Collections.Generic.List<int>;
using TS = Tekla.Structures;
using TSM = Tekla.Structures.Model;
using TSD = Tekla.Structures.Datatype;
using vimexp;
using vim.Vimexp2;


namespace Evvirel
{
    /// <summary>
    /// Collects displayable properties per model object and registers them in the scene string
    /// store.
    /// </summary>
    class PropComponent : vProp_Component
    {
        /// <summary>
        /// Name lists passed to GetAllReportProperties; they are filled by InitUserPropsArray,
        /// which must run before any constructor or user attributes come back empty.
        /// </summary>
        static ArrayList m_user_prop_names_string = new ArrayList();
        static ArrayList m_user_prop_names_double = new ArrayList();
        static ArrayList m_user_prop_names_int = new ArrayList();

        //--------------------------------------------------------
        static string ConvertDistance(double dInput)
        {
            String sOutput;
            // The value is wrapped as a Distance so that its text follows the unit type currently
            // selected in the environment.
            var dist = new TSD.Distance(dInput);
            // Inch and foot settings give fractional feet-and-inches text; every other unit type
            // gives a decimal string.
            if (TSD.Distance.CurrentUnitType == TSD.Distance.UnitType.Inch ||
                TSD.Distance.CurrentUnitType == TSD.Distance.UnitType.Foot)
            {
                sOutput = dist.ToFractionalFeetAndInchesString();
            }
            else
            {
                sOutput = dist.ToDecimalString();
            }
            return sOutput;
        }
        /// <summary>
        /// Falls back to the raw profile text when conversion to current units fails.
        /// </summary>
        static string ConvertProfileString(string sInput)
        {
            String sOutput = null;
            // The converted text comes back through the ref argument; when the call reports
            // failure, sOutput may still be null, so the input is returned instead.
            bool bOK = ProfileConversion.ConvertToCurrentUnits(sInput, ref sOutput);
            if (bOK == true)
                return sOutput;
            else
                return sInput;
        }

        //---------------------------------------------------

        public static void InitUserPropsArray()
        {
            HashSet<string> property_names_string = new HashSet<string>();
            HashSet<string> property_names_double = new HashSet<string>();
            HashSet<string> property_names_int = new HashSet<string>();
            {
                CatalogHandler catalogHandler = new CatalogHandler();

                // Cleared first so repeated calls do not duplicate names.
                m_user_prop_names_string.Clear();
                m_user_prop_names_double.Clear();
                m_user_prop_names_int.Clear();
                {
                    // Without a catalog connection the three lists stay empty, because they were
                    // cleared just above.
                    if (catalogHandler.GetConnectionStatus())
                    {
                        // Enumerate the user property items
                        UserPropertyItemEnumerator enumerator = catalogHandler.GetUserPropertyItems();
                        // Each catalog item is added to exactly one of the three lists, based on
                        // its Type.
                        while (enumerator.MoveNext())
                        {
                            UserPropertyItem item = enumerator.Current;
                            // Names are grouped by type, since the report query takes separate
                            // string, double and integer lists; unknown types are queried as
                            // strings.
                            switch (item.Type)
                            {
                                case Tekla.Structures.PropertyTypeEnum.TYPE_INT:
                                    m_user_prop_names_int.Add(item.Name);
                                    break;
                                case Tekla.Structures.PropertyTypeEnum.TYPE_DOUBLE:
                                    m_user_prop_names_double.Add(item.Name);
                                    break;
                                default:
                                    m_user_prop_names_string.Add(item.Name);
                                    break;
                            }
                        }

                        foreach (string name in property_names_string)
                        {
                            m_user_prop_names_string.Add(name);
                        }

                        foreach (string name in property_names_double)
                        {
                            m_user_prop_names_string.Add(name);
                        }

                        foreach (string name in property_names_int)
                        {
                            m_user_prop_names_string.Add(name);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Only name and category are guaranteed; a failure midway keeps properties added so far,
        /// and the id and GUID are still set after the catch.
        /// </summary>
        public PropComponent(TSM.BoltArray boltarray, TSM.ModelObject modelObject)
        {
            // These hold the phase and the two spacing lists, which are built up inside the try.
            TSM.Phase phase = null;
            string sPointAX = "";
            string sPointAY = "";
            AddProperty(vim.Constants.Name, "Bolt Array", null);
            AddProperty(vim.Constants.CategoryName, modelObject.GetType().Name, null);
            try { 
            // Bolt size and every length below go through ConvertDistance, so they read in the
            // current units and not as raw numbers.
            AddProperty("Bolt Size", ConvertDistance(boltarray.BoltSize), null);
            AddProperty("Bolt Standart", boltarray.BoltStandard, null);
            AddProperty("Bolt Type", boltarray.BoltType.ToString(), null);
            AddProperty("Cut Length", ConvertDistance(boltarray.CutLength), null);
            AddProperty("Extra Length", ConvertDistance(boltarray.ExtraLength), null);
            AddProperty("Length", ConvertDistance(boltarray.Length), null);
            AddProperty("Tolerance", ConvertDistance(boltarray.Tolerance), null);
            // Each X spacing is formatted and followed by "; ", so two spacings give "<first>;
            // <second>; ", and the trailing separator stays in the stored value.
            for (int i = 0; i < boltarray.GetBoltDistXCount(); i++)
            {
                sPointAX = sPointAX + ConvertDistance(boltarray.GetBoltDistX(i)) + "; ";
            }
            // A non-empty list always ends with "; ", so length above 2 means at least one
            // distance was added.
            if (sPointAX.Length > 2)
                AddProperty("Bolt dits X", sPointAX, "Bolt Group");

            // Y spacings are joined the same way and also grouped under "Bolt Group".
            for (int i = 0; i < boltarray.GetBoltDistYCount(); i++)
            {
                sPointAY = sPointAY + ConvertDistance(boltarray.GetBoltDistY(i)) + "; ";
            }
            if (sPointAY.Length > 2)
                AddProperty("Bolt dits Y", sPointAY, "Bolt Group");

            // GetPhase returns false when no phase is available; in that case CreatedPhaseId is
            // simply not added.
            if (boltarray.GetPhase(out phase))
            {
                AddProperty("CreatedPhaseId", phase.PhaseNumber.ToString(), null);
            }

                // The same table is reused for user properties, so it is cleared in between.
                Hashtable dictInfoUser = new Hashtable();
                // The query receives all three typed name lists and fills the table with
                // name-to-value pairs; if it returns false, no user-defined attributes are added.
                if (modelObject.GetAllReportProperties(m_user_prop_names_string, m_user_prop_names_double, m_user_prop_names_int, ref dictInfoUser))
                {
                    foreach (DictionaryEntry item in dictInfoUser)
                    {
                        // Keys and values are stored as their ToString text, whatever type the
                        // report returned.
                        AddProperty(item.Key.ToString(), item.Value.ToString(), "User-defined attributes");
                    }
                }
                dictInfoUser.Clear();
                // A name returned by both queries is added again here under the "User Properties"
                // group.
                if (modelObject.GetAllUserProperties(ref dictInfoUser))
                {
                    foreach (DictionaryEntry item in dictInfoUser)
                    {
                        AddProperty(item.Key.ToString(), item.Value.ToString(), "User Properties");
                    }
                }
            }
            catch (Exception exc)
            {
                // The full exception text is logged and construction continues, so the object
                // keeps only the properties added before the failure.
                amazon.lib.Log.Write("During getting props by bolt array exception ocurred: {0}", exc.ToString());
            }
            AddProperty(vim.Constants.Id, modelObject.Identifier.GUID.ToString(), null);
            base.CalculateGuid();
        }

        /// <summary>
        /// Properties for a rebar set; the numbering series is added only when present.
        /// </summary>
        public PropComponent(TSM.Reinforcement reinforcement, TSM.ModelObject modelObject)
        {
            // No try block wraps these calls, so any exception here propagates to the caller. No
            // report or user properties are gathered for rebar.
            AddProperty(vim.Constants.Name, reinforcement.Name, null);
            AddProperty(vim.Constants.CategoryName, modelObject.GetType().Name, null);
            AddProperty("Class", reinforcement.Class.ToString(), null);
            AddProperty("Grade", reinforcement.Grade, null);
            // For example, prefix "R" with start number 1 gives "R-1".
            if (reinforcement.NumberingSeries != null)
                AddProperty("Numbering Series", reinforcement.NumberingSeries.Prefix.ToString() + "-" + reinforcement.NumberingSeries.StartNumber.ToString(), null);


            TSM.Phase phase = null;
            if (reinforcement.GetPhase(out phase))
            {
                AddProperty("CreatedPhaseId", phase.PhaseNumber.ToString(), null);
            }
            AddProperty(vim.Constants.Id, modelObject.Identifier.GUID.ToString(), null);
            base.CalculateGuid();
        }

        /// <summary>
        /// Properties for a part; the id is added before CalculateGuid so the GUID depends on it.
        /// </summary>
        public PropComponent(TSM.Part part, TSM.ModelObject modelObject)
        {
            AddProperty(vim.Constants.Name, part.Name, null);
            AddProperty(vim.Constants.CategoryName, modelObject.GetType().Name, null);
            // Prefix and start number are joined with a space, so prefix "A" with start number 1
            // gives "A 1"; Part Number uses the same form.
            AddProperty("Assembly Number", part.AssemblyNumber.Prefix + " " + part.AssemblyNumber.StartNumber.ToString(), null);
            AddProperty("Part Number", part.PartNumber.Prefix + " " + part.PartNumber.StartNumber.ToString(), null);
            // The ID added here belongs to the part's assembly, not to the part itself.
            AddProperty("Part Identifier Id", part.GetAssembly().Identifier.ID.ToString(), null);
            AddProperty(vim.Constants.Id, modelObject.Identifier.GUID.ToString(), null);
            AddProperty("Finish", part.Finish, null);
            AddProperty("Material", part.Material.MaterialString, null);
            AddProperty("Class", part.Class, null);
            AddProperty("Mark", part.GetPartMark(), null);
            AddProperty("Cast unit type", part.CastUnitType.ToString(), null);
            // The profile falls back to its raw text when unit conversion fails.
            AddProperty("Profile", ConvertProfileString(part.Profile.ProfileString), null);
            if (part.Position != null)
            {
                var position = "Position";
                // The enum value goes into the name and its offset into the value, grouped under
                // "Position".
                AddProperty("Rotation " + part.Position.Rotation.ToString(), ConvertDistance(part.Position.RotationOffset), position);
                AddProperty("Plane " + part.Position.Plane.ToString(), ConvertDistance(part.Position.PlaneOffset), position);
                AddProperty("Depth " + part.Position.Depth.ToString(), ConvertDistance(part.Position.DepthOffset), position);
            }
            TSM.Phase phase = null;
            if (part.GetPhase(out phase))
            {
                AddProperty("CreatedPhaseId", phase.PhaseNumber.ToString(), null);
            }
            // Beams and bent plates each add their own extras; for a beam, thickness comes only
            // from a surface treatment.
            if (modelObject is TSM.Beam)
            {
                TSM.Beam beam = modelObject as TSM.Beam;
                AddProperty("Beam Type", beam.Type.ToString(), null);
                TSM.ModelObjectEnumerator modelObjects = beam.GetSurfaceTreatments();
                // Only the first non-null surface treatment supplies the thickness.
                while (modelObjects.MoveNext() == true)
                {
                    if (modelObjects.Current != null)
                    {
                        TSM.SurfaceTreatment surfaceTreatment = modelObjects.Current as TSM.SurfaceTreatment;
                        AddProperty("Thickness", ConvertDistance(surfaceTreatment.Thickness), null);
                        break;
                    }
                }
            }
            if (modelObject is TSM.BentPlate)
            {
                TSM.BentPlate bentPlate = modelObject as TSM.BentPlate;
                // A bent plate reports its own thickness, which is converted to the current units.
                AddProperty("Thickness", ConvertDistance(bentPlate.Thickness), null);
            }

            // As in the bolt-array constructor, report attributes come first and user properties
            // second, but here there is no try block, so a failing query propagates to the caller.
            Hashtable dictInfoUser = new Hashtable();
            if (modelObject.GetAllReportProperties(m_user_prop_names_string, m_user_prop_names_double, m_user_prop_names_int, ref dictInfoUser))
            {
                foreach (DictionaryEntry item in dictInfoUser)
                {
                    AddProperty(item.Key.ToString(), item.Value.ToString(), "User-defined attributes");
                }
            }
            dictInfoUser.Clear();
            if (modelObject.GetAllUserProperties(ref dictInfoUser))
            {
                foreach (DictionaryEntry item in dictInfoUser)
                {
                    AddProperty(item.Key.ToString(), item.Value.ToString(), "User Properties");
                }
            }

            // The Id was already added near the top, so CalculateGuid sees it along with every
            // other property added above.
            base.CalculateGuid();
        }

        /// <summary>
        /// All property strings go through the shared scene string store, so the scene must exist
        /// before any PropComponent is built.
        /// </summary>
        public bool AddProperty(string s_name, string s_value, string s_group)
        {
            // This forwards to the base overload, which takes the store; the constructors ignore
            // the bool result.
            return base.AddProperty(vimexpProject.m_scene.m_StringsStore, s_name, s_value, s_group);
        }
    }
}
