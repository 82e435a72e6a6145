// Part of the stand-in for the OpenMetaverse library: the in-process stand-in grid. The first
// login to http://127.0.0.1:<port>/ starts it: it loads its world and listens at that address for
// grid-side happenings (what another avatar or an object would cause), posted as key=value forms
// with "happening" naming the kind.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;

namespace OpenMetaverse.StandIn
{
    public partial class StandInGrid
    {
        private static readonly ConcurrentDictionary<int, StandInGrid> Grids = new();

        /// <summary>
        /// The happenings the grid takes, by name; each returns the text of the reply.
        /// </summary>
        internal static readonly ConcurrentDictionary<string, Func<StandInGrid, IDictionary<string, string>, string>>
            Happenings = new(StringComparer.OrdinalIgnoreCase);

        private readonly HttpListener _listener = new();

        private StandInGrid(World world, int port)
        {
            World = world;
            _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            _listener.Start();
            _ = Listen();
        }

        public World World { get; }

        /// <summary>
        /// The world file: STANDIN_GRID_WORLD, else grid.json beside this library.
        /// </summary>
        public static string WorldFile => Environment.GetEnvironmentVariable("STANDIN_GRID_WORLD") is { Length: > 0 } file
            ? file
            : Path.Combine(AppContext.BaseDirectory, "grid.json");

        internal static bool TryConnect(string loginURI, out StandInGrid grid, out string error)
        {
            grid = null;
            error = null;
            if (!Uri.TryCreate(loginURI, UriKind.Absolute, out var uri) || !uri.IsLoopback)
            {
                error = $"No grid answers at {loginURI}.";
                return false;
            }

            try
            {
                grid = Grids.GetOrAdd(uri.Port, port => new StandInGrid(World.Load(WorldFile), port));
                return true;
            }
            catch (Exception ex) when (ex is HttpListenerException or IOException or System.Text.Json.JsonException)
            {
                error = ex.Message;
                return false;
            }
        }

        private async Task Listen()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await _listener.GetContextAsync();
                }
                catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException)
                {
                    return;
                }

                using var response = context.Response;
                string body;
                using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                    body = await reader.ReadToEndAsync();
                var form = body.Split('&', StringSplitOptions.RemoveEmptyEntries)
                    .Select(pair => pair.Split('=', 2))
                    .GroupBy(pair => WebUtility.UrlDecode(pair[0]))
                    .ToDictionary(pairs => pairs.Key,
                        pairs => WebUtility.UrlDecode(pairs.First().ElementAtOrDefault(1) ?? string.Empty));
                string reply;
                if (context.Request.HttpMethod != "POST" || !form.TryGetValue("happening", out var name) ||
                    !Happenings.TryGetValue(name, out var happening))
                {
                    response.StatusCode = 404;
                    reply = "unknown happening";
                }
                else
                {
                    try
                    {
                        lock (World) reply = happening(this, form);
                    }
                    catch (Exception ex)
                    {
                        response.StatusCode = 400;
                        reply = ex.Message;
                    }
                }

                var bytes = Encoding.UTF8.GetBytes(reply ?? string.Empty);
                response.ContentType = "text/plain";
                await response.OutputStream.WriteAsync(bytes);
            }
        }
    }
}
