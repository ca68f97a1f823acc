/*
 * Builds an indexed triangle mesh from a positions list, an index list and flat attribute lists,
 * and derives a content-based Id from them. On Save it adds a mesh descriptor to the scene
 * definition, records the stream offset, and writes the indexes and attributes. The bounding box
 * is built lazily from Positions and reset to null whenever positions change through
 * MutablePositions, SetPositions or OffsetMesh. A save with closeMesh set keeps the box and the
 * point count, then releases the positions, normals and UV0; after that, bbox and NumPoints use
 * the kept values. Protected helpers rebuild welded indexes, nudge Y extremes, and replace the
 * geometry with a fixed box, and derived types can override Close.
 */
using System;
using System.Collections.Generic;
using System.IO;

using amazon;
using amazon.lib;
using ralveto;

using vimexp;

namespace vim.Vimexp2
{
    //! Indexed triangle mesh
    public class vMesh : IVIMEXP_Object
    {
        /// <summary>
        /// Null means the box is stale; ensureBBox rebuilds it from Positions on the next bbox
        /// read.
        /// </summary>
        private BoundingBoxXYZ _bbox; //!< bounding volume (local space)
        /// <summary>
        /// The point count kept by a closing Save. Once Positions is null, NumPoints and IsClosed
        /// read this value.
        /// </summary>
        private int numPointsAfterClose;
        /// <summary>
        /// The cached sample used by CompareTinned, filled once by GetTinnedPositions.
        /// </summary>
        private List<vimexp.Vector3d> thinnedPositions;

        /// <summary>
        /// The descriptor that Save adds to the scene. Id reads and writes data.id, and the
        /// surfaces in it give face ranges into Indexes.
        /// </summary>
        public vimexp.MeshDesc data = new vimexp.MeshDesc()
        {
            storage =  new vimexp.StorageDef(),
            surfaces = new List<vimexp.SurfaceDef>()
        };

        /// <summary>
        /// Three entries per triangle, each one an index into Positions.
        /// </summary>
        public List<UInt32> Indexes = new List<uint>();
        public List<vimexp.Vector3d> Positions = new List<vimexp.Vector3d>();
        /// <summary>
        /// Normals, UV0, Colors, Tangents and UV1 are flat lists of doubles that Save narrows to
        /// floats.
        /// </summary>
        public List<double> Normals = new List<double>();
        public List<double> UV0 = new List<double>();
        public List<double> Colors = new List<double>();
        public List<double> Tangents = new List<double>();
        public List<double> UV1 = new List<double>();

        /// <summary>
        /// The largest count whose triple still fits in an int: 715827882 * 3 = 2147483646, which
        /// is no more than int.MaxValue.
        /// </summary>
        public const int maxPointCount = 715827882; //int.MaxValue / 3;

        public vMesh()
        {
            // Starts as an empty box rather than null, so AddPoint can grow it one point at a time
            // without a full rebuild.
            this._bbox = new BoundingBoxXYZ();
        }

        #region Vimexp2_API
        public VIMEXP_TYPE VIMEXP_object_type
        {
            get
            {
                return VIMEXP_TYPE.MESH;
            }
        }
        public ushort VIMEXP_object_version
        {
            get
            {
                return 1;
            }
        }

        public BoundingBoxXYZ bbox
        {
            get
            {
                // Rebuilds the box first if a position change reset it to null.
                ensureBBox();
                return this._bbox;
            }
        }

        /// <summary>
        /// The center that OffsetMesh subtracted from every position; adding it back gives the
        /// original coordinates.
        /// </summary>
        public vimexp.Vector3d vOffset
        {
            get;
            private set;
        }

        public vimexp.Guid Id
        {
            get
            {
                return data.id;
            }
            set
            {
                data.id = value;
            }
        }

        #endregion

        /// <summary>
        /// Does work only when the box was reset. A closing Save calls this before it drops
        /// Positions, so the box outlives the point data.
        /// </summary>
        private void ensureBBox()
        {
            if ( this._bbox == null )
            {
                this._bbox = new BoundingBoxXYZ();
                for ( int i = 0; i < NumPoints; i++ )
                {
                    this._bbox.AddPoint( Positions [ i ].x, Positions [ i ].y, Positions [ i ].z );
                }
            }
        }

