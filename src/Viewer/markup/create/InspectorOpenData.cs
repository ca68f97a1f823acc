/*
 * Close and delete callbacks handed to an inspector; unset fields stay null.
 */
using System;

namespace markup.create {
	public struct InspectorOpenData
	{
		public Action HandleCloseClick;
		public Action HandleDeleteClick;
	}
}
