/*
 * Bit flags: a revision both Current and Latest has value 3.
 */
using System;

namespace ui.screens.revisions
{
	[Flags]
	public enum RevisionModelStateEnum
	{ 
		None    = 0 ,
		Current = 0x01 ,
		Latest  = 0x02 ,
		Selected= 0x04 ,
	}
}