        /// <summary>
        /// Copies the other mesh's points into a new list, so adding or removing points in either
        /// mesh does not change the other; this mesh's box will be rebuilt.
        /// </summary>
        public void SetPositions( vMesh other )
        {
            ResetBBox();
            Positions = new List<vimexp.Vector3d>( other.Positions );
        }

        /// <summary>
        /// Returns the live list after resetting the box, so a caller's edits are picked up when
        /// bbox is next read.
        /// </summary>
        protected List<vimexp.Vector3d> MutablePositions()
        {
            ResetBBox();
            return Positions;
        }

        /// <summary>
        /// Copies the coordinates of point i into the caller's vector instead of handing out the
        /// stored element.
        /// </summary>
        public void GetPoint( int i, ref Vector3d v )
        {
            vimexp.Vector3d tmp = Positions [ i ];
            v.Set( tmp.x, tmp.y, tmp.z );
        }

        //! returns the number of points
        public int NumPoints
        {
            get
            {
                // After a closing Save, Positions is null and the count kept at that time is
                // returned.
                if ( Positions == null )
                    return numPointsAfterClose;

                return Positions.Count;
            }
        }

        /// <summary>
        /// Rebuilds Indexes and a welded Positions list one surface at a time. Each source vertex
        /// is compared with only the last 50 new positions, within 1e-6 on every axis; a match
        /// reuses that index and no match appends the vertex. Each surface's first_face and
        /// face_count are then rewritten to point at its range in the new Indexes. For non-triangle
        /// topology, only the first surface is kept and it gets the single face 0, 1, 2.
        /// </summary>
        protected void optimizePositions()
        {
            // Old indexes are discarded; the source positions are read as plain triangles, three
            // vertices per face.
            Indexes.Clear();

            if ( this.data.topology != MeshDesc.TopologyType.Triangles )
            {
                if ( this.data.surfaces.Count > 1 )
                    this.data.surfaces.RemoveRange( 1, this.data.surfaces.Count - 1 );

                foreach ( vimexp.SurfaceDef sd in this.data.surfaces )
                {
                    Indexes.AddRange( new uint [] { 0, 1, 2 } );
                    sd.face_count = 1;
                }

                return;
            }

            double EPSILON = 1e-6;

            // The starting capacity is a guess of half the source count; the list grows past it as
            // needed.
            var NewPositions = new List<vimexp.Vector3d>( Positions.Count / 2 );

            foreach ( vimexp.SurfaceDef sd in this.data.surfaces )
            {
                // The number of triangles already emitted by earlier surfaces, which becomes this
                // surface's first face.
                int newFirstFace = Indexes.Count / 3;

                int startPos, endPos;
                // A positive startPointIndex means read numPoints vertices from that index;
                // otherwise read three per face. Example: first_face 2 and face_count 3 read
                // positions 6 through 14.
                if ( sd.startPointIndex > 0 )
                {
                    startPos = sd.startPointIndex;
                    endPos = startPos + sd.numPoints;
                }
                else
                {
                    startPos = sd.first_face * 3;
                    endPos = ( sd.first_face + sd.face_count ) * 3;
                }

                for ( int i = startPos; i < endPos; i++ )
                {
                    var v = Positions [ i ];

                    int index = -1;
                    // The search window covers only the last 50 added positions, so a duplicate
                    // further back is appended again. With 80 new positions, j starts at 30; with
                    // 10, it starts at 0.
                    for ( int j = NewPositions.Count - 50 < 0 ? 0 : NewPositions.Count - 50; j < NewPositions.Count; j++ )
                    {
                        var p = NewPositions [ j ];
                        if ( Math.Abs( v.x - p.x ) < EPSILON && Math.Abs( v.y - p.y ) < EPSILON && Math.Abs( v.z - p.z ) < EPSILON )
                        {
                            index = j;
                            break;
                        }
                    }

                    if ( index >= 0 )
                        Indexes.Add( (uint)index );
                    else
                    {
                        NewPositions.Add( v );
                        Indexes.Add( (uint)( NewPositions.Count - 1 ) );
                    }
                }
                sd.first_face = (int)newFirstFace;
                // The count of triangles added for this surface. Example: Indexes grew from 12 to
                // 30, newFirstFace is 4, and face_count is 30 / 3 - 4 = 6.
                sd.face_count = ( Indexes.Count / 3 - newFirstFace );
            }
            Positions = NewPositions;
        }

