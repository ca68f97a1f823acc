/*
 * Defines the numeric codes of the export format. VIMEXP_TYPE tags each written object kind with a
 * 16-bit value, NodeType classifies scene-tree nodes, and MaterialType lists material categories.
 */
namespace vim
{
    namespace Vimexp2
    {
        /// <summary>
        /// Backed by ushort to match what IVIMEXP_Object.VIMEXP_object_type returns; every value
        /// from 0 to 14 is given explicitly, so reordering members does not renumber them.
        /// </summary>
        public enum VIMEXP_TYPE : ushort
        {
            HEADER = 0,
            SCENE_DESCRIPTOR = 1,
            TEXTURE = 2,
            MATERIAL = 3,
            MESH = 4,
            LEVEL = 5,
            OBJECT_DESCRIPTOR = 6,
            MESH_OBJECT = 7,
            GRID = 8,
            POS_COMPONENT = 9,
            PROP_COMPONENT = 10,
            STRING_DICTIONARY = 11,
            LIGHT_COMPONENT = 12,
            MATERIAL_LINKER = 13,
            PAHSES = 14,
        }

        /// <summary>
        /// The hex literals are plain integers from 0 to 11, so for example Category (0xb) is 11.
        /// </summary>
        public enum NodeType
        {
            None = 0x0,
            File = 0x1,
            Layer = 0x2,
            Collection = 0x3,
            Family = 0x4,
            CompositeObject = 0x5,
            Insert = 0x6,
            Geometry = 0x7,
            Light = 0x8,
            Block = 0x9,
            RevitGroup = 0xa,
            Category = 0xb,
        };

        /// <summary>
        /// No explicit values, so members number from 0 in declaration order: GENERIC is 0, UNKNOWN
        /// is 14 and GRASS_HIGH is 17. Inserting a member shifts every value after it.
        /// </summary>
        public enum MaterialType
        {
            GENERIC, // Generic (Opaque)
            CERAMIC, // Ceramic
            CONCRETE, // Concrete
            DECAL, // Decal
            GLAZING, // Glazing
            WOOD, // Wood
            MASONRYCMU, // Masonry
            METAL, // Metal
            MIRROR, // Mirror
            PLASTIC, // Plastic
            GLASS, //Transparent
            STONE, // Stone
            PAINT, //Paint
            WATER, // Water
            UNKNOWN,
            GRASS_LOW,
            GRASS_MID,
            GRASS_HIGH
        }
    } // Vimexp2
} // vim
