using System;
using System.Collections.Generic;

namespace amazon.lib.WebStorage
{
    public abstract partial class Client
    {
        /// <summary>Removes objects of the project's storage by their full keys (as listed).</summary>
        public virtual ResultInfo DeleteObjects(IList<string> fullKeys)
        {
            throw new NotSupportedException();
        }
    }
}
