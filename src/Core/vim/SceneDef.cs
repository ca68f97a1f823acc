/*
 * Holds one whole scene and converts it to and from protocol buffer bytes. A scene has version
 * numbers, an environment, object and collider trees, and lists of blobs, meshes, materials,
 * textures, levels, grids, phases and related records. Three readers share one field table and
 * differ only in where they stop: at the stream's end, after a varint length prefix, or after a
 * length the caller passes. Each reader resets the version and room-index fields, creates any
 * missing lists, then appends or merges every field it reads into the given instance. Serialize
 * writes fields in ascending number order, buffering each nested message first to learn its
 * length.
 */
using System;

namespace vim {
    /// <summary>
    /// Scene definition. This is the top level structure.
    /// All inputs are in meter.
    /// Quaternions: Right hand coordinate system is used, where +X goes to east, and -Y being north, with +Z up (Revit scheme)
    /// </summary>
    public class SceneDef {
        /// <summary>
        /// Raising the major version makes every file with an older major version unsupported.
        /// Raising the minor version keeps older minor versions of the same major readable.
        /// </summary>
        public const int current_major_version = 1;
        /// <summary>
        /// Within this class only IsSupportedVersion reads these two constants. Serialize writes
        /// whatever major_version and minor_version the instance holds, so a writer that wants 1.3
        /// in the file must set those properties itself.
        /// </summary>
        public const int current_minor_version = 3;


        /// <summary>
        /// A file can be read only when its major version matches exactly and its minor version is
        /// no newer than this code's. For example, 1.0 through 1.3 pass, while 1.4, 0.9 and 2.0
        /// fail. No deserializer calls this, so callers must check the version themselves after
        /// reading.
        /// </summary>
        public static bool IsSupportedVersion(int major_version, int minor_version) {
            return major_version == current_major_version && minor_version <= current_minor_version;
        }

        /// <summary>
        /// Field 1, key byte 8. A SceneDef created with new holds 0 here until a reader runs,
        /// because only the readers set the 1.0 default. Serialize on a fresh instance therefore
        /// writes version 0.0, which IsSupportedVersion rejects.
        /// </summary>
        public int major_version { get; set; }
        /// <summary>
        /// Field 2, key byte 16. As with major_version, a later occurrence in the stream overwrites
        /// an earlier one.
        /// </summary>
        public int minor_version { get; set; }
        /// <summary>
        /// Field 3, key byte 26, a single nested message. It stays null when the file lacks the
        /// field, and a null value is simply not written, so code using it must allow for null.
        /// </summary>
        public EnvironmentDef environment { get; set; }
        /// <summary>
        /// Objects tree
        /// </summary>
        public TreeDef tree_objects { get; set; }
        /// <summary>
        /// Colliders tree
        /// </summary>
        public TreeDef tree_colliders { get; set; }
        /// <summary>
        /// Binary data
        /// </summary>
        public System.Collections.Generic.List<BlobDef> blobs { get; set; }
        /// <summary>
        /// Per object transformations 
        /// </summary>
        public System.Collections.Generic.List<ObjectColliderDef> objectsCollider { get; set; }
        /// <summary>
        /// Per Object Descrip ID
        /// </summary>
        public System.Collections.Generic.List<ObjectDescripDef> objectsDescrip { get; set; }
        /// <summary>
        /// Field 9, key byte 74. Each ColliderDef is written as its own keyed record, so the list
        /// order in memory is the order in the file and again after reading.
        /// </summary>
        public System.Collections.Generic.List<ColliderDef> colliders { get; set; }
        /// <summary>
        /// Per Object asset id
        /// </summary>
        public System.Collections.Generic.List<ObjectDef> objects { get; set; }
        /// <summary>
        /// Field 11, key byte 90, one MeshDef per keyed record.
        /// </summary>
        public System.Collections.Generic.List<MeshDef> meshes { get; set; }
        /// <summary>
        /// Field 12, key byte 98, one MaterialDef per keyed record.
        /// </summary>
        public System.Collections.Generic.List<MaterialDef> materials { get; set; }
        /// <summary>
        /// Field 13, key byte 106. lightMaps, textures_dxt and textures_pvrtc use the same
        /// TextureDef type, so only the field number decides which list a texture lands in.
        /// </summary>
        public System.Collections.Generic.List<TextureDef> textures { get; set; }
        /// <summary>
        /// Includes textures only for now
        /// </summary>
        public System.Collections.Generic.List<TextureDef> lightMaps { get; set; }
        /// <summary>
        /// If dxt is supported.. otherwise use default/uncompressed textures below
        /// </summary>
        public System.Collections.Generic.List<TextureDef> textures_dxt { get; set; }
        /// <summary>
        /// If pvrtc is supported .. otherwise use dxt compressed/default/uncompressed
        /// </summary>
        public System.Collections.Generic.List<TextureDef> textures_pvrtc { get; set; }
        /// <summary>
        /// Field 17, written as the two key bytes 138, 1. Each string is stored as UTF-8 bytes
        /// behind a length prefix, one record per element.
        /// </summary>
        public System.Collections.Generic.List<string> semanticTypes { get; set; }
        /// <summary>
        /// Field 18, key bytes 146, 1.
        /// </summary>
        public System.Collections.Generic.List<LevelDef> levels { get; set; }
        /// <summary>
        /// Field 19, key bytes 154, 1. This single message is read and written through
        /// SProjectLocationSerializer, and a second occurrence in a file merges into the first.
        /// </summary>
        public SProjectLocation project_location { get; set; }
        /// <summary>
        /// Field 20, key bytes 162, 1.
        /// </summary>
        public System.Collections.Generic.List<GridDef> grids { get; set; }
        /// <summary>
        /// Field 21, key bytes 168, 1, varint type. Each int gets its own key. A negative value is
        /// widened to a ten-byte varint on write and truncated back to the same int on read.
        /// </summary>
        public System.Collections.Generic.List<int> semanticDisciplines { get; set; }
        /// <summary>
        /// Field 22, key bytes 178, 1, a single message that stays null when absent.
        /// </summary>
        public StringListDef string_list { get; set; }
        /// <summary>
        /// Field 23, key bytes 186, 1.
        /// </summary>
        public System.Collections.Generic.List<SortedTreeObjectsDef> sorted_tree_obects { get; set; }
        /// <summary>
        /// Field 24, key bytes 194, 1.
        /// </summary>
        public System.Collections.Generic.List<DBSceneDef> db_scenes { get; set; }
        /// <summary>
        /// Field 25, key bytes 200, 1. Readers reset it to -1 before parsing, but an instance made
        /// with new starts at 0. Serialize always writes it, so a fresh instance saved without
        /// setting it reads back as 0, not -1.
        /// </summary>
        public int roomsIndexInSemanticTypes { get; set; }
        /// <summary>
        /// New easier colliders setup only usable when this exists
        /// </summary>
        public System.Collections.Generic.List<ObjectColliderDef44> objectsCollider44 { get; set; }
        /// <summary>
        /// Used when doubles are used
        /// </summary>
        public StorageDef objectsColliderExt { get; set; }
        /// <summary>
        /// Field 28, key bytes 226, 1. This is the highest field number any reader here recognizes;
        /// higher numbers fall to the skip branch.
        /// </summary>
        public System.Collections.Generic.List<PhaseDef> phases { get; set; }
    
        
        /// <summary>
        /// Creates a fresh instance, so no earlier data is merged. On an empty stream the result
        /// has version 1.0, room index -1, empty lists and null single messages.
        /// </summary>
        public static SceneDef Deserialize(System.IO.Stream stream)
        {
            SceneDef instance = new SceneDef();
            SceneDef.Deserialize(stream, instance);
            return instance;
        }
        
