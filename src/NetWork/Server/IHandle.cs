/*
 * Server handler chosen by Method, fed the PostKeys values from the request.
 */
using System.Net;

namespace AlsaLix.NetWork.Server
{
    interface IHandle
    {
        string Method { get; }

        string[] PostKeys { get; }

        void Handle(HttpListenerContext ctx, PostParameter post);
    }
}
