/*
 * Fixed OrderNumber values for common parameters, from Name at 0 through Description at 9.
 */
namespace paramData {
	public static class ParamDataHelper {
		public const int NameOrder = 0;
		public const int SizeOrder = 1;
		public const int ModifiedOrder = 2;
		public const int UpdatedOrder = 3;
		public const int UpdatedByOrder = 4;
		public const int CreatedOrder = 5;
		public const int CreatedByOrder = 6;
		public const int DimensionOrder = 7;
		public const int ResolutionOrder = 8;
		public const int DescriptionOrder = 9;
		/// <summary>
		/// 1000 sits far above 0–9, so unknown types come after all named ones when ordered
		/// ascending.
		/// </summary>
		public const int UnknownTypeOrder = 1000;
	}
}
