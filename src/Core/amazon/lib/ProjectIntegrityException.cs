/*
 * Exception subclass that only passes its message on to the base Exception constructor.
 */
using System;
using SilentOrbit.ProtocolBuffers;
using vim;
using ralveto;
using static ralveto.Utils;
using ICSharpCode.SharpZipLib.Zip;
using Newtonsoft.Json;

namespace amazon.lib
{
	public class ProjectIntegrityException : Exception
	{
		public ProjectIntegrityException(string message) : base(message) { }
	}
}
