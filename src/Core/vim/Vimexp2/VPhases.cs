/*
 * Holds a list of phase descriptions and derives an identifier from them. Each phase's id is
 * folded into one running hash and its name into a second hash, and the two hashes are then paired
 * into a Guid. Save writes nothing to the stream or the scene and always reports success.
 */
using System;
using System.Collections.Generic;
using System.IO;
using vimexp;
using amazon;
using Guid = vimexp.Guid;

namespace vim.Vimexp2
{
    public class vPhases : IVIMEXP_Object
    {
        public List<PhaseDesc> m_phases = new List<PhaseDesc>();

        public VIMEXP_TYPE VIMEXP_object_type
        {
            get
            {
                return VIMEXP_TYPE.PAHSES;
            }
        }

        public ushort VIMEXP_object_version
        {
            get
            {
                return 1;
            }
        }

        public Guid Id;

        /// <summary>
        /// With no phases, both hashes stay at their starting value of zero before they are paired
        /// into the Id.
        /// </summary>
        public void CalculateId()
        {
            System.UInt64 valueHash = 0;
            System.UInt64 nameHash = 0;

            foreach ( vimexp.PhaseDesc ph in m_phases )
            {
                valueHash = Hash.incLong( valueHash, ph.id );
                nameHash = Hash.incLong( nameHash, ph.name );
            }

            Id = new Guid( valueHash, nameHash );
        }

        public bool Save( System.IO.BinaryWriter writer, vimexp.SceneDef sceneDef )
        {
            return true;
        }
    }
}
