/*
 * Holds a viewport's box corners, crop, view range, phase and sheet-link data, along with the
 * enums stored in it; the protocol buffer readers in the serialization part fill these members.
 */
using System.Collections.Generic;
using SilentOrbit.ProtocolBuffers;

namespace vim
{
	public partial class SViewPort
	{
		/// <summary>
		/// boxMin and boxMax are plain fields rather than properties, so the readers can pass them
		/// by ref to Vector3Serializer.
		/// </summary>
		public Vector3 boxMin;
		public Vector3 boxMax;
		public ViewportRotation rotation { get; set; }
		public BoundingBoxXYZ cropBox { get; set; }
		public string viewGuid { get; set; }
		public float cropBoxScale { get; set; }
		public string Id { get; set; }
		public string detailNumber { get; set; }
		public List<SheetLink> links { get; set; }
		public ViewRange viewRange { get; set; }
		public FarClipping farClipping { get; set; }
		public string ActivePhaseName { get; set; }
		public int ActivePhaseFilter { get; set; }
		public vim.UserViewRange userViewRange { get; set; }
		public CreationType creationType { get; set; }

		public enum CreationType
		{
			Unknown = 0,

			Export = 1,

			Manual = 2,
			/// <summary>
			/// MANUAL is an alias with the same value, 2, as Manual, so either name reads and
			/// writes identically.
			/// </summary>
			MANUAL = Manual,

			/// <summary>Placed by the viewer's assisted viewport creation.</summary>
			AUTO_ASSISTED = 3
		}

		public enum ViewportRotation
		{
			None = 0,
			Clockwise = 1,
			Counterclockwise = 2
		}
	}
}
