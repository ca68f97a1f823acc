/*
 * Holds one placement: a position, an optional 3x3 rotation (null means none) and a scale, plus
 * prop, authoring tool, model and parent ids, all kept in a vimexp.Component record. Save adds
 * that record to the scene's component list, or with clone set adds a copy with a fresh id, and
 * writes nothing to the stream. Assigning Parent stores the parent's id in the record, and
 * SetParent also adds this to the parent's Childs, which UpdateByOffset walks to keep children in
 * place. AbsTransform composes a copy with each ancestor through Rel2Abs and TransformPoint. After
 * Lock, the guarded setters throw.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

using vimexp;
using amazon;
using amazon.lib;
using ralveto;
using Guid = vimexp.Guid;
using Matrix3x3d = vimexp.Matrix3x3d;

namespace vim.Vimexp2
{
    using Vector3 = vimexp.Vector3;
    //! Transformation description
    public class vPos_component : IVIMEXP_Object,
                                  IComponent
    {
        /// <summary>
        /// Once locked, every setter and CalculateGuid throw.
        /// </summary>
        bool locked = false;

        public uint blobId;
        public vimexp.PosCompData.Flags flags;

        /// <summary>
        /// Null until SetIfcGuid stores a value; an empty id resets it to null, and an id that
        /// cannot be parsed leaves it unchanged.
        /// </summary>
        private string ifcGuid;
        private IComponent parent;
        private List<IComponent> parents;

        public VIMEXP_TYPE VIMEXP_object_type
        {
            get
            {
                return VIMEXP_TYPE.POS_COMPONENT;
            }
        }
        public ushort VIMEXP_object_version
        {
            get
            {
                return 1;
            }
        }

        public bool Locked
        {
            get
            {
                return locked;
            }
        }
        /// <summary>
        /// There is no unlock. The flag only gates the setters that check Locked and CalculateGuid;
        /// Parent, Childs and the transform methods still change the data.
        /// </summary>
        public void Lock()
        {
            locked = true;
        }

        public Guid Id
        {
            get
            {
                // An empty id is replaced lazily by a random one with its high half cleared.
                if ( data.id.IsEmpty() )
                {
                    data.id = vimexp.Guid.NewGuid();
                    data.id.hi = 0;
                }
                return data.id;
            }

            set
            {
                if ( Locked )
                    throw new System.InvalidOperationException( "vPos_component.set_id for locked" );
                data.id = value;
            }
        }

        public virtual void UpdatePropId()
        { }

        public Guid data_prop_id
        {
            get
            {
                return data.prop_id;
            }

            set
            {
                if ( Locked )
                    throw new System.InvalidOperationException( "vPos_component.set_data_prop_id for locked" );
                data.prop_id = value;
            }
        }

        public String data_authoring_tool_id
        {
            get
            {
                return data.authoring_tool_id;
            }

            set
            {
                if ( Locked )
                    throw new System.InvalidOperationException( "vPos_component.set_data_authoring_tool_id for locked" );

                data.authoring_tool_id = value;
            }
        }

        public vimexp.Vector3d data_position
        {
            get
            {
                return data.position;
            }
        }

        /// <summary>
        /// May be null. The default constructor clears it, and TransformPoint and IsIdentity treat
        /// null as no rotation.
        /// </summary>
        public Matrix3x3d data_rotation
        {
            get
            {
                return data.rotationD;
            }
        }
        public Vector3 data_scale
        {
            get
            {
                return data.scale;
            }

            set
            {
                if ( Locked )
                    throw new System.InvalidOperationException( "vPos_component.set_data_scale for locked" );
                data.scale = value;
            }
        }

        /// <summary>
        /// Returns the live list, or null until data_model_id is first set.
        /// </summary>
        public List<vimexp.Guid> data_model_ids
        {
            get
            {
                return data.model_id;
            }
        }

        /// <summary>
        /// Write-only. Each assignment appends to the model id list instead of replacing it,
        /// creating the list on first use; duplicates are kept.
        /// </summary>
        public vimexp.Guid data_model_id
        {
            set
            {
                if ( Locked )
                    throw new System.InvalidOperationException( "vPos_component.set_data_model_id for locked" );

                if ( this.data.model_id == null )
                    this.data.model_id = new List<Guid>();

                this.data.model_id.Add( value );
            }
        }

        /// <summary>
        /// This is the record that Save hands to the scene; the wrappers above read and write its
        /// fields, and its type is fixed to POS.
        /// </summary>
        protected vimexp.Component data = new vimexp.Component() { type = vimexp.ComponentType.POS };

        public bool clone;

        /// <summary>
        /// Constant mixed in between this component's own hash and the parent's id in
        /// CalculateGuid, so the parent's id is never combined directly with the bare transform
        /// hash.
        /// </summary>
        static readonly vimexp.Guid parentPosGuid = vimexp.Utils.LongToGUID( Hash.Long( "ParentPosComp" ), 0 );

        /// <summary>
        /// Starts with no rotation, so TransformPoint only translates until a rotation is assigned.
        /// </summary>
        public vPos_component()
        {
            this.data.rotationD = null;
        }

        /// <summary>
        /// Copies only rotation and position; scale, ids and parent are not copied.
        /// </summary>
        public vPos_component( vPos_component other )
        {
            // The rotation goes through Copy instead of sharing other's matrix reference; a null
            // rotation stays null.
            data.rotationD = other.data.rotationD != null ? other.data.rotationD.Copy() : null;
            data.position = other.data.position;
        }

        /// <summary>
        /// The component record is only added to sceneDef.components, which is created on first
        /// use. Exceptions are logged and turned into a false result.
        /// </summary>
        public bool Save( BinaryWriter writer, vimexp.SceneDef sceneDef )
        {
            try
            {
                if ( sceneDef.components == null )
                    sceneDef.components = new List<Component>();

                if ( clone )
                {
                    // The clone gets a fresh random id, its own rotation copy and its own model id
                    // list, so later edits to this component's matrix or model ids do not reach
                    // the saved record.
                    var cloned = new Component()
                    {
                        id = vimexp.Guid.NewGuid(),
                        type = this.data.type,
                        rotationD = this.data.rotationD != null ? this.data.rotationD.Copy() : null,
                        position = this.data.position,
                        scale = this.data.scale,
                        parent_id = this.data.parent_id,
                        prop_id = this.data.prop_id,
                        authoring_tool_id = this.data.authoring_tool_id,
                        model_id = this.data.model_id != null ? new List<Guid>( this.data.model_id ) : null
                    };
                    sceneDef.components.Add( cloned );
                }
                else
                    sceneDef.components.Add( this.data );
            }
            catch ( Exception ex )
            {
                Log.WriteError( "vPos_componentSave", ex );
                return false;
            }
            return true;
        }

        #region Component_API
        public ComponentType ComponentType
        {
            get
            {
                return ComponentType.POS;
            }
        }

        public String IfcGuid
        {
            get
            {
                return ifcGuid;
            }
        }

        /// <summary>
        /// Converts a System.Guid to the IFC string form through Ifc.IfcGuid.
        /// </summary>
        public void SetIfcGuid( System.Guid guid )
        {
            this.ifcGuid = Ifc.IfcGuid.ToIfcGuid( guid );
        }

        public void SetIfcGuid( string unique_id )
        {
            if ( String.IsNullOrEmpty( unique_id ) )
            {
                this.ifcGuid = null;
                return;
            }

            String cleanID = unique_id;
            int length = cleanID.Length;

            // A 45-character id is a 36-character guid, a separator and a hex value; that value is
            // XORed into the last 8 hex digits. The first call only checks that the guid part
            // parses and throws if it does not.
            if ( 45 == length ) // Vectorworks style joint guid
            {
                new System.Guid( cleanID.Substring( 0, 36 ) );
                int nahm = Int32.Parse( cleanID.Substring( 37 ), System.Globalization.NumberStyles.AllowHexSpecifier );
                int highByte = Int32.Parse( cleanID.Substring( 28, 8 ), System.Globalization.NumberStyles.AllowHexSpecifier );
                int finalByte = highByte ^ nahm;
                // Keeps the first 28 characters and writes the XOR result as 8 lowercase hex
                // digits. For example, last digits 00000010 with suffix 3 give 00000013. Hex
                // parsing into int accepts all 8-digit values by wrapping the upper half to
                // negatives, and x8 prints them back as the same 8 digits.
                cleanID = cleanID.Substring( 0, 28 ) + finalByte.ToString( "x8" );
            }

            // A 22-character id is taken as an IFC id already; anything else must parse as a Guid.
            if ( 22 == cleanID.Length )
            {
                this.ifcGuid = cleanID;
            }
            else
            {
                System.Guid result;
                // This includes the 36-character result of the branch above. On failure the error
                // is logged and the previous ifcGuid is kept.
                if ( System.Guid.TryParse( cleanID, out result ) )
                    this.ifcGuid = Ifc.IfcGuid.ToIfcGuid( result );
                else
                    Log.WriteError( "Error parsing ifc guid: " + cleanID, null );
            }
        }

        /// <summary>
        /// Null until a non-null Parent is first assigned.
        /// </summary>
        public List<IComponent> Parents
        {
            get
            {
                return parents;
            }
        }

        public IComponent Parent
        {
            get
            {
                return parent;
            }

            // Every non-null assignment is appended to Parents, so the list holds each parent ever
            // set, not the chain.
            set
            {
                // The parent's Id is read here, so a vPos_component parent with an empty id gets
                // its random id created at this point.
                parent = value;
                // initialize parent_id inside Vimexp object and not in ifc_converter
                this.data.parent_id = value != null ? value.Id : default( vimexp.Guid );

                if ( value != null )
                {
                    if ( this.parents == null )
                        this.parents = new List<IComponent>();

                    this.parents.Add( value );
                }
            }
        }

        /// <summary>
        /// Null until SetParent adds the first child; UpdateByOffset skips the children while it is
        /// null.
        /// </summary>
        public List<vPos_component> Childs
        {
            get;
            set;
        }

        /// <summary>
        /// Links both ways; reassigning does not remove this from the old parent's Childs.
        /// </summary>
        protected void SetParent( vPos_component parent )
        {
            // The reference check returns early when this parent is already set, so a repeated
            // call does not add this to Childs twice.
            if ( Parent == parent )
                return;

            this.Parent = parent;

            if ( parent != null )
            {
                if ( parent.Childs == null )
                    parent.Childs = new List<vPos_component>();

                parent.Childs.Add( this );
            }
        }

        public SceneObject m_Object
        {
            get;
            set;
        }
        #endregion

        /// <summary>
        /// Id hashes the transform with prop id, authoring tool id and model ids, then chains in
        /// the parent id, so the parent's id must be final first.
        /// </summary>
        private void CalculateGuid()
        {
            if ( Locked )
                throw new System.InvalidOperationException( "vPos_component.CalculateGuid for locked" );

            // Starts from a hash of position, rotation and scale. Each further part that is
            // present is folded in with Combine, so an empty prop id, an empty tool id or a null
            // model list leaves the hash unchanged.
            vimexp.Guid posHash = vimexp.Utils.CalculatePosGuid( data.position, data.rotationD, data.scale );

            if ( !data.prop_id.IsEmpty() )
                posHash = vimexp.Utils.Combine( posHash, data.prop_id );

            if ( !String.IsNullOrEmpty( data_authoring_tool_id ) )
                posHash = vimexp.Utils.Combine( posHash, vimexp.Utils.LongToGUID( Hash.Long( data_authoring_tool_id ), 0 ) );

            if ( data.model_id != null )
            {
                // Model ids are concatenated as text in list order, so the resulting hash depends
                // on their order.
                var sb = new StringBuilder();
                foreach ( var mlId in data.model_id )
                    sb.Append( mlId );
                posHash = vimexp.Utils.Combine( posHash, vimexp.Utils.LongToGUID( Hash.Long( sb.ToString() ), 0 ) );
            }

            if ( Parent != null )
                this.Id = vimexp.Utils.Combine( posHash, parentPosGuid, Parent.Id );
            else
                this.Id = posHash;

            if ( this.Id.IsEmpty() )
                Log.Write( "PositionComponent : Guid is empty" );
        }

        /// <summary>
        /// Returns the inverse of this transform; the product computed afterwards is never used.
        /// </summary>
        public void Invert( out ralveto.Matrix4 m )
        {
            // The 4x4 matrix is built from rotation and position only, since data_scale is not
            // passed in. m is then inverted in place.
            m = new ralveto.Matrix4();
            ralveto.Extension.Create( m, data_rotation, data_position, 1 );
            m.inverse();

            Matrix4 mx = new Matrix4();
            ralveto.Extension.Create( mx, data_rotation, data_position, 1 );

            var undef = m * mx;
        }

        /// <summary>
        /// Places this transform into master's space; a missing rotation counts as identity.
        /// </summary>
        private void Rel2Abs( vPos_component master )
        {
            if ( master == null )
                return;
            // The master's rotation is applied on the left, so this component's own rotation acts
            // first. When this component has none, master's rotation is copied instead of shared.
            if ( master.data.rotationD != null )
                this.data.rotationD = this.data.rotationD != null ? master.data.rotationD * this.data.rotationD : master.data.rotationD.Copy();
            // The own position is rotated by master's rotation and shifted by master's position.
            // For example, master at (10,0,0) with no rotation moves (1,2,3) to (11,2,3).
            this.data.position = master.TransformPoint( this.data.position );
        }

        public vimexp.Vector3d TransformPoint( vimexp.Vector3d v )
        {
            // With no rotation, the point is only moved by the position.
            if ( this.data.rotationD == null )
                return v + this.data.position;

            var P1 = this;
            vimexp.Vector3d tmp = new vimexp.Vector3d();
            // Each output coordinate is one row of the rotation dotted with v, plus the matching
            // position component. For example, with m00 = 0, m01 = -1, m10 = 1 and m11 = 0, the
            // point (1,0,0) maps to (0,1,0) before the shift.
            tmp.set(
                v.x * P1.data.rotationD.m00 + v.y * P1.data.rotationD.m01 + v.z * P1.data.rotationD.m02 + P1.data.position.x,
                v.x * P1.data.rotationD.m10 + v.y * P1.data.rotationD.m11 + v.z * P1.data.rotationD.m12 + P1.data.position.y,
                v.x * P1.data.rotationD.m20 + v.y * P1.data.rotationD.m21 + v.z * P1.data.rotationD.m22 + P1.data.position.z );
            return tmp;
        }

        public vimexp.Vector3d MultVector3d( vimexp.Vector3d offset )
        {
            return TransformPoint( offset );
        }

        /// <summary>
        /// Builds a component whose position is offset placed in master's space and whose rotation
        /// is a copy of master's. With a null master, the result is just the offset with no
        /// rotation.
        /// </summary>
        public static vPos_component MultVector3d( vPos_component master, Vector3d offset )
        {
            vPos_component result = new vPos_component();
            result.data.position.set( offset.x, offset.y, offset.z );
            result.Rel2Abs( master );
            return result;
        }

        private void traverse_childs( Matrix4 mx )
        {
            // Childs must be non-null here; UpdateByOffset checks this before calling. Each
            // child's rotation and position are rebuilt from its own matrix multiplied by mx.
            foreach ( var child in Childs )
            {
                Matrix4 m1 = new Matrix4();
                ralveto.Extension.Create( m1, child.data.rotationD, child.data.position, 1 );
                Matrix4 md = m1 * ( mx );
                Matrix3x3d r;
                // The out argument writes the decomposed translation straight into the child's
                // position field.
                ralveto.Extension.get( md, out r, out child.data.position );
                child.data.rotationD = r;
            }
        }

        /// <summary>
        /// Applies a translation in front of this transform, then reapplies to the children the
        /// inverse of that change so their world placement stays put.
        /// </summary>
        public void UpdateByOffset( vimexp.Vector3d offset )
        {
            Matrix4 m1 = new Matrix4();
            ralveto.Extension.Create( m1, data.rotationD, data.position, 1 );
            Matrix4 mx = new Matrix4();
            ralveto.Extension.Create( mx,
                Matrix3x3d.CreateIdentity(),
                new vimexp.Vector3d()
                {
                    x = offset.x,
                    y = offset.y,
                    z = offset.z
                },
                1 );

            var m2 = mx * m1;

            Matrix3x3d r;
            ralveto.Extension.get( m2, out r, out data.position );
            this.data.rotationD = r;

            if ( this.Childs != null )
            {
                // m2 is copied before inverting because inverse works in place. mu = m1 *
                // inverse(m2) is the correction that cancels the offset for the children.
                Matrix4 t = new Matrix4( m2 );
                t.inverse();
                var mu = m1 * t;

                this.traverse_childs( mu );
            }
        }

        /// <summary>
        /// Walks up the parents from the nearest one; parents that are not a
        /// vPos_component are skipped.
        /// </summary>
        public vPos_component AbsTransform()
        {
            // Starts from a copy of the own rotation and position only, so the result has a
            // default scale and no ids or parent.
            vPos_component comp = new vPos_component( this );

            // Each step applies the next ancestor on the left of what has been built so far. An
            // ancestor that is not a vPos_component reaches Rel2Abs as null and is skipped, but
            // the walk still continues through its Parent.
            for ( IComponent parent = Parent; parent != null; parent = parent.Parent )
                comp.Rel2Abs( parent as vPos_component );
            return comp;
        }

        public bool IsIdentity
        {
            get
            {
                // Position tolerance is 0.005 on each axis; a missing rotation counts as identity.
                return data_position.AlmostEqual( vimexp.Vector3d.ZERO, 0.005 ) && ( data_rotation == null || data_rotation.IsIdentity );
            }
        }
    }
}
