/*
 * Proxies a VideoUrl, found by Key, onto one HttpListener request.
 */
using System.Net;

namespace AlsaLix.NetWork.Server.Handles
{
    interface IVideoProxy
    {
        string VideoUrl { get; }

        string Key { get; }

        void Handle(HttpListenerContext ctx);
    }
}
