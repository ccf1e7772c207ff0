// Stand-in for the mod site's version API, which the update check asks once at start: a small
// HTTP server on 127.0.0.1 that answers the GraphQL legacyMods query with the version its table
// lists for the game and mod ids in the query, and an empty nodes list for a mod it does not know.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Stubs
{
    public sealed class VersionService : IDisposable
    {
        private static readonly Regex Ids = new(@"gameId:\s*(\d+)\s*,\s*modId:\s*(\d+)");
        private readonly HttpListener _listener = new();
        private readonly Dictionary<(int Game, int Mod), string> _versions;

        /// <summary>The address to hand to QUESTTRACKER_UPDATE_API.</summary>
        public string Url { get; }

        public VersionService(int port, Dictionary<(int Game, int Mod), string> versions)
        {
            _versions = versions;
            Url = $"http://127.0.0.1:{port}/graphql/";
            _listener.Prefixes.Add(Url);
            _listener.Start();
            Task.Run(Serve);
        }

        private async Task Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = await _listener.GetContextAsync(); }
                catch (Exception e) when (e is HttpListenerException or ObjectDisposedException) { return; }

                var query = "";
                try
                {
                    using var reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8);
                    query = JsonDocument.Parse(reader.ReadToEnd()).RootElement.GetProperty("query").GetString() ?? "";
                }
                catch (Exception e) when (e is JsonException or KeyNotFoundException or InvalidOperationException)
                {
                    ctx.Response.StatusCode = 400;
                }

                var nodes = new List<object>();
                var m = Ids.Match(query);
                if (m.Success && _versions.TryGetValue((int.Parse(m.Groups[1].Value), int.Parse(m.Groups[2].Value)), out var version))
                    nodes.Add(new { version });
                var body = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new { data = new { legacyMods = new { nodes } } }));
                ctx.Response.ContentType = "application/json";
                await ctx.Response.OutputStream.WriteAsync(body);
                ctx.Response.Close();
            }
        }

        public void Dispose() => _listener.Close();
    }
}
