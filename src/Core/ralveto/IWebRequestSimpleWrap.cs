using System;

namespace ralveto
{
	/// <summary>
	/// A plain web request: a GET, or a POST when ContentData is set. Made by WebRequestSimpleFactory.New.
	/// </summary>
	public interface IWebRequestSimpleWrap
	{
		string Url { get; set; }
		bool KeepAlive { get; set; }
		int Timeout { get; set; }
		string UserAgent { get; set; }
		string ContentType { get; set; }
		byte[] ContentData { get; set; }

		byte[] ResponceData { get; }
		string ExceptionMessage { get; }

		IWebRequestSimpleWrap RequestSync();
		void RequestAsync(Action<IWebRequestSimpleWrap> answer);
	}
}