        /// <summary>
        /// Moves every vertex that lies exactly on the highest Y down by the offset and every
        /// vertex exactly on the lowest Y up by it; all other vertices stay put. Example: a Y range
        /// of 0 to 3 becomes about 0.002 to 2.998 at those vertices. If every Y is equal, the first
        /// branch applies and they all move down.
        /// </summary>
        protected void Fix_Z_Fighting()
        {
            // A float literal widened to double, so the value is close to 0.002 but not exact.
            double OFFSET = 0.002f;

            double maxY = double.MinValue;
            double minY = double.MaxValue;

            for ( int i = 0; i < Positions.Count; i++ )
            {
                maxY = maxY > Positions [ i ].y ? maxY : Positions [ i ].y;
                minY = minY < Positions [ i ].y ? minY : Positions [ i ].y;
            }

            double topY = maxY - OFFSET;
            double bottomY = minY + OFFSET;
            for ( int i = 0; i < Positions.Count; i++ )
            {
                var oldPoint = Positions [ i ];
                if ( oldPoint.y == maxY )
                {
                    oldPoint.y = topY;
                    Positions [ i ] = oldPoint;
                }
                else if ( oldPoint.y == minY )
                {
                    oldPoint.y = bottomY;
                    Positions [ i ] = oldPoint;
                }
            }
        }

        /// <summary>
        /// Records the center and subtracts it from every position, so the mesh becomes relative to
        /// vc. The box is reset so it is rebuilt around the new origin.
        /// </summary>
        private void OffsetMesh( vimexp.Vector3d vc )
        {

            if ( ralveto.Utils.GlobalConfig.HasLogFlags( ralveto.Utils.GlobalConfig.LogFlag.transform ) )
                Log.Write( "Offset for far mesh : {0}", vc );

            this.vOffset = vc;
            for ( int i = 0; i < Positions.Count; i++ )
            {
                var p = Positions [ i ];
                p -= this.vOffset;
                Positions [ i ] = p;
            }
            ResetBBox();
        }

        #region EZC
        public void GrowPositions( int vertexCount )
        {
            this.Positions.Capacity = this.Positions.Capacity + vertexCount;
        }

        public void AddPoint( double x, double y, double z, bool updateBox = true )
        {
            AddPoint( new vimexp.Vector3d() { x = x, y = y, z = z }, updateBox );
        }

        public void AddPoint( ref vimexp.Vector3d v, bool updateBox = true )
        {
            Positions.Add( v );
            if ( updateBox )
                bbox.AddPoint( v.x, v.y, v.z );
        }

        public void AddPoint( vimexp.Vector3d v, bool updateBox = true )
        {
            AddPoint( ref v, updateBox );
        }

        public virtual void PositionOptimizer()
        {
        }

        public void ResetBBox()
        {
            this._bbox = null;
        }

        #endregion

        /// <summary>
        /// Recenters the mesh only when the box center's squared length is past the far-scene limit
        /// and the extent's squared length is not. A mesh that is both far and large is logged and
        /// left where it is, and with offset false nothing changes.
        /// </summary>
        public void CheckFarMesh( bool offset = true )
        {
            vimexp.Vector3d vc = this.bbox.GetCenter();
            if ( vc.LenghtSquared > ralveto.Utils.maxFarSceneDistSq )
            {
                var vr = this.bbox.GetExtent();
                if ( vr.LenghtSquared > ralveto.Utils.maxFarSceneDistSq )
                {
                    Log.Write( "Mesh is far & its size is too large vc={0} vr={1}", Math.Sqrt( vc.LenghtSquared ), Math.Sqrt( vr.LenghtSquared ) );
                    return;
                }

                if ( offset )
                    OffsetMesh( vc );
            }
        }

