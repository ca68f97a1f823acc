/*
 * Builds request wrappers by trying the caller-supplied External factory first; when it is unset
 * or returns null, the TLS setup runs and the built-in wrapper is used. Every result then gets
 * DEFAULT_TIMEOUT, which overrides any timeout the external factory set.
 */
using System;

namespace ralveto
{	
	public static class WebRequestSimpleFactory
    {
        public const int DEFAULT_TIMEOUT = 100000;
        public static Func<IWebRequestSimpleWrap> External = null;

        /// <summary>
        /// Create instance of IWebRequestSimpleWrap
        /// </summary>
        /// <returns></returns>
        public static IWebRequestSimpleWrap New() {
            IWebRequestSimpleWrap wrap = null;

            if (External != null) {
                wrap = External();
            }
            if (wrap==null) {
				Web.SecuretyProtocolUpdate();
                wrap = new WebRequestSimpleWrapSharp(); //.Net standard 2.0 implementation
            }

            wrap.Timeout = DEFAULT_TIMEOUT;

            return wrap;
        }

    }

  }