        /// <summary>
        /// Expects a varint length prefix before the scene bytes, as written by a caller that adds
        /// one. Serialize itself does not add it.
        /// </summary>
        public static SceneDef DeserializeLengthDelimited(System.IO.Stream stream)
        {
            // Starting from a fresh instance means nothing is appended to an existing list.
            // Reading stops at the prefix's end and leaves the stream positioned after this scene,
            // so other data can follow it.
            SceneDef instance = new SceneDef();
            SceneDef.DeserializeLengthDelimited(stream, instance);
            return instance;
        }
        
        /// <summary>
        /// The length counts only the scene's own bytes, since the stream carries no prefix for
        /// this form.
        /// </summary>
        public static SceneDef DeserializeLength(System.IO.Stream stream, int length)
        {
            SceneDef instance = new SceneDef();
            SceneDef.DeserializeLength(stream, length, instance);
            return instance;
        }
        
        /// <summary>
        /// The whole buffer is read as one scene with no length prefix.
        /// </summary>
        public static SceneDef Deserialize(byte[] buffer)
        {
            SceneDef instance = new SceneDef();
            // The using block disposes the MemoryStream once reading ends. A null buffer makes the
            // MemoryStream constructor throw before any reading, while an empty array yields the
            // default scene.
            using (var ms = new System.IO.MemoryStream(buffer))
                SceneDef.Deserialize(ms, instance);
            return instance;
        }
        
        /// <summary>
        /// Merges into the given instance, with the same append behavior for lists as the stream
        /// reader.
        /// </summary>
        public static SceneDef Deserialize(byte[] buffer, SceneDef instance)
        {
            // The instance passed in is the one returned, so the argument and the result are the
            // same object.
            using (var ms = new System.IO.MemoryStream(buffer))
                SceneDef.Deserialize(ms, instance);
            return instance;
        }
        
