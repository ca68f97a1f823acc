using System.Collections.Generic;

namespace vim
{
	/// <summary>
	/// A region of the cloud service; url is its web API (empty: the configured one).
	/// </summary>
	public class ServerNode
	{
		public string id;
		public string name;
		public string url;
	}

	public class ServerNodes
	{
		public ServerNode auto;
		public List<ServerNode> nodes;
	}
}
