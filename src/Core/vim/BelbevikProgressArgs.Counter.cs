namespace vim
{
	public partial class BelbevikProgressArgs
	{
		/// <summary>Statistics of the transfer this progress follows, made by its first report.</summary>
		public amazon.lib.Counter counter;
	}
}
