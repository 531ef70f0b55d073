/*
 * Runs the local HTTP server: a listener with anonymous authentication on one prefix, served by a
 * single background STA thread that takes one request at a time. Each request is routed to the
 * first registered IHandle whose Method matches the route taken from the URL, ignoring case.
 * Handles that declare PostKeys accept only POST bodies containing all those keys, parsed into a
 * PostParameter. Every refusal is answered with "error" and status 200. An exception while
 * handling aborts that response, and the loop goes on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using AlsaLix.Tools;
using Newtonsoft.Json.Linq;

namespace AlsaLix.NetWork.Server
{
    class HttpServer
    {
        private readonly HttpListener _listener;
        private readonly string _prefix;

        private readonly List<IHandle> _handles = new List<IHandle>();
        public event WebDownload WebDownloadEvent;

        internal HttpServer(string prefix)
        {
            _prefix = prefix;
            // If the listener cannot be created, the error is only logged and _listener stays
            // null; Listen then fails inside its own try and logs that too.
            try
            {
                _listener = new HttpListener
                {
                    AuthenticationSchemes = AuthenticationSchemes.Anonymous
                };
            }
            catch (Exception e)
            {
                LogHelper.Error("create httpServer fail", e);
            }
        }

        public void Listen()
        {
            try
            {
                _listener.Prefixes.Add(_prefix);
                _listener.Start();
                Thread thread = new Thread(() =>
                {
                    LogHelper.Info($"Listen host: {_prefix}");
                    // Loops until the process ends; the thread is a background thread, so it does
                    // not keep the app alive.
                    while (true)
                    {
                        HttpListenerContext ctx = null;
                        try
                        {
                            ctx = _listener.GetContext();

                            // Preflight OPTIONS requests get a fixed reply and are never routed to
                            // a handle.
                            if (ctx.Request.HttpMethod.EqualsIgnoreCase("OPTIONS"))
                            {
                                ContextTools.Close(ctx, "error", 200, "application/json");
                                continue;
                            }

                            // The host passed to GetMethod is the prefix after ReplaceHttpHead
                            // with every slash removed, so it can be compared with a single URL
                            // segment. The loop reads _handles on each request, so handles added
                            // after Listen are still found.
                            var handle = _handles.FirstOrDefault(v => v.Method.EqualsIgnoreCase(GetMethod(ctx.Request.Url.ToString(), _prefix.ReplaceHttpHead().Replace("/", ""))));
                            if (handle == null)
                            {
                                LogHelper.Error("Handle requst error: handle not found");
                                ContextTools.Close(ctx, "error", 200, "application/json");
                                continue;
                            }

                            PostParameter post = null;
                            if (handle.PostKeys != null)
                            {
                                // Declaring PostKeys, even as an empty array, makes the handle
                                // POST-only; null means any method and no body parsing.
                                if (ctx.Request.HttpMethod != "POST")
                                {
                                    ContextTools.Close(ctx, "error", 200, "application/json");
                                    continue;
                                }

                                post = ContextTools.GetPostInfo(ctx);
                                // Every key must be present, compared without case; an empty
                                // PostKeys array always passes.
                                if (!post.ContainsKey(handle.PostKeys))
                                {
                                    ContextTools.Close(ctx, "error", 200, "application/json");
                                    continue;
                                }
                            }

                            LogHelper.Info($"Handle request [{handle.Method}]");
                            // Handle runs on this thread, so a blocking handle stalls every later
                            // request until it returns.
                            handle.Handle(ctx, post);
                        }
                        catch (Exception e)
                        {
                            LogHelper.Error("handle requst error", e);
                            ctx?.Response.Abort();
                        }
                    }
// ReSharper disable once FunctionNeverReturns
                })
                { IsBackground = true };
                // STA lets handles open Windows Forms dialogs directly on this thread.
                thread.SetApartmentState(ApartmentState.STA);
                thread.Start();
            }
            catch (Exception e)
            {
                LogHelper.Error("listen web fail", e);
            }
        }

        /// <summary>
        /// Takes the route name from a request URL. Without a query string it is the last path
        /// segment: ".../videoproxy" gives "videoproxy". With one, the URL goes through GetMatch
        /// with the patterns "//" and "\?" and is split on '/'. Every segment equal to host,
        /// ignoring case, is dropped, and the rest are joined with '/'.
        /// </summary>
        private string GetMethod(string url, string host)
        {
            if (!url.Contains("?")) return url.Split('/').Last();
            var parts = url.GetMatch("//", "\\?").Split('/').ToList();
            parts.RemoveAll(v => v.EqualsIgnoreCase(host));
            return string.Join("/", parts);
        }

        public void AddHandle(IHandle handle)
        {
            _handles.Add(handle);
        }

        public delegate void WebDownload(object sender, WebDownloadArgs args);
    }

    /// <summary>
    /// Carries the share identifiers of a web download request to WebDownload subscribers.
    /// </summary>
    class WebDownloadArgs : EventArgs
    {
        public long ShareId { get; }
        public long ShareUk { get; }
        public bool PublicShare { get; }

        internal WebDownloadArgs(long shareId, long shareUk, bool publicShare)
        {
            ShareId = shareId;
            ShareUk = shareUk;
            PublicShare = publicShare;
        }
    }

    class ShareDownloadArgs : EventArgs
    {
        public string Token { get; }
        public string[] Files { get; }
    }

    /// <summary>
    /// Parsed form body: keys are lower-cased and stored with their raw values, which the indexer
    /// unescapes on read.
    /// </summary>
    class PostParameter
    {
        private string _postString;

        public static PostParameter Parse(string postString)
        {
            return new PostParameter(postString);
        }

        private PostParameter(string postString)
        {
            PostString = postString;
        }

        private readonly Dictionary<string, string> _dictionary = new Dictionary<string, string>();
        
        public string PostString
        {
            get => _postString;
            private set
            {
                _postString = value;
                // Each pair splits at its first '='. A key seen again is skipped, so the first
                // value wins. Example: "a=1&A=2&t=x%3Dy" stores a as "1" and t as "x%3Dy". A pair
                // with no '=', such as "flag", stores flag as "flag", because the limited split
                // returns the whole text as its last element.
                foreach (var s in _postString.Split('&'))
                {
                    if (_dictionary.ContainsKey(s.Split('=').First().ToLower())) continue;
                    _dictionary.Add(s.Split('=').First().ToLower(), s.Split(new[] {'='}, 2).Last());
                }
            }
        }

        public string[] Keys => _dictionary.Select(v => v.Key).ToArray();
        public string[] Values => _dictionary.Select(v => v.Value).ToArray();

        /// <summary>
        /// Returns null for an absent key; t from the example above reads back as "x=y".
        /// </summary>
        public string this[string v] => _dictionary.ContainsKey(v.ToLower()) ? Uri.UnescapeDataString(_dictionary[v.ToLower()]) : null;   
        public bool ContainsKey(string key) => _dictionary.ContainsKey(key.ToLower());
        /// <summary>
        /// Every key must be present; an empty array returns true.
        /// </summary>
        public bool ContainsKey(string[] keys) => keys.Select(v =>v.ToLower()).All(ContainsKey);
    }
}