        /// <summary>
        /// Reads fields until the stream ends, so the stream must hold exactly one scene and
        /// nothing after it. Scalars are reset to their defaults first. List fields are not
        /// cleared, so reading into an instance that already holds data appends to its lists.
        /// Single nested messages such as environment are merged into the existing object rather
        /// than replaced.
        /// </summary>
        public static SceneDef Deserialize(System.IO.Stream stream, SceneDef instance)
        {
            // These defaults apply when a file leaves the field out. A file that never wrote a
            // version is therefore treated as 1.0.
            instance.major_version = 1;
            instance.minor_version = 0;
            // A list is created only when it is null and is never cleared. After any read every
            // list property is non-null. By contrast, environment, tree_objects, tree_colliders,
            // project_location, string_list and objectsColliderExt stay null when the file lacks
            // them.
            if(instance.blobs == null)
                instance.blobs = new System.Collections.Generic.List<BlobDef>();
            if(instance.objectsCollider == null)
                instance.objectsCollider = new System.Collections.Generic.List<ObjectColliderDef>();
            if(instance.objectsDescrip == null)
                instance.objectsDescrip = new System.Collections.Generic.List<ObjectDescripDef>();
            if(instance.colliders == null)
                instance.colliders = new System.Collections.Generic.List<ColliderDef>();
            if(instance.objects == null)
                instance.objects = new System.Collections.Generic.List<ObjectDef>();
            if(instance.meshes == null)
                instance.meshes = new System.Collections.Generic.List<MeshDef>();
            if(instance.materials == null)
                instance.materials = new System.Collections.Generic.List<MaterialDef>();
            if(instance.textures == null)
                instance.textures = new System.Collections.Generic.List<TextureDef>();
            if(instance.lightMaps == null)
                instance.lightMaps = new System.Collections.Generic.List<TextureDef>();
            if(instance.textures_dxt == null)
                instance.textures_dxt = new System.Collections.Generic.List<TextureDef>();
            if(instance.textures_pvrtc == null)
                instance.textures_pvrtc = new System.Collections.Generic.List<TextureDef>();
            if(instance.semanticTypes == null)
                instance.semanticTypes = new System.Collections.Generic.List<string>();
            if(instance.levels == null)
                instance.levels = new System.Collections.Generic.List<LevelDef>();
            if(instance.grids == null)
                instance.grids = new System.Collections.Generic.List<GridDef>();
            if(instance.semanticDisciplines == null)
                instance.semanticDisciplines = new System.Collections.Generic.List<int>();
            if(instance.sorted_tree_obects == null)
                instance.sorted_tree_obects = new System.Collections.Generic.List<SortedTreeObjectsDef>();
            if(instance.db_scenes == null)
                instance.db_scenes = new System.Collections.Generic.List<DBSceneDef>();
            // The value -1 means no room type is set. Serialize writes -1 as a 64-bit varint, and
            // the (int) cast on read truncates it back to -1, so the value survives a round trip.
            instance.roomsIndexInSemanticTypes = -1;
            if(instance.objectsCollider44 == null)
                instance.objectsCollider44 = new System.Collections.Generic.List<ObjectColliderDef44>();
            if(instance.phases == null)
                instance.phases = new System.Collections.Generic.List<PhaseDef>();
            // A stream holding two scenes back to back is read as one scene. The second scene's
            // list entries are appended to the first's, and its scalars overwrite the first's.
            while (true)
            {
                // A protobuf key is (field number << 3) | wire type. Fields 1 to 15 fit in one
                // byte, so those keys are matched directly here. For example, 26 is field 3 with
                // wire type 2, which is length-delimited.
                int keyByte = stream.ReadByte();
                // End of stream is the only way this loop ends normally. An end inside a field is
                // left to the nested readers to report.
                if(keyByte == -1)
                    break;
                
                // Cases here are whole key bytes. A field from 1 to 15 with an unexpected wire
                // type, such as byte 10 for field 1 as length-delimited, matches no case and goes
                // to default. The inner switch there has no case below 16, so the field is
                // skipped.
                switch (keyByte)
                {
                                        // Field 1 is a varint. Only the low 32 bits are kept after
                                        // the cast.
                                        case 8:
                        // ReadUInt64 consumes one to ten bytes. A version of 1 is the single byte
                        // 1 after the key 8.
                        instance.major_version = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                                        case 16:
                        // Field 2 uses the same varint read; for example, the bytes 16, 3 set
                        // minor_version to 3.
                        instance.minor_version = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                                        // Fields 3 to 5 are single messages. A repeated occurrence
                                        // merges into the object already read, which follows
                                        // protobuf rules for non-repeated messages.
                                        case 26:
                        // The nested reader consumes its own length prefix and payload, so the
                        // outer loop resumes at the next key. When environment already exists, its
                        // fields are updated in place and the same object is kept.
                        if(instance.environment == null)
                            instance.environment = EnvironmentDef.DeserializeLengthDelimited(stream);
                        else
                            EnvironmentDef.DeserializeLengthDelimited(stream, instance.environment);
                        continue;
                                        case 34:
                        // tree_objects and tree_colliders share TreeDef, so only the key byte, 34
                        // here and 42 below, decides which property receives the tree.
                        if(instance.tree_objects == null)
                            instance.tree_objects = TreeDef.DeserializeLengthDelimited(stream);
                        else
                            TreeDef.DeserializeLengthDelimited(stream, instance.tree_objects);
                        continue;
                                        case 42:
                        if(instance.tree_colliders == null)
                            instance.tree_colliders = TreeDef.DeserializeLengthDelimited(stream);
                        else
                            TreeDef.DeserializeLengthDelimited(stream, instance.tree_colliders);
                        continue;
                                        // Fields 6 to 15 are repeated messages. Each occurrence
                                        // adds one element, keeping the order in which they appear
                                        // in the file.
                                        case 50:
                        // Blobs go through BlobDefSerializer rather than a method on BlobDef.
                        // Serialize uses the same class, so the reader and writer stay paired.
                        instance.blobs.Add(BlobDefSerializer.DeserializeLengthDelimited(stream));
                        continue;
                                        case 58:
                        // Field 7, objectsCollider, is separate from field 26, objectsCollider44.
                        // The reader fills whichever of them appear and does not check one against
                        // the other.
                        instance.objectsCollider.Add(ObjectColliderDef.DeserializeLengthDelimited(stream));
                        continue;
                                        case 66:
                        // Field 8, key byte 66, appends one ObjectDescripDef per record.
                        instance.objectsDescrip.Add(ObjectDescripDef.DeserializeLengthDelimited(stream));
                        continue;
                                        case 74:
                        // Field 9 appends ColliderDef records in the order they appear.
                        instance.colliders.Add(ColliderDef.DeserializeLengthDelimited(stream));
                        continue;
                                        case 82:
                        // Field 10 is appended as read, so an object's index in the list is its
                        // order of appearance in the file.
                        instance.objects.Add(ObjectDef.DeserializeLengthDelimited(stream));
                        continue;
                                        case 90:
                        // Field 11 adds one MeshDef per record.
                        instance.meshes.Add(MeshDef.DeserializeLengthDelimited(stream));
                        continue;
                                        case 98:
                        // Field 12 adds one MaterialDef per record.
                        instance.materials.Add(MaterialDef.DeserializeLengthDelimited(stream));
                        continue;
                                        case 106:
                        // Fields 13, 14 and 15 all hold TextureDef records. The key bytes 106, 114
                        // and 122 alone route each texture to textures, lightMaps or textures_dxt.
                        instance.textures.Add(TextureDef.DeserializeLengthDelimited(stream));
                        continue;
                                        case 114:
                        // Field 14 fills lightMaps with the same TextureDef reader.
                        instance.lightMaps.Add(TextureDef.DeserializeLengthDelimited(stream));
                        continue;
                                        case 122:
                        // Field 15 is the highest field with a one-byte key: (15 << 3) | 2 = 122.
                        instance.textures_dxt.Add(TextureDef.DeserializeLengthDelimited(stream));
                        continue;
                                        // Keys for field numbers of 16 and above take more than
                                        // one byte, so the full varint key is decoded here,
                                        // starting from the byte already read.
                                        default:
                        // ReadKey joins the first byte's low seven bits with the varint bytes that
                        // follow. For the bytes 210, 1 it gives 82 + 1 × 128 = 210, which is field
                        // 26 with wire type 2.
                        var key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                        // Cases from here on are field numbers, not key bytes. Case 26 below means
                        // objectsCollider44 and has nothing to do with key byte 26, which is
                        // environment in the outer switch.
                        switch (key.Field)
                        {
                            // Field number 0 is never valid in protobuf. Seeing it means the
                            // reader has lost its place in the byte stream, so it stops instead of
                            // guessing.
                            case 0:
                                throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                                                            // Each field is taken only when its wire type
                                                            // matches the one this code expects.
                                                            case 16:
                                if(key.WireType == SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                                {
                                    // Field 16 reaches this branch through ReadKey, because its
                                    // two-byte key 130, 1 starts with a byte that no outer case
                                    // matches.
                                    instance.textures_pvrtc.Add(TextureDef.DeserializeLengthDelimited(stream));
                                    continue;
                                }
                                break;                            case 17:
                                if(key.WireType == SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                                {
                                    // ReadString reads a length prefix and then that many bytes.
                                    // Serialize writes the matching UTF-8 bytes with WriteBytes.
                                    instance.semanticTypes.Add(SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream));
                                    continue;
                                }
                                break;                            case 18:
                                if(key.WireType == SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                                {
                                    // Field 18 appends one LevelDef per record.
                                    instance.levels.Add(LevelDef.DeserializeLengthDelimited(stream));
                                    continue;
                                }
                                break;                            case 19:
                                if(key.WireType == SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                                {
                                    // Field 19 is a single message, so a repeated occurrence is
                                    // merged like the fields 3 to 5.
                                    if(instance.project_location == null)
                                        instance.project_location = SProjectLocationSerializer.DeserializeLengthDelimited(stream);
                                    else
                                        SProjectLocationSerializer.DeserializeLengthDelimited(stream, instance.project_location);
                                    continue;
                                }
                                break;                            case 20:
                                if(key.WireType == SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                                {
                                    // Field 20 appends one GridDef per record.
                                    instance.grids.Add(GridDef.DeserializeLengthDelimited(stream));
                                    continue;
                                }
                                break;                            case 21:
                                if(key.WireType == SilentOrbit.ProtocolBuffers.Wire.Varint)
                                {
                                    // Each occurrence of field 21 adds one value. This reader
                                    // expects unpacked varints, one key per value, as Serialize
                                    // writes them.
                                    instance.semanticDisciplines.Add((int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
                                    continue;
                                }
                                break;                            case 22:
                                if(key.WireType == SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                                {
                                    // Field 22 is a single message like environment. The first
                                    // occurrence creates the object, and later ones merge into it.
                                    if(instance.string_list == null)
                                        instance.string_list = StringListDef.DeserializeLengthDelimited(stream);
                                    else
                                        StringListDef.DeserializeLengthDelimited(stream, instance.string_list);
                                    continue;
                                }
                                break;                            case 23:
                                if(key.WireType == SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                                {
                                    // Field 23 appends one SortedTreeObjectsDef per record.
                                    instance.sorted_tree_obects.Add(SortedTreeObjectsDef.DeserializeLengthDelimited(stream));
                                    continue;
                                }
                                break;                            case 24:
                                if(key.WireType == SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                                {
                                    // Field 24 appends one DBSceneDef per record.
                                    instance.db_scenes.Add(DBSceneDef.DeserializeLengthDelimited(stream));
                                    continue;
                                }
                                break;                            case 25:
                                if(key.WireType == SilentOrbit.ProtocolBuffers.Wire.Varint)
                                {
                                    // A later occurrence of field 25 overwrites an earlier one;
                                    // unlike the lists, nothing accumulates here.
                                    instance.roomsIndexInSemanticTypes = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                                    continue;
                                }
                                break;                            case 26:
                                if(key.WireType == SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                                {
                                    // Field 26 fills objectsCollider44 independently of
                                    // objectsCollider in field 7.
                                    instance.objectsCollider44.Add(ObjectColliderDef44.DeserializeLengthDelimited(stream));
                                    continue;
                                }
                                break;                            case 27:
                                if(key.WireType == SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                                {
                                    // Field 27 is a single message handled through
                                    // StorageDefSerializer, and repeated occurrences merge into
                                    // one object.
                                    if(instance.objectsColliderExt == null)
                                        instance.objectsColliderExt = StorageDefSerializer.DeserializeLengthDelimited(stream);
                                    else
                                        StorageDefSerializer.DeserializeLengthDelimited(stream, instance.objectsColliderExt);
                                    continue;
                                }
                                break;                            case 28:
                                if(key.WireType == SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                                {
                                    // Field 28 appends one PhaseDef per record.
                                    instance.phases.Add(PhaseDef.DeserializeLengthDelimited(stream));
                                    continue;
                                }
                                break;
                            // Unknown field numbers are skipped by their wire type. This lets
                            // files written by a newer minor version, with extra fields, still
                            // load.
                            default:
                                // Skipped fields are not kept anywhere on the instance, and
                                // Serialize writes only the known fields. Loading and then saving
                                // a file with unknown fields therefore drops them.
                                SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                                break;
                        }
                        
                        // This continue resumes the outer while loop; the break statements above
                        // only leave the inner switch.
                        continue;
                }
            }
            
            // The same instance passed in is returned, now holding the merged data.
            return instance;
        }
        /// <summary>
        /// Reads a varint byte-length prefix first and then exactly that many bytes. This allows a
        /// scene to sit inside a larger stream. The stream must support Position.
        /// </summary>
        public static SceneDef DeserializeLengthDelimited(System.IO.Stream stream, SceneDef instance)
        {
            // The setup below matches the unbounded reader step for step. A field added to one
            // reader needs the same default or list creation in all three.
            instance.major_version = 1;
            instance.minor_version = 0;
            if(instance.blobs == null)
                instance.blobs = new System.Collections.Generic.List<BlobDef>();
            if(instance.objectsCollider == null)
                instance.objectsCollider = new System.Collections.Generic.List<ObjectColliderDef>();
            if(instance.objectsDescrip == null)
                instance.objectsDescrip = new System.Collections.Generic.List<ObjectDescripDef>();
            if(instance.colliders == null)
                instance.colliders = new System.Collections.Generic.List<ColliderDef>();
            if(instance.objects == null)
                instance.objects = new System.Collections.Generic.List<ObjectDef>();
            if(instance.meshes == null)
                instance.meshes = new System.Collections.Generic.List<MeshDef>();
            if(instance.materials == null)
                instance.materials = new System.Collections.Generic.List<MaterialDef>();
            if(instance.textures == null)
                instance.textures = new System.Collections.Generic.List<TextureDef>();
            if(instance.lightMaps == null)
                instance.lightMaps = new System.Collections.Generic.List<TextureDef>();
            if(instance.textures_dxt == null)
                instance.textures_dxt = new System.Collections.Generic.List<TextureDef>();
            if(instance.textures_pvrtc == null)
                instance.textures_pvrtc = new System.Collections.Generic.List<TextureDef>();
            if(instance.semanticTypes == null)
                instance.semanticTypes = new System.Collections.Generic.List<string>();
            if(instance.levels == null)
                instance.levels = new System.Collections.Generic.List<LevelDef>();
            if(instance.grids == null)
                instance.grids = new System.Collections.Generic.List<GridDef>();
            if(instance.semanticDisciplines == null)
                instance.semanticDisciplines = new System.Collections.Generic.List<int>();
            if(instance.sorted_tree_obects == null)
                instance.sorted_tree_obects = new System.Collections.Generic.List<SortedTreeObjectsDef>();
            if(instance.db_scenes == null)
                instance.db_scenes = new System.Collections.Generic.List<DBSceneDef>();
            instance.roomsIndexInSemanticTypes = -1;
            if(instance.objectsCollider44 == null)
                instance.objectsCollider44 = new System.Collections.Generic.List<ObjectColliderDef44>();
            if(instance.phases == null)
                instance.phases = new System.Collections.Generic.List<PhaseDef>();
            // The prefix is read as a 32-bit value, so one scene message is limited to 4 GiB.
            long limit = (long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
            // The limit is absolute: 100 bytes starting at position 50 stop at position 150.
            limit += stream.Position;
            // Position is compared before each key, so a field that ends exactly at limit ends the
            // loop without another read.
            while (stream.Position < limit)
            {
                int keyByte = stream.ReadByte();
                // Unlike the unbounded reader, running out of data before the limit counts as an
                // error here.
                if (keyByte == -1)
                    throw new System.IO.EndOfStreamException();
                
                // Same key-byte table as the unbounded reader, with the same routing of fields 16
                // and above to the default branch.
                switch (keyByte)
                {
                                        case 8:
                        instance.major_version = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                                        case 16:
                        instance.minor_version = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                                        case 26:
                        if(instance.environment == null)
                            instance.environment = EnvironmentDef.DeserializeLengthDelimited(stream);
                        else
                            EnvironmentDef.DeserializeLengthDelimited(stream, instance.environment);
                        continue;
                                        case 34:
                        if(instance.tree_objects == null)
                            instance.tree_objects = TreeDef.DeserializeLengthDelimited(stream);
                        else
                            TreeDef.DeserializeLengthDelimited(stream, instance.tree_objects);
                        continue;
                                        case 42:
                        if(instance.tree_colliders == null)
                            instance.tree_colliders = TreeDef.DeserializeLengthDelimited(stream);
                        else
                            TreeDef.DeserializeLengthDelimited(stream, instance.tree_colliders);
                        continue;
                                        case 50:
                        instance.blobs.Add(BlobDefSerializer.DeserializeLengthDelimited(stream));
                        continue;
                                        case 58:
                        instance.objectsCollider.Add(ObjectColliderDef.DeserializeLengthDelimited(stream));
                        continue;
                                        case 66:
                        instance.objectsDescrip.Add(ObjectDescripDef.DeserializeLengthDelimited(stream));
                        continue;
                                        case 74:
                        instance.colliders.Add(ColliderDef.DeserializeLengthDelimited(stream));
                        continue;
                                        case 82:
                        instance.objects.Add(ObjectDef.DeserializeLengthDelimited(stream));
                        continue;
                                        case 90:
                        instance.meshes.Add(MeshDef.DeserializeLengthDelimited(stream));
                        continue;
                                        case 98:
                        instance.materials.Add(MaterialDef.DeserializeLengthDelimited(stream));
                        continue;
                                        case 106:
                        instance.textures.Add(TextureDef.DeserializeLengthDelimited(stream));
                        continue;
                                        case 114:
                        instance.lightMaps.Add(TextureDef.DeserializeLengthDelimited(stream));
                        continue;
                                        case 122:
                        instance.textures_dxt.Add(TextureDef.DeserializeLengthDelimited(stream));
                        continue;
                                        default:
                        // Multi-byte keys are decoded here in the same way as in the unbounded
                        // reader.
                        var key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                        switch (key.Field)
                        {
                            case 0:
                                throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                                                            case 16:
                                if(key.WireType == SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                                {
                                    instance.textures_pvrtc.Add(TextureDef.DeserializeLengthDelimited(stream));
                                    continue;
                                }
                                break;                            case 17:
                                if(key.WireType == SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                                {
                                    instance.semanticTypes.Add(SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream));
                                    continue;
                                }
                                break;                            case 18:
                                if(key.WireType == SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                                {
                                    instance.levels.Add(LevelDef.DeserializeLengthDelimited(stream));
                                    continue;
                                }
                                break;                            case 19:
                                if(key.WireType == SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                                {
                                    if(instance.project_location == null)
                                        instance.project_location = SProjectLocationSerializer.DeserializeLengthDelimited(stream);
                                    else
                                        SProjectLocationSerializer.DeserializeLengthDelimited(stream, instance.project_location);
                                    continue;
                                }
                                break;                            case 20:
                                if(key.WireType == SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                                {
                                    instance.grids.Add(GridDef.DeserializeLengthDelimited(stream));
                                    continue;
                                }
                                break;                            case 21:
                                if(key.WireType == SilentOrbit.ProtocolBuffers.Wire.Varint)
                                {
                                    instance.semanticDisciplines.Add((int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
                                    continue;
                                }
                                break;                            case 22:
                                if(key.WireType == SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                                {
                                    if(instance.string_list == null)
                                        instance.string_list = StringListDef.DeserializeLengthDelimited(stream);
                                    else
                                        StringListDef.DeserializeLengthDelimited(stream, instance.string_list);
                                    continue;
                                }
                                break;                            case 23:
                                if(key.WireType == SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                                {
                                    instance.sorted_tree_obects.Add(SortedTreeObjectsDef.DeserializeLengthDelimited(stream));
                                    continue;
                                }
                                break;                            case 24:
                                if(key.WireType == SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                                {
                                    instance.db_scenes.Add(DBSceneDef.DeserializeLengthDelimited(stream));
                                    continue;
                                }
                                break;                            case 25:
                                if(key.WireType == SilentOrbit.ProtocolBuffers.Wire.Varint)
                                {
                                    instance.roomsIndexInSemanticTypes = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                                    continue;
                                }
                                break;                            case 26:
                                if(key.WireType == SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                                {
                                    instance.objectsCollider44.Add(ObjectColliderDef44.DeserializeLengthDelimited(stream));
                                    continue;
                                }
                                break;                            case 27:
                                if(key.WireType == SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                                {
                                    if(instance.objectsColliderExt == null)
                                        instance.objectsColliderExt = StorageDefSerializer.DeserializeLengthDelimited(stream);
                                    else
                                        StorageDefSerializer.DeserializeLengthDelimited(stream, instance.objectsColliderExt);
                                    continue;
                                }
                                break;                            case 28:
                                if(key.WireType == SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                                {
                                    instance.phases.Add(PhaseDef.DeserializeLengthDelimited(stream));
                                    continue;
                                }
                                break;
                            default:
                                // Skipping an unknown field can also carry Position past limit,
                                // and the check after the loop reports that.
                                SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                                break;
                        }
                        
                        continue;
                }
            }
            
            // A nested field whose stated length runs past the limit leaves Position beyond it.
            // The loop alone would not catch that, so this check does.
            if(stream.Position != limit)
                throw new System.InvalidOperationException("Read past max limit");
            // Reaching this point means exactly limit bytes were consumed, so the stream sits at
            // the first byte after this scene.
            return instance;
        }
        /// <summary>
        /// Same as the length-prefixed reader, except that the caller supplies the byte count, so
        /// no prefix is read from the stream.
        /// </summary>
        public static SceneDef DeserializeLength(System.IO.Stream stream, int length, SceneDef instance)
        {
            // No prefix is read, so parsing starts at the stream's current position.
            instance.major_version = 1;
            instance.minor_version = 0;
            if(instance.blobs == null)
                instance.blobs = new System.Collections.Generic.List<BlobDef>();
            if(instance.objectsCollider == null)
                instance.objectsCollider = new System.Collections.Generic.List<ObjectColliderDef>();
            if(instance.objectsDescrip == null)
                instance.objectsDescrip = new System.Collections.Generic.List<ObjectDescripDef>();
            if(instance.colliders == null)
                instance.colliders = new System.Collections.Generic.List<ColliderDef>();
            if(instance.objects == null)
                instance.objects = new System.Collections.Generic.List<ObjectDef>();
            if(instance.meshes == null)
                instance.meshes = new System.Collections.Generic.List<MeshDef>();
            if(instance.materials == null)
                instance.materials = new System.Collections.Generic.List<MaterialDef>();
            if(instance.textures == null)
                instance.textures = new System.Collections.Generic.List<TextureDef>();
            if(instance.lightMaps == null)
                instance.lightMaps = new System.Collections.Generic.List<TextureDef>();
            if(instance.textures_dxt == null)
                instance.textures_dxt = new System.Collections.Generic.List<TextureDef>();
            if(instance.textures_pvrtc == null)
                instance.textures_pvrtc = new System.Collections.Generic.List<TextureDef>();
            if(instance.semanticTypes == null)
                instance.semanticTypes = new System.Collections.Generic.List<string>();
            if(instance.levels == null)
                instance.levels = new System.Collections.Generic.List<LevelDef>();
            if(instance.grids == null)
                instance.grids = new System.Collections.Generic.List<GridDef>();
            if(instance.semanticDisciplines == null)
                instance.semanticDisciplines = new System.Collections.Generic.List<int>();
            if(instance.sorted_tree_obects == null)
                instance.sorted_tree_obects = new System.Collections.Generic.List<SortedTreeObjectsDef>();
            if(instance.db_scenes == null)
                instance.db_scenes = new System.Collections.Generic.List<DBSceneDef>();
            instance.roomsIndexInSemanticTypes = -1;
            if(instance.objectsCollider44 == null)
                instance.objectsCollider44 = new System.Collections.Generic.List<ObjectColliderDef44>();
            if(instance.phases == null)
                instance.phases = new System.Collections.Generic.List<PhaseDef>();
            // For example, a length of 200 at position 10 gives a limit of 210.
            long limit = stream.Position + length;
            // With a length of 0 the loop never runs and the defaults are returned. A negative
            // length puts limit behind Position, so the loop is skipped and the check below
            // throws; for example, length -5 at position 10 gives limit 5.
            while (stream.Position < limit)
            {
                int keyByte = stream.ReadByte();
                // Fields are written into the instance as they are read, so when this exception is
                // thrown the instance is left partly filled.
                if (keyByte == -1)
                    throw new System.IO.EndOfStreamException();
                
                // Same table as the other two readers; a change to any case has to be repeated in
                // each.
                switch (keyByte)
                {
                                        case 8:
                        instance.major_version = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                                        case 16:
                        instance.minor_version = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                                        case 26:
                        if(instance.environment == null)
                            instance.environment = EnvironmentDef.DeserializeLengthDelimited(stream);
                        else
                            EnvironmentDef.DeserializeLengthDelimited(stream, instance.environment);
                        continue;
                                        case 34:
                        if(instance.tree_objects == null)
                            instance.tree_objects = TreeDef.DeserializeLengthDelimited(stream);
                        else
                            TreeDef.DeserializeLengthDelimited(stream, instance.tree_objects);
                        continue;
                                        case 42:
                        if(instance.tree_colliders == null)
                            instance.tree_colliders = TreeDef.DeserializeLengthDelimited(stream);
                        else
                            TreeDef.DeserializeLengthDelimited(stream, instance.tree_colliders);
                        continue;
                                        case 50:
                        instance.blobs.Add(BlobDefSerializer.DeserializeLengthDelimited(stream));
                        continue;
                                        case 58:
                        instance.objectsCollider.Add(ObjectColliderDef.DeserializeLengthDelimited(stream));
                        continue;
                                        case 66:
                        instance.objectsDescrip.Add(ObjectDescripDef.DeserializeLengthDelimited(stream));
                        continue;
                                        case 74:
                        instance.colliders.Add(ColliderDef.DeserializeLengthDelimited(stream));
                        continue;
                                        case 82:
                        instance.objects.Add(ObjectDef.DeserializeLengthDelimited(stream));
                        continue;
                                        case 90:
                        instance.meshes.Add(MeshDef.DeserializeLengthDelimited(stream));
                        continue;
                                        case 98:
                        instance.materials.Add(MaterialDef.DeserializeLengthDelimited(stream));
                        continue;
                                        case 106:
                        instance.textures.Add(TextureDef.DeserializeLengthDelimited(stream));
                        continue;
                                        case 114:
                        instance.lightMaps.Add(TextureDef.DeserializeLengthDelimited(stream));
                        continue;
                                        case 122:
                        instance.textures_dxt.Add(TextureDef.DeserializeLengthDelimited(stream));
                        continue;
                                        default:
                        var key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                        switch (key.Field)
                        {
                            case 0:
                                throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                                                            case 16:
                                if(key.WireType == SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                                {
                                    instance.textures_pvrtc.Add(TextureDef.DeserializeLengthDelimited(stream));
                                    continue;
                                }
                                break;                            case 17:
                                if(key.WireType == SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                                {
                                    instance.semanticTypes.Add(SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream));
                                    continue;
                                }
                                break;                            case 18:
                                if(key.WireType == SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                                {
                                    instance.levels.Add(LevelDef.DeserializeLengthDelimited(stream));
                                    continue;
                                }
                                break;                            case 19:
                                if(key.WireType == SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                                {
                                    if(instance.project_location == null)
                                        instance.project_location = SProjectLocationSerializer.DeserializeLengthDelimited(stream);
                                    else
                                        SProjectLocationSerializer.DeserializeLengthDelimited(stream, instance.project_location);
                                    continue;
                                }
                                break;                            case 20:
                                if(key.WireType == SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                                {
                                    instance.grids.Add(GridDef.DeserializeLengthDelimited(stream));
                                    continue;
                                }
                                break;                            case 21:
                                if(key.WireType == SilentOrbit.ProtocolBuffers.Wire.Varint)
                                {
                                    instance.semanticDisciplines.Add((int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
                                    continue;
                                }
                                break;                            case 22:
                                if(key.WireType == SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                                {
                                    if(instance.string_list == null)
                                        instance.string_list = StringListDef.DeserializeLengthDelimited(stream);
                                    else
                                        StringListDef.DeserializeLengthDelimited(stream, instance.string_list);
                                    continue;
                                }
                                break;                            case 23:
                                if(key.WireType == SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                                {
                                    instance.sorted_tree_obects.Add(SortedTreeObjectsDef.DeserializeLengthDelimited(stream));
                                    continue;
                                }
                                break;                            case 24:
                                if(key.WireType == SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                                {
                                    instance.db_scenes.Add(DBSceneDef.DeserializeLengthDelimited(stream));
                                    continue;
                                }
                                break;                            case 25:
                                if(key.WireType == SilentOrbit.ProtocolBuffers.Wire.Varint)
                                {
                                    instance.roomsIndexInSemanticTypes = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                                    continue;
                                }
                                break;                            case 26:
                                if(key.WireType == SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                                {
                                    instance.objectsCollider44.Add(ObjectColliderDef44.DeserializeLengthDelimited(stream));
                                    continue;
                                }
                                break;                            case 27:
                                if(key.WireType == SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                                {
                                    if(instance.objectsColliderExt == null)
                                        instance.objectsColliderExt = StorageDefSerializer.DeserializeLengthDelimited(stream);
                                    else
                                        StorageDefSerializer.DeserializeLengthDelimited(stream, instance.objectsColliderExt);
                                    continue;
                                }
                                break;                            case 28:
                                if(key.WireType == SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                                {
                                    instance.phases.Add(PhaseDef.DeserializeLengthDelimited(stream));
                                    continue;
                                }
                                break;
                            default:
                                SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                                break;
                        }
                        
                        continue;
                }
            }
            
            // This catches the last field overrunning the caller's length, as in the
            // length-prefixed reader.
            if(stream.Position != limit)
                throw new System.InvalidOperationException("Read past max limit");
            // As in the other readers, the caller's instance is returned.
            return instance;
        }
        
        /// <summary>
        /// Writes fields in ascending field-number order. The version fields and
        /// roomsIndexInSemanticTypes are always written, even at their defaults. Null references
        /// and empty lists write nothing, so both read back as empty lists.
        /// </summary>
        public static void Serialize(System.IO.Stream stream, SceneDef instance)
        {
            // The key byte 8 is field 1 with varint type, matching the reader. Any change to a key
            // here must be mirrored in all three readers.
            stream.WriteByte(8);
            // (ulong) of a non-negative int keeps its value, so major version 1 becomes the bytes
            // 8, 1. A negative version would take ten bytes.
            SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, ((ulong)(instance.major_version)));
            stream.WriteByte(16);
            SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, ((ulong)(instance.minor_version)));
            // A null environment writes nothing, and the readers then leave environment null.
            if(instance.environment != null)
            {
                stream.WriteByte(26);
                
                // The length prefix comes before the payload, so the nested message is built in
                // memory first to learn its size.
                using (var msi0 = new System.IO.MemoryStream())
                {
                    EnvironmentDef.Serialize(msi0, instance.environment);
                    // The buffered message length becomes a varint prefix. For example, a 300-byte
                    // environment gets the prefix bytes 172, 2, since 300 & 127 = 44, plus 128
                    // gives 172, and 300 >> 7 = 2.
                    uint length = (uint)msi0.Length;
                    // The nested DeserializeLengthDelimited calls in the readers decode this
                    // varint as their own prefix.
                    SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, length);
                    // GetBuffer returns the internal array without copying. That array can be
                    // longer than the data, so only length bytes are written.
                    stream.Write(msi0.GetBuffer(), 0, (int)length);
                }
            }
            // Both trees are written with TreeDef.Serialize under different keys, 34 and 42, which
            // is what lets the reader tell them apart.
            if(instance.tree_objects != null)
            {
                stream.WriteByte(34);
                
                using (var msi0 = new System.IO.MemoryStream())
                {
                    TreeDef.Serialize(msi0, instance.tree_objects);
                    uint length = (uint)msi0.Length;
                    SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, length);
                    stream.Write(msi0.GetBuffer(), 0, (int)length);
                }
            }
            if(instance.tree_colliders != null)
            {
                stream.WriteByte(42);
                
                using (var msi0 = new System.IO.MemoryStream())
                {
                    TreeDef.Serialize(msi0, instance.tree_colliders);
                    uint length = (uint)msi0.Length;
                    SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, length);
                    stream.Write(msi0.GetBuffer(), 0, (int)length);
                }
            }
            // The same MemoryStream pattern repeats for every element, so each element gets a
            // fresh buffer and its own prefix. For example, three blobs yield three records, each
            // starting with key 50.
            if(instance.blobs != null)
            {
                // Each element is written as a separate keyed, length-prefixed record. The reader
                // appends them in the same order.
                foreach(var kvp in instance.blobs)
                {
                    stream.WriteByte(50);
                    
                    using (var msi0 = new System.IO.MemoryStream())
                    {
                        BlobDefSerializer.Serialize(msi0, kvp);
                        uint length = (uint)msi0.Length;
                        SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, length);
                        stream.Write(msi0.GetBuffer(), 0, (int)length);
                    }
                }
            }
            if(instance.objectsCollider != null)
            {
                foreach(var kvp in instance.objectsCollider)
                {
                    // objectsCollider is written here, long before objectsCollider44, which keeps
                    // field 7 ahead of field 26 in ascending order.
                    stream.WriteByte(58);
                    
                    using (var msi0 = new System.IO.MemoryStream())
                    {
                        ObjectColliderDef.Serialize(msi0, kvp);
                        uint length = (uint)msi0.Length;
                        SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, length);
                        stream.Write(msi0.GetBuffer(), 0, (int)length);
                    }
                }
            }
            if(instance.objectsDescrip != null)
            {
                foreach(var kvp in instance.objectsDescrip)
                {
                    stream.WriteByte(66);
                    
                    using (var msi0 = new System.IO.MemoryStream())
                    {
                        ObjectDescripDef.Serialize(msi0, kvp);
                        uint length = (uint)msi0.Length;
                        SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, length);
                        stream.Write(msi0.GetBuffer(), 0, (int)length);
                    }
                }
            }
            if(instance.colliders != null)
            {
                foreach(var kvp in instance.colliders)
                {
                    stream.WriteByte(74);
                    
                    using (var msi0 = new System.IO.MemoryStream())
                    {
                        ColliderDef.Serialize(msi0, kvp);
                        uint length = (uint)msi0.Length;
                        SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, length);
                        stream.Write(msi0.GetBuffer(), 0, (int)length);
                    }
                }
            }
            if(instance.objects != null)
            {
                foreach(var kvp in instance.objects)
                {
                    stream.WriteByte(82);
                    
                    using (var msi0 = new System.IO.MemoryStream())
                    {
                        ObjectDef.Serialize(msi0, kvp);
                        uint length = (uint)msi0.Length;
                        SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, length);
                        stream.Write(msi0.GetBuffer(), 0, (int)length);
                    }
                }
            }
            if(instance.meshes != null)
            {
                foreach(var kvp in instance.meshes)
                {
                    stream.WriteByte(90);
                    
                    using (var msi0 = new System.IO.MemoryStream())
                    {
                        MeshDef.Serialize(msi0, kvp);
                        uint length = (uint)msi0.Length;
                        SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, length);
                        stream.Write(msi0.GetBuffer(), 0, (int)length);
                    }
                }
            }
            if(instance.materials != null)
            {
                foreach(var kvp in instance.materials)
                {
                    stream.WriteByte(98);
                    
                    using (var msi0 = new System.IO.MemoryStream())
                    {
                        MaterialDef.Serialize(msi0, kvp);
                        uint length = (uint)msi0.Length;
                        SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, length);
                        stream.Write(msi0.GetBuffer(), 0, (int)length);
                    }
                }
            }
            if(instance.textures != null)
            {
                foreach(var kvp in instance.textures)
                {
                    // textures, lightMaps and textures_dxt follow in field order 13, 14 and 15,
                    // with key bytes 106, 114 and 122.
                    stream.WriteByte(106);
                    
                    using (var msi0 = new System.IO.MemoryStream())
                    {
                        TextureDef.Serialize(msi0, kvp);
                        uint length = (uint)msi0.Length;
                        SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, length);
                        stream.Write(msi0.GetBuffer(), 0, (int)length);
                    }
                }
            }
            if(instance.lightMaps != null)
            {
                foreach(var kvp in instance.lightMaps)
                {
                    stream.WriteByte(114);
                    
                    using (var msi0 = new System.IO.MemoryStream())
                    {
                        TextureDef.Serialize(msi0, kvp);
                        uint length = (uint)msi0.Length;
                        SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, length);
                        stream.Write(msi0.GetBuffer(), 0, (int)length);
                    }
                }
            }
            if(instance.textures_dxt != null)
            {
                foreach(var kvp in instance.textures_dxt)
                {
                    // 122 is the last one-byte key; from field 16 on, keys take two bytes.
                    stream.WriteByte(122);
                    
                    using (var msi0 = new System.IO.MemoryStream())
                    {
                        TextureDef.Serialize(msi0, kvp);
                        uint length = (uint)msi0.Length;
                        SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, length);
                        stream.Write(msi0.GetBuffer(), 0, (int)length);
                    }
                }
            }
            // pvrtc textures are the first field written with a two-byte key.
            if(instance.textures_pvrtc != null)
            {
                foreach(var kvp in instance.textures_pvrtc)
                {
                    // Field 16 needs a two-byte varint key: (16 << 3) | 2 = 130, encoded as 0x82
                    // 0x01. That is the 130, 1 written here.
                    stream.Write(new byte[]{ 130, 1 }, 0, 2);
                    using (var msi0 = new System.IO.MemoryStream())
                    {
                        TextureDef.Serialize(msi0, kvp);
                        uint length = (uint)msi0.Length;
                        SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, length);
                        stream.Write(msi0.GetBuffer(), 0, (int)length);
                    }
                }
            }
            // Strings need no nested buffer, because GetBytes yields the byte count that
            // WriteBytes puts in front of the data.
            if(instance.semanticTypes != null)
            {
                foreach(var kvp in instance.semanticTypes)
                {
                    // Strings are written as UTF-8 with a length prefix. A null element would make
                    // GetBytes throw and stop writing partway through.
                    stream.Write(new byte[]{ 138, 1 }, 0, 2);
                    SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, global::System.Text.Encoding.UTF8.GetBytes(kvp));
                }
            }
            if(instance.levels != null)
            {
                foreach(var kvp in instance.levels)
                {
                    // 146, 1 encodes (18 << 3) | 2 = 146. The first byte is 146's low seven bits
                    // with the continuation bit set, which again equals 146, and the second byte
                    // is 146 >> 7 = 1. The same rule gives every two-byte key below.
                    stream.Write(new byte[]{ 146, 1 }, 0, 2);
                    using (var msi0 = new System.IO.MemoryStream())
                    {
                        LevelDef.Serialize(msi0, kvp);
                        uint length = (uint)msi0.Length;
                        SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, length);
                        stream.Write(msi0.GetBuffer(), 0, (int)length);
                    }
                }
            }
            if(instance.project_location != null)
            {
                // Key 154 is field 19. It is written at most once, since project_location is a
                // single message.
                stream.Write(new byte[]{ 154, 1 }, 0, 2);
                
                using (var msi0 = new System.IO.MemoryStream())
                {
                    SProjectLocationSerializer.Serialize(msi0, instance.project_location);
                    uint length = (uint)msi0.Length;
                    SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, length);
                    stream.Write(msi0.GetBuffer(), 0, (int)length);
                }
            }
            if(instance.grids != null)
            {
                foreach(var kvp in instance.grids)
                {
                    // Key 162 is field 20, one record per grid.
                    stream.Write(new byte[]{ 162, 1 }, 0, 2);
                    using (var msi0 = new System.IO.MemoryStream())
                    {
                        GridDef.Serialize(msi0, kvp);
                        uint length = (uint)msi0.Length;
                        SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, length);
                        stream.Write(msi0.GetBuffer(), 0, (int)length);
                    }
                }
            }
            if(instance.semanticDisciplines != null)
            {
                foreach(var kvp in instance.semanticDisciplines)
                {
                    // The key is field 21 with varint type, (21 << 3) | 0 = 168. Each value gets
                    // its own key, which is the unpacked form the reader accepts.
                    stream.Write(new byte[]{ 168, 1 }, 0, 2);
                    SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, ((ulong)(kvp)));
                }
            }
            if(instance.string_list != null)
            {
                // Key 178 is field 22, a single message written once when present.
                stream.Write(new byte[]{ 178, 1 }, 0, 2);
                
                using (var msi0 = new System.IO.MemoryStream())
                {
                    StringListDef.Serialize(msi0, instance.string_list);
                    uint length = (uint)msi0.Length;
                    SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, length);
                    stream.Write(msi0.GetBuffer(), 0, (int)length);
                }
            }
            if(instance.sorted_tree_obects != null)
            {
                foreach(var kvp in instance.sorted_tree_obects)
                {
                    // Key 186 is field 23, one record per element.
                    stream.Write(new byte[]{ 186, 1 }, 0, 2);
                    using (var msi0 = new System.IO.MemoryStream())
                    {
                        SortedTreeObjectsDef.Serialize(msi0, kvp);
                        uint length = (uint)msi0.Length;
                        SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, length);
                        stream.Write(msi0.GetBuffer(), 0, (int)length);
                    }
                }
            }
            if(instance.db_scenes != null)
            {
                foreach(var kvp in instance.db_scenes)
                {
                    // Key 194 is field 24, one record per element.
                    stream.Write(new byte[]{ 194, 1 }, 0, 2);
                    using (var msi0 = new System.IO.MemoryStream())
                    {
                        DBSceneDef.Serialize(msi0, kvp);
                        uint length = (uint)msi0.Length;
                        SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, length);
                        stream.Write(msi0.GetBuffer(), 0, (int)length);
                    }
                }
            }
            // The key is field 25 with varint type, (25 << 3) = 200. It is written even when the
            // value is -1. A negative value becomes a 10-byte varint after the ulong cast.
            stream.Write(new byte[]{ 200, 1 }, 0, 2);
            SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, ((ulong)(instance.roomsIndexInSemanticTypes)));
            if(instance.objectsCollider44 != null)
            {
                foreach(var kvp in instance.objectsCollider44)
                {
                    // Key 210 is field 26. It is written after field 25 to keep ascending order.
                    stream.Write(new byte[]{ 210, 1 }, 0, 2);
                    using (var msi0 = new System.IO.MemoryStream())
                    {
                        ObjectColliderDef44.Serialize(msi0, kvp);
                        uint length = (uint)msi0.Length;
                        SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, length);
                        stream.Write(msi0.GetBuffer(), 0, (int)length);
                    }
                }
            }
            if(instance.objectsColliderExt != null)
            {
                // Key 218 is field 27, a single message written through StorageDefSerializer,
                // matching the reader.
                stream.Write(new byte[]{ 218, 1 }, 0, 2);
                
                using (var msi0 = new System.IO.MemoryStream())
                {
                    StorageDefSerializer.Serialize(msi0, instance.objectsColliderExt);
                    uint length = (uint)msi0.Length;
                    SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, length);
                    stream.Write(msi0.GetBuffer(), 0, (int)length);
                }
            }
            // phases come last because field 28 is the highest number written.
            if(instance.phases != null)
            {
                foreach(var kvp in instance.phases)
                {
                    // The key is field 28 with length-delimited type, (28 << 3) | 2 = 226.
                    stream.Write(new byte[]{ 226, 1 }, 0, 2);
                    using (var msi0 = new System.IO.MemoryStream())
                    {
                        PhaseDef.Serialize(msi0, kvp);
                        uint length = (uint)msi0.Length;
                        SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, length);
                        stream.Write(msi0.GetBuffer(), 0, (int)length);
                    }
                }
            }
        }
        
        /// <summary>
        /// ToArray returns a copy trimmed to the written length, unlike GetBuffer above. The result
        /// has no outer length prefix, so it pairs with Deserialize(byte[]) and not with
        /// DeserializeLengthDelimited.
        /// </summary>
        public static byte[] SerializeToBytes(SceneDef instance)
        {
            // The whole scene is built in memory first, so the caller gets one array and no partly
            // written stream.
            using (var ms = new System.IO.MemoryStream())
            {
                SceneDef.Serialize(ms, instance);
                // For a fresh SceneDef with every reference null, the result is 8, 0, 16, 0, 200,
                // 1, 0: the two version fields and roomsIndexInSemanticTypes, all zero.
                return ms.ToArray();
            }
        }
    }
    
}
