/*
 * Scene subclass that adds m_nodes, a set of 64-bit keys that starts empty.
 */
using System.Collections.Generic;

namespace ImportFBX
{
   public class FBX_Scene : vimexp.Scene 
   {
		public HashSet<ulong> m_nodes;

		public FBX_Scene(vimexp.Project.Scene sc) : base(sc,false) {
			m_nodes = new HashSet<ulong>();
		}
    }
}