        /// <summary>
        /// Each thread gets its own scratch array, so CalculateGuid calls running on different
        /// threads never share the buffer.
        /// </summary>
        [ThreadStatic]
        static double [] vpos;

        /// <summary>
        /// The Id pairs a hash over all positions with a hash over the indexes, each surface's
        /// face_count and first_face, a nonzero partIndex and a non-empty sourceFile.
        /// </summary>
        public void CalculateGuid( int precision = 0 )
        {
            ulong pointHash = 0;
            if ( vpos == null )
                vpos = new double [ 3 ];
            if ( precision == 0 )
            {
                for ( int i = 0; i < Positions.Count; i++ )
                {
                    var p = Positions [ i ];
                    vpos [ 0 ] = p.x;
                    vpos [ 1 ] = p.y;
                    vpos [ 2 ] = p.z;
                    pointHash = Hash.incLong( pointHash, vpos );
                }
            }
            else
            {
                // A nonzero precision scales each coordinate and truncates it toward zero, so
                // nearby values can hash the same. Example: precision 1000 maps 1.2341 and 1.2349
                // both to 1234.
                for ( int i = 0; i < Positions.Count; i++ )
                {
                    var p = Positions [ i ];
                    vpos [ 0 ] = (long)( p.x * precision );
                    vpos [ 1 ] = (long)( p.y * precision );
                    vpos [ 2 ] = (long)( p.z * precision );
                    pointHash = Hash.incLong( pointHash, vpos );
                }
            }

            ulong indexHash = Hash.Long( this.Indexes.ToArray() );

            foreach ( vimexp.SurfaceDef sd in data.surfaces )
            {
                indexHash = Hash.incLong( indexHash, sd.face_count );
                indexHash = Hash.incLong( indexHash, sd.first_face );
            }

            // A partIndex of 0 and an empty sourceFile add nothing to the hash.
            if ( this.data.partIndex != 0 )
                indexHash = Hash.incLong( indexHash, this.data.partIndex );

            if ( !String.IsNullOrEmpty( this.data.sourceFile ) )
                indexHash = Hash.incLong( indexHash, this.data.sourceFile );

            this.Id = vimexp.Utils.LongToGUID( pointHash, indexHash );
        }

        /// <summary>
        /// The base version does nothing and reports success; CreateRoomMesh calls this after it
        /// rebuilds the geometry.
        /// </summary>
        public virtual bool Close( bool createTinned )
        {
            return true;
        }

        public virtual bool Close()
        {
            return this.Close( false );
        }

        //! returns true if Close was called
        public bool IsClosed
        {
            get
            {
                // True only after a closing Save of a mesh with at least one point; a closing save
                // of an empty mesh still reads as open.
                return numPointsAfterClose != 0;
            }
        }

        //for test reference and Tinned mesh force to debug rendering
        const int tinnedStep = 20;
        public static bool createTinned;
        /// <summary>
        /// Caches either the full list, for 400 points or fewer, or every 20th point starting at
        /// index 0. Example: 1000 points give indices 0, 20, … 980, which is 50 entries. Returns
        /// null when the positions are gone and nothing was cached.
        /// </summary>
        private List<vimexp.Vector3d> GetTinnedPositions()
        {
            if ( thinnedPositions == null )
            {
                if ( this.Positions == null )
                    return null;

                if ( this.NumPoints <= 400 )
                    thinnedPositions = this.Positions;
                else
                {
                    thinnedPositions = new List<vimexp.Vector3d>( this.NumPoints / tinnedStep );
                    for ( int i = 0; i < this.NumPoints; i += tinnedStep )
                         thinnedPositions.Add( Positions[i] );
                }
            }
            return thinnedPositions;
        }

