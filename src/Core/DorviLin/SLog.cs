/*
 * Static logging facade over amazon.lib.Log: every overload goes through write, which puts the
 * level prefix in front of the format string. Messages the library raises are passed on to OnMsg.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;

namespace DorviLin
{
	public static class SLog
	{
		public static void Error(string format, params object[] prms) { write(format, "Error: ", prms); }
		/// <summary>
		/// The text is passed as the argument to "{0}", so any braces inside it are never read as
		/// format items.
		/// </summary>
		public static void Error(string str) { write("{0}", "Error: ", str ); }
		public static void Warning(string format, params object[] prms) { write(format, "Warning: ", prms); }
		public static void Warning(string str) { write("{0}", "Warning: ", str ); }
		public static void Write(string format, params object[] prms) { write(format, "", prms); }
		public static void Write(string str) { write("{0}", "", str ); }
		
		public static Action<string> OnMsg;

		public static List<string> GetLog()
		{
			return amazon.lib.Log.GetLog();
		}

		public static void Flush()
		{
			amazon.lib.Log.Flush();
		}
		static void write(string format, string prefix, params object[] prms)
		{
			amazon.lib.Log.Write( prefix + format, prms );
		}

		static SLog()
		{
			// Subscribed once, by the static constructor; exceptions thrown by OnMsg handlers are
			// swallowed.
			amazon.lib.Log.writeLogEvent += logMsg => 
			{ 
				try
				{
					if ( OnMsg != null ) OnMsg( logMsg ); 
				}
				catch {}
			};
		}
	}
}
