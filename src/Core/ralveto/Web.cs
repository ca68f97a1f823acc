/*
 * Adds TLS 1.1 and 1.2 to the process-wide ServicePointManager protocols only when the host
 * runtime is PC, keeping any flags already set. If the runtime rejects the flags, the previous
 * value is restored and a message is logged. A static flag makes every later call return at once.
 */
using System;
using System.Net;
using amazon.lib;
using vim;

namespace ralveto {
	public class Web {
		const SecurityProtocolType Tls11 = SecurityProtocolType.Tls11;
		const SecurityProtocolType Tls12 = SecurityProtocolType.Tls12;
		const SecurityProtocolType SupportedTls = SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12; //without 'System Default' (other) flags
		const SecurityProtocolType SystemDefault = (SecurityProtocolType)(0); //other 

		static bool _securetyProtocolUpdate = false;
		public static void SecuretyProtocolUpdate() {
			if(_securetyProtocolUpdate)
				return;

			if (HostApp.runtime==HostApp.Runtime.PC) {
				// Zero means the operating system chooses the protocol, so that setting is left
				// untouched.
				if (ServicePointManager.SecurityProtocol != SystemDefault) {
					var old_proto = ServicePointManager.SecurityProtocol;
					try {
						ServicePointManager.SecurityProtocol |= (SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12);
					} catch (NotSupportedException) {
						ServicePointManager.SecurityProtocol = old_proto;
						Log.Write("TLS version 1.1 or 1.2 are not supported on this system. Some AWS services will refuse traffic. Please consider updating to a system that supports newer security protocols.");
					}
				}
			}
			// Set on every path, so non-PC hosts and failed attempts are not tried again.
			_securetyProtocolUpdate = true;
		}

	}
}