        /// <summary>
        /// Counts meshes as equal when they are the same object or share an Id. Otherwise it needs
        /// equal point counts and a box center and extent within 0.001, then compares sampled
        /// points. A mesh that still has Positions is walked in steps of 20 through the full list;
        /// one without is read one entry at a time from its cached sample.
        /// </summary>
        public bool CompareTinned( vMesh other )
        {
            if ( object.ReferenceEquals( this, other ) || this.Id == other.Id )
                return true;

            if ( this.NumPoints != other.NumPoints )
                return false;

            // quick compare on some aspect
            float EPSILON = 0.001f;
            if ( !this.bbox.GetCenter().AlmostEqual( other.bbox.GetCenter(), EPSILON ) ||
                !this.bbox.GetExtent().AlmostEqual( other.bbox.GetExtent(), EPSILON ) )
                return false;

            List<vimexp.Vector3d> lhsV, rhsV;

            int stepLeft = 1;
            int stepRight = 1;
            if ( this.Positions != null )
            {
                lhsV = this.Positions;
                stepLeft = tinnedStep;
            }
            else
            {
                lhsV = this.GetTinnedPositions();
                stepLeft = 1;
            }

            // A closed mesh with no cached sample cannot be sampled and is reported as different.
            if ( lhsV == null )
                return false;

            if ( other.Positions != null )
            {
                rhsV = other.Positions;
                stepRight = tinnedStep;
            }
            else
            {
                rhsV = other.GetTinnedPositions();
                stepRight = 1;
            }

            if ( rhsV == null )
                return false;

            int step = 0;
            int oi = 0;
            // Runs once for every 20 points, rounded up. Example: 45 points give i = 0, 20 and 40,
            // so three comparisons.
            for ( int i = 0; i < this.NumPoints; i += tinnedStep )
            {
                if ( !lhsV [ step ].AlmostEqual( rhsV [ oi ], EPSILON ) )
                    return false;

                step += stepLeft;
                oi += stepRight;
            }

            return true;
        }

        public void CloseMesh( bool createTinned = false )
        {
            // Builds the box from the current positions if it was reset. If Positions is already
            // null, the existing box is kept and the call is only logged.
            ensureBBox();

            if ( Positions == null )
                Log.WriteOnce( "calling CloseMesh for closed mesh" );
        }

        #region storage

        /// <summary>
        /// Lets a caller supply its own writer for the UV0 block in Save.
        /// </summary>
        public interface IStorage
        {
            void WriteData(BinaryWriter writer);
        };

        public IStorage uvStorage = null;
        /// <summary>
        /// When set, Save releases the positions, normals and UV0 after writing them.
        /// </summary>
        public bool closeMesh = false;

        //! if true, clone mesh data during save - keep data in place
        public bool clone;

        #region IVIMEXP_Object
        /// <summary>
        /// Adds a descriptor to sceneDef.meshes, records the stream position as its storage offset,
        /// then writes the data in this order: indexes, positions, colors, UV0 or uvStorage, UV1,
        /// normals and tangents. Doubles are narrowed to floats. Normals are cleared before the
        /// write.
        /// </summary>
        public bool Save( BinaryWriter writer, vimexp.SceneDef sceneDef )
        {
            Normals.Clear();
            try
            {
                if ( sceneDef.meshes == null )
                    sceneDef.meshes = new List<MeshDesc>();

                if ( clone )
                {
                    // The clone gets a new random Id and shares this mesh's surfaces list; this
                    // mesh's own descriptor is not added to the scene.
                    vimexp.MeshDesc cloned = new vimexp.MeshDesc();

                    cloned.id = vimexp.Guid.NewGuid();
                    cloned.storage = new vimexp.StorageDef();
                    cloned.surfaces = this.data.surfaces;

                    sceneDef.meshes.Add( cloned );

                    // The offset is taken before any bytes are written, so it marks the start of
                    // the index block.
                    cloned.storage.offset = writer.BaseStream.Position;
                }
                else
                {
                    sceneDef.meshes.Add( this.data );
                    this.data.storage.offset = writer.BaseStream.Position;
                }

                byte [] scratch_buffer = null;
                Utils.WriteListUint( Indexes, writer, scratch_buffer );

                Utils.WriteListDoubleToFloat( Positions, writer, scratch_buffer );
                Utils.WriteListDoubleToFloat( Colors, writer, null );
                if ( uvStorage == null )
                    Utils.WriteListDoubleToFloat( UV0, writer, null );
                else
                    uvStorage.WriteData( writer );
                Utils.WriteListDoubleToFloat( UV1, writer, null );
                Utils.WriteListDoubleToFloat( Normals, writer, null );
                Utils.WriteListDoubleToFloat( Tangents, writer, null );

                // After a closing save, the box is built and the point count kept before the point
                // data is dropped; bbox and NumPoints then rely on them.
                if ( this.closeMesh )
                {
                    ensureBBox();
                    numPointsAfterClose = Positions.Count;
                    Positions = null;
                    Normals = null;
                    UV0 = null;
                }
            }
            catch ( Exception ex )
            {
                // IO errors are logged and rethrown; any other exception is logged and reported as
                // false.
                Log.Write( "Error at Mesh.Save : '{0}'", ex.Message );
                if ( ex as IOException != null )
                    throw;
                return false;
            }
            return true;
        }
        #endregion
        #endregion

