/*
 * Sends System.Diagnostics trace output to SLog.Write; Write and WriteLine behave the same, and
 * Close, Dispose and Flush do nothing.
 */
using System.Diagnostics;

namespace DorviLin
{
	public class SLogTraceListener : TraceListener
	{
		public override string Name
		{
			get
			{
				return "SLogTraceListener";
			}
		}

		public override void Close()
		{
		}

		protected override void Dispose(bool disposing)
		{
		}

		public override void Flush()
		{
		}

		public override void Write(string message)
		{
			SLog.Write(message);
		}

		public override void WriteLine(string message)
		{
			SLog.Write(message);
		}
	}
}
