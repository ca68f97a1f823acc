// Stand-in for the APIs of the linked services (Box, Forge) that the client reaches through the
// cloud server's address: not served yet, every call is answered 404.
using System.Net;
using Newtonsoft.Json.Linq;

namespace CloudServer
{
    public partial class Server
    {
        void serveLinked(HttpListenerContext ctx, string path)
        {
            send(ctx, HttpStatusCode.NotFound, new JObject { ["type"] = "error", ["message"] = "not served: " + path });
        }
    }
}
