/*
 * Serves a fixed cross-domain policy XML with status 200, letting pages from one wildcard domain,
 * including over non-secure connections, make requests to this server.
 */
using System.Net;
using AlsaLix.Tools;

namespace AlsaLix.NetWork.Server.Handles.Guanjia
{
    class Crossdomain : IHandle
    {
        public string Method => "crossdomain.xml";
        public string[] PostKeys { get; }
        public void Handle(HttpListenerContext ctx, PostParameter post)
        {
            ContextTools.Close(ctx,
                "<cross-domain-policy>\r\n<allow-access-from domain=\"*.baidu.com\" secure =\"false\"/>\r\n</cross-domain-policy>", 200, "text/xml");
        }
    }
}
