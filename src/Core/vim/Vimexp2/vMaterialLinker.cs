/*
 * Wraps a materials component that lists material Guids, and adds that component to the scene
 * definition when saved; no bytes go to the writer. The Id lives inside the component, so setting
 * Id or calling CalculateGuid changes the value that Save adds. CalculateGuid joins the text of
 * every material Guid, hashes the joined string, and combines the hash with a fixed Guid built
 * from a constant name.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using vimexp;
using amazon;
using amazon.lib;
using Guid = vimexp.Guid;

namespace vim.Vimexp2
{
    public class vMaterialLinker : IVIMEXP_Object, IComponent
    {
        public vimexp.Component data = new vimexp.Component()
        {
            type = vimexp.ComponentType.MATERIALS,
            materials = new List<Guid>(),
        };

        /// <summary>
        /// A constant Guid built by hashing a fixed name. CalculateGuid combines it with the hash
        /// of the material list.
        /// </summary>
        static readonly Guid matLinkGuid = vimexp.Utils.LongToGUID(0, Hash.Long( "MaterialLinkerComp" ) );

        //
        // IVIMEXP_Object
        //
        public VIMEXP_TYPE VIMEXP_object_type
        {
            get
            {
                return VIMEXP_TYPE.MATERIAL_LINKER;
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

        public Guid CalculateGuid()
        {
            // With no materials, the current Id is left unchanged and Guid.Empty is returned.
            if ( data.materials.Count == 0 )
                return Guid.Empty;

            StringBuilder sb = new StringBuilder();

            foreach ( Guid mt in data.materials )
                sb.Append( mt.ToString() );

            // The hashed string is built in list order, so the same materials in a different order
            // give different hash input.
            ulong hash = Hash.Long( sb.ToString() );

            this.Id = vimexp.Utils.Combine( matLinkGuid, vimexp.Utils.LongToGUID( hash, 0 ) );

            return Id;
        }

        public bool Save( BinaryWriter writer, vimexp.SceneDef sceneDef )
        {
            try
            {
                // The components list is created on first use, so the first saved component starts
                // the list.
                if ( sceneDef.components == null )
                    sceneDef.components = new List<Component>();
                sceneDef.components.Add( data );
            }
            catch ( Exception ex )
            {
                // Any exception is logged and reported as a false result rather than thrown.
                Log.WriteError( "matlinkerSave", ex );
                return false;
            }
            return true;
        }

        #region Component_API
        public ComponentType ComponentType
        {
            get
            {
                return ComponentType.MATERIALS;
            }
        }

        public IComponent Parent
        {
            get;
            set;
        }

        public SceneObject m_Object
        {
            get;
            set;
        }
        #endregion

    };
}
