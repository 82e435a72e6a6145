using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Corrade.Tests;

/// <summary>
/// Subscribes the group MyGroup to a notification with `notify` at a URL that a listener in the
/// test serves, causes the happening and returns the first notification of that type that matches.
/// </summary>
public static class Notified
{
    public static Dictionary<string, string> Parse(string message) =>
        message.Split('&', StringSplitOptions.RemoveEmptyEntries).Select(pair => pair.Split('=', 2))
            .ToDictionary(pair => WebUtility.UrlDecode(pair[0]),
                pair => WebUtility.UrlDecode(pair.ElementAtOrDefault(1) ?? string.Empty));

    public static async Task<Dictionary<string, string>> By(this RunningCorrade corrade, string type, Func<Task> cause,
        Func<Dictionary<string, string>, bool> match = null)
    {
        var port = Start.FreePort();
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        var url = $"http://127.0.0.1:{port}/{type}";
        Assert.Equal("True",
            (await corrade.Command("notify", ("action", "add"), ("type", type), ("URL", url)))["success"]);
        try
        {
            await cause();
            using var timeout = new CancellationTokenSource(15000);
            while (true)
            {
                var context = await listener.GetContextAsync().WaitAsync(timeout.Token);
                string body;
                using (var reader = new StreamReader(context.Request.InputStream))
                    body = await reader.ReadToEndAsync();
                context.Response.Close();
                var posted = Parse(body);
                if (posted.GetValueOrDefault("notification") == type && (match?.Invoke(posted) ?? true))
                    return posted;
            }
        }
        finally
        {
            await corrade.Command("notify", ("action", "remove"), ("type", type), ("URL", url));
        }
    }
}
