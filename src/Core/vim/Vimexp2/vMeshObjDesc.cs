/*
 * Wraps an object descriptor that lists component Guids, and adds that descriptor to the scene
 * definition's object list when saved; the list is created on first use and no bytes go to the
 * writer. Each instance starts with a fresh random Id, which the Id property reads and writes
 * inside the descriptor.
 */
using System;
using System.Collections.Generic;
using System.IO;
using vimexp;
using amazon;
using amazon.lib;
using Guid = vimexp.Guid;

namespace vim.Vimexp2
{
    public class vMeshObjDesc : IVIMEXP_Object
    {
        /// <summary>
        /// A constant Guid made from a hashed fixed name; it is protected so derived types can use
        /// it.
        /// </summary>
        protected static readonly Guid meshObjectDescGuid = vimexp.Utils.LongToGUID( Hash.Long( "MeshObjectDesc" ), 0 );

        //
        // IVIMEXP_Object API
        //
        public VIMEXP_TYPE VIMEXP_object_type
        {
            get
            {
                return VIMEXP_TYPE.OBJECT_DESCRIPTOR;
            }
        }
        public ushort VIMEXP_object_version
        {
            get
            {
                return 1;
            }
        }
        public Guid Id
        {
            get
            {
                return data.id;
            }

            set
            {
                this.data.id = value;
            }
        }

        public vimexp.ObjectDesc data = new vimexp.ObjectDesc()
        {
            components = new List<Guid>(),
            id = vimexp.Guid.NewGuid()
        };

        public bool Save( BinaryWriter writer, vimexp.SceneDef sceneDef )
        {
            try
            {
                if ( sceneDef.object_descs == null )
                    sceneDef.object_descs = new List<ObjectDesc>();

                sceneDef.object_descs.Add( this.data );
            }
            catch ( Exception ex )
            {
                Log.WriteError( "vMeshObjDesc", ex );
                return false;
            }

            return true;
        }
    }
}
