/*
 * Runs a small HTTP server on the loopback address that answers each request with the bytes stored
 * for its path in a shared map. It starts once, the first time the class is used. Serve writes an
 * update feed into that map and points the updater at it through an environment variable.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Xunit;

// The plugin's statics (settings cache, update state) and the feed setting are shared by all tests.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DisplayDash.Tests
{
    /// <summary>An update feed the tests serve themselves on 127.0.0.1: path -> file.</summary>
    static class TestFeed
    {
        /// <summary>
        /// The server loop and the tests both use this map, so every access takes its lock. It is
        /// declared before Url so it already exists when Start runs.
        /// </summary>
        public static readonly Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>();
        public static readonly string Url = Start();

        static string Start()
        {
            // Binding to port 0 lets the OS pick a free port; its number is read and the port
            // released before HttpListener claims it.
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            string url = "http://127.0.0.1:" + ((IPEndPoint)free.LocalEndpoint).Port + "/";
            free.Stop();
            var listener = new HttpListener();
            listener.Prefixes.Add(url);
            listener.Start();
            Task.Run(async () =>
            {
                while (true)
                {
                    HttpListenerContext ctx = await listener.GetContextAsync();
                    byte[] body;
                    // A path not in the map leaves body null, and the request gets a 404.
                    lock (Files) Files.TryGetValue(ctx.Request.Url.AbsolutePath, out body);
                    if (body == null) ctx.Response.StatusCode = 404;
                    else { ctx.Response.ContentLength64 = body.Length; ctx.Response.OutputStream.Write(body, 0, body.Length); }
                    ctx.Response.Close();
                }
            });
            return url;
        }

        /// <summary>Serves a feed listing id -> version and points the feed setting at it.</summary>
        public static void Serve(params string[] idsAndVersions)
        {
            var tools = new List<string>();
            // Arguments come in id, version pairs, e.g. Serve("a","1.0") stores
            // {"schema":1,"tools":[{"id":"a","type":"simple","version":"1.0"}]}.
            for (int i = 0; i < idsAndVersions.Length; i += 2)
                tools.Add("{\"id\":\"" + idsAndVersions[i] + "\",\"type\":\"simple\",\"version\":\"" + idsAndVersions[i + 1] + "\"}");
            lock (Files) Files["/updates.json"] = Encoding.UTF8.GetBytes("{\"schema\":1,\"tools\":[" + string.Join(",", tools) + "]}");
            Environment.SetEnvironmentVariable("VALSARIX_UPDATE_FEED", Url + "updates.json");
        }
    }
}
