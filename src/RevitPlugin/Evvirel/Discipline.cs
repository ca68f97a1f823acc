/*
 * Maps a Revit built-in category to the disciplines it belongs to, and returns the result as a
 * decimal string of bit flags. The static constructor copies five fixed category arrays, one per
 * discipline, into integer hash sets once. GetDiscipineAsString then tests the category against
 * each set and ORs in the matching flag. A category can sit in several sets, so the result is a
 * combination of flags. A category found in no set yields "0" and a log message.
 */
using Autodesk.Revit.DB;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Evvirel
{
    static class Discipline
    {
        /// <summary>
        /// Each flag is a distinct power of two, so flags can be ORed together without overlap, and
        /// NONE is the empty combination.
        /// </summary>
        public enum discipline_type
        {
            NONE = 0,

            ARCHITECTURE = 1,

            STRUCTURE = 2,

            MECHANICAL = 4,

            ELECTRICAL = 8,

            PIPES = 16,

        }

        /// <summary>
        /// Categories counted as architecture. Some entries are raw negative numbers cast to
        /// BuiltInCategory rather than named members. Repeated entries, such as
        /// OST_DetailComponents listed twice, have no effect once copied into m_architecture.
        /// </summary>
        static BuiltInCategory[] architecture = {
            BuiltInCategory.OST_Areas,
            BuiltInCategory.OST_Casework,
            BuiltInCategory.OST_Ceilings,
            BuiltInCategory.OST_Columns,
            BuiltInCategory.OST_CurtainWallPanels,
            (BuiltInCategory)(-2000090),
            BuiltInCategory.OST_CurtainWallMullions,
            BuiltInCategory.OST_DetailComponents, BuiltInCategory.OST_DetailComponents,
            BuiltInCategory.OST_Doors,
            BuiltInCategory.OST_ElectricalEquipment,
            BuiltInCategory.OST_ElectricalFixtures,
            BuiltInCategory.OST_Entourage,
            BuiltInCategory.OST_Floors,
            BuiltInCategory.OST_Furniture,
            BuiltInCategory.OST_FurnitureSystems,
            BuiltInCategory.OST_GenericModel,
            BuiltInCategory.OST_LightingFixtures,
            BuiltInCategory.OST_Lines,
            BuiltInCategory.OST_Mass,
            BuiltInCategory.OST_MechanicalEquipment,
            BuiltInCategory.OST_Parking,
            BuiltInCategory.OST_Parts,
            BuiltInCategory.OST_Planting,
            BuiltInCategory.OST_PlumbingFixtures,
            (BuiltInCategory)(-2000175),
            BuiltInCategory.OST_Ramps,
            BuiltInCategory.OST_RasterImages,
            BuiltInCategory.OST_Roads,
            BuiltInCategory.OST_Roofs,
            BuiltInCategory.OST_ShaftOpening,
            BuiltInCategory.OST_Site,
            BuiltInCategory.OST_SpecialityEquipment,
            BuiltInCategory.OST_Stairs,
            BuiltInCategory.OST_StructuralColumns,
            BuiltInCategory.OST_StructuralFoundation,
            BuiltInCategory.OST_StructuralFraming,
            BuiltInCategory.OST_Topography,
            BuiltInCategory.OST_Walls,
            BuiltInCategory.OST_Windows,
            (BuiltInCategory)(-2000920), (BuiltInCategory)(-2000919),
            (BuiltInCategory)(-2001263),
            (BuiltInCategory)(-2001391), (BuiltInCategory)(-2001390),
            (BuiltInCategory)(-2000175), BuiltInCategory.OST_StairsRailing,
            (BuiltInCategory)(-2000946), (BuiltInCategory)(-2000123), (BuiltInCategory)(-2000947),
    };

        /// <summary>
        /// Categories counted as structure. A category may appear in several arrays: OST_Walls is
        /// also in architecture, so a wall reports both flags.
        /// </summary>
        static BuiltInCategory[] structure = {
            BuiltInCategory.OST_Columns,
            BuiltInCategory.OST_DetailComponents,
            BuiltInCategory.OST_Floors,
            BuiltInCategory.OST_GenericModel,
            BuiltInCategory.OST_Lines,
            BuiltInCategory.OST_Mass,
            BuiltInCategory.OST_Parts,
            BuiltInCategory.OST_Ramps,
            BuiltInCategory.OST_RasterImages,
            BuiltInCategory.OST_Roofs,
            BuiltInCategory.OST_ShaftOpening,
            BuiltInCategory.OST_Stairs,
            (BuiltInCategory)(-2009632), (BuiltInCategory)(-2009631),
            BuiltInCategory.OST_StructuralColumns,
            (BuiltInCategory)(-2009030),
            (BuiltInCategory)(-2009017), (BuiltInCategory)(-2009016),
            BuiltInCategory.OST_StructuralFoundation,
            BuiltInCategory.OST_StructuralFraming,
            (BuiltInCategory)(-2009009), BuiltInCategory.OST_Rebar,
            BuiltInCategory.OST_StructuralStiffener,
            BuiltInCategory.OST_StructuralTruss,
            BuiltInCategory.OST_Walls,
            (BuiltInCategory)(-2000920), (BuiltInCategory)(-2000919),
            (BuiltInCategory)(-2001263),
    };

        /// <summary>
        /// Mechanical categories. OST_MechanicalEquipment is also listed under architecture and
        /// pipes, so it reports 1 | 4 | 16 = 21.
        /// </summary>
        static BuiltInCategory[] mechanical = {
            BuiltInCategory.OST_Areas,
            BuiltInCategory.OST_DetailComponents,
            BuiltInCategory.OST_DuctAccessory,
            BuiltInCategory.OST_DuctFitting,
            BuiltInCategory.OST_DuctInsulations,
            BuiltInCategory.OST_DuctLinings,
            BuiltInCategory.OST_PlaceHolderDucts,
            BuiltInCategory.OST_DuctSystem,
            BuiltInCategory.OST_FlexDuctCurves,
            (BuiltInCategory)(-2008065),
            BuiltInCategory.OST_Lines,
            BuiltInCategory.OST_Mass,
            BuiltInCategory.OST_MechanicalEquipment,
            BuiltInCategory.OST_Parts,
            BuiltInCategory.OST_RasterImages,
            BuiltInCategory.OST_DuctCurves,
            BuiltInCategory.OST_DuctTerminal,
    };

        /// <summary>
        /// Electrical categories. OST_Lines, OST_Mass, OST_Parts and OST_RasterImages appear in all
        /// five arrays, so each of them reports 1 + 2 + 4 + 8 + 16 = 31.
        /// </summary>
        static BuiltInCategory[] electrical = {
            BuiltInCategory.OST_Areas,
            BuiltInCategory.OST_CableTray,
            BuiltInCategory.OST_CableTrayFitting,
            BuiltInCategory.OST_CommunicationDevices,
            BuiltInCategory.OST_ConduitFitting,
            BuiltInCategory.OST_Conduit,
            BuiltInCategory.OST_DataDevices,
            BuiltInCategory.OST_ElectricalEquipment,
            BuiltInCategory.OST_ElectricalFixtures,
            BuiltInCategory.OST_FireAlarmDevices,
            BuiltInCategory.OST_LightingDevices,
            BuiltInCategory.OST_LightingFixtures,
            BuiltInCategory.OST_Lines,
            BuiltInCategory.OST_Mass,
            BuiltInCategory.OST_NurseCallDevices,
            BuiltInCategory.OST_Parts,
            BuiltInCategory.OST_RasterImages,
            BuiltInCategory.OST_SecurityDevices,
            BuiltInCategory.OST_TelephoneDevices,
            BuiltInCategory.OST_Wire,
            (BuiltInCategory)(-2001121),
    };

        /// <summary>
        /// Pipe categories. OST_Areas is here and in the architecture, mechanical and electrical
        /// arrays but not in structure, which gives 1 + 4 + 8 + 16 = 29.
        /// </summary>
        static BuiltInCategory[] pipes = {
            BuiltInCategory.OST_Areas,
            BuiltInCategory.OST_DetailComponents,
            BuiltInCategory.OST_FlexPipeCurves,
            (BuiltInCategory)(-2008071),
            (BuiltInCategory)(-2008052),
            BuiltInCategory.OST_Lines,
            BuiltInCategory.OST_Mass,
            BuiltInCategory.OST_MechanicalEquipment,
            BuiltInCategory.OST_Parts,
            BuiltInCategory.OST_PlumbingFixtures,
            BuiltInCategory.OST_RasterImages,
            BuiltInCategory.OST_Sprinklers,
            BuiltInCategory.OST_PipeAccessory,
            BuiltInCategory.OST_PipeFitting,
            BuiltInCategory.OST_PipeInsulations,
            BuiltInCategory.OST_PlaceHolderPipes,
            (BuiltInCategory)(-2008046),
            (BuiltInCategory)(-2008163),
            BuiltInCategory.OST_PipeCurves,
    };

        /// <summary>
        /// Lookup sets holding each array's categories as int values. Lookups compare the int value
        /// of the category, so a named member and a raw cast with the same number match the same
        /// entry.
        /// </summary>
        static HashSet<int> m_architecture = new HashSet<int>();
        static HashSet<int> m_structure = new HashSet<int>();
        static HashSet<int> m_mechanical = new HashSet<int>();
        static HashSet<int> m_electrical = new HashSet<int>();
        static HashSet<int> m_pipes = new HashSet<int>();

        /// <summary>
        /// Runs once before the class is first used. The field initializers have already built the
        /// arrays and the empty sets by then, so each loop can copy its array. HashSet.Add ignores
        /// a value that is already present, which absorbs repeated array entries.
        /// </summary>
        static Discipline()
        {
            foreach (var cat in architecture)
                m_architecture.Add((int)cat);
            foreach (var cat in structure)
                m_structure.Add((int)cat);
            foreach (var cat in mechanical)
                m_mechanical.Add((int)cat);
            foreach (var cat in electrical)
                m_electrical.Add((int)cat);
            foreach (var cat in pipes)
                m_pipes.Add((int)cat);
        }

        /// <summary>
        /// Tests all five sets independently, so membership accumulates instead of stopping at the
        /// first match. Example: OST_Walls is in m_architecture and m_structure, so res becomes 1 |
        /// 2 = 3 and the method returns "3".
        /// </summary>
        public static string GetDiscipineAsString(BuiltInCategory cat)
        {
            int res = 0;
            if (m_architecture.Contains((int)cat))
                res |= (int)discipline_type.ARCHITECTURE;
            if (m_structure.Contains((int)cat))
                res |= (int)discipline_type.STRUCTURE;
            if (m_mechanical.Contains((int)cat))
                res |= (int)discipline_type.MECHANICAL;
            if (m_electrical.Contains((int)cat))
                res |= (int)discipline_type.ELECTRICAL;
            if (m_pipes.Contains((int)cat))
                res |= (int)discipline_type.PIPES;

            // A category in none of the sets leaves res at 0. The method logs the category and
            // still returns "0" rather than failing.
            if (res == (int)discipline_type.NONE)
                amazon.lib.Log.WriteOnce(string.Format("No discipline for cat : '{0}'", cat.ToString()));
            // Converts the int mask rather than the enum, so the string is a number such as "29",
            // never a flag name.
            return res.ToString();
        }
    }
}