        #region Graph ROOM geometry utils

        /// <summary>
        /// Replaces the geometry with 36 unindexed vertices, which make 12 triangles of a cube with
        /// side 2. On X and Z the cube is centered on the old box center; on Y it is centered on
        /// the old box bottom. Example: an old Y range of 0 to 4 gives center 2 and extend 2, so
        /// the new Y range is -1 to 1. An invalid box places the cube at the origin with no shift.
        /// </summary>
        protected void SetRoomMesh()
        {
            double [] rp = new double []{
                -1,  1, -1,
                 1,  1, -1,
                -1, -1, -1,
                 1,  1, -1,
                 1, -1, -1,
                -1, -1, -1,
                -1,  1,  1,
                -1, -1,  1,
                 1,  1,  1,
                 1, -1,  1,
                 1,  1,  1,
                -1, -1,  1,
                 1,  1, -1,
                 1,  1,  1,
                 1, -1,  1,
                 1,  1, -1,
                 1, -1,  1,
                 1, -1, -1,
                -1,  1, -1,
                -1, -1,  1,
                -1,  1,  1,
                -1,  1, -1,
                -1, -1, -1,
                -1, -1,  1,
                -1, -1,  1,
                -1, -1, -1,
                 1, -1,  1,
                 1, -1,  1,
                -1, -1, -1,
                 1, -1, -1,
                -1,  1,  1,
                 1,  1,  1,
                -1,  1, -1,
                 1,  1,  1,
                 1,  1, -1,
                -1,  1, -1,
            };
            vimexp.Vector3d center;
            double extend;

            // The old box has to be read here, before MutablePositions below resets it and the
            // positions are cleared.
            if ( this.bbox.IsValid )
            {
                center = this.bbox.GetCenter();

                extend = ( this.bbox.maxPt - this.bbox.minPt ).y / 2;
            }
            else
            {
                center = vimexp.Vector3d.ZERO;
                extend = 0;
            }

            MutablePositions().Clear();
            this.Indexes.Clear();
            if ( this.UV0 != null )
                UV0.Clear();
            if ( this.Colors != null )
                Colors.Clear();
            if ( this.Tangents != null )
                Tangents.Clear();

            for ( UInt32 p = 0; p < rp.Length / 3; p++ )
            {
                // The first AddPoint rebuilds the reset box from the one-point list; each later
                // call extends that box.
                AddPoint(
                            center.x + rp [ p * 3 ],
                            center.y - extend + rp [ p * 3 + 1 ],
                            center.z + rp [ p * 3 + 2 ]
                        );

                Indexes.Add( p );
            }

            this.data.surfaces.Clear();
            vimexp.SurfaceDef sd = new vimexp.SurfaceDef();
            sd.first_face = 0;
            // One surface covers all 36 / 3 = 12 faces.
            sd.face_count = this.Indexes.Count / 3;
            data.surfaces.Add( sd );
        }

        /// <summary>
        /// Rejects null and a plain vMesh instance, so only a derived type is accepted. Rebuilds
        /// that mesh in place, calls its Close, and returns the same instance.
        /// </summary>
        public static vMesh CreateRoomMesh( vMesh mesh )
        {
            if ( mesh == null )
                throw new ArgumentNullException( "mesh must specified" );

            if ( mesh.GetType() == typeof( vMesh ) )
                throw new ArgumentException( "mesh must be derived from vMesh" );

            mesh.SetRoomMesh();
            mesh.Close();
            return mesh;
        }

        #endregion

    }
}
