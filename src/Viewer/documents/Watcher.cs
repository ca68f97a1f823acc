using System;
using System.Diagnostics;

namespace documents
{
	/// <summary>
	/// Logs an operation's start and, when disposed, its end with the time it took:
	/// <c>using (new Watcher("title will be changed ...")) { ... }</c>.
	/// </summary>
	public sealed class Watcher : IDisposable
	{
		readonly string name;
		readonly Stopwatch stopwatch;

		public Watcher(string name)
		{
			this.name = name;
			UnityEngine.Debug.Log(name + " - begin");
			stopwatch = Stopwatch.StartNew();
		}

		public void Dispose()
		{
			stopwatch.Stop();
			UnityEngine.Debug.LogFormat("{0} - end ({1} ms)", name, stopwatch.ElapsedMilliseconds);
		}
	}
}
