/*
 * Stand-in for the AI service behind an API profile: an OpenAI-style chat-completions server on
 * 127.0.0.1. Usage: ChatServer PORT [API_KEY] [--fail N]. With a key, a request without
 * "Authorization: Bearer KEY" gets 401; --fail N answers 500 to the first N requests. The reply's
 * content is a short summary made from the dialogue in the last message: the speakers and the
 * first words of each line.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

/// <summary>
/// Unlike the chat-completions API it imitates, no model runs here: the reply is built only from
/// the dialogue lines of the last message, and the model name is only logged. A success body holds
/// nothing but choices with one assistant message, without the id, model, usage and finish_reason
/// fields the API returns.
/// </summary>
public static class ChatServer
{
    public static string Summarize(string userMessage)
    {
        var speakers = new List<string>();
        var parts = new List<string>();
        foreach (string line in userMessage.Split('\n'))
        {
            int colon = line.IndexOf(": ", StringComparison.Ordinal);
            if (colon <= 0 || colon > 30) continue;
            string name = line.Substring(0, colon).Trim();
            if (name == "Location" || name == "Participants") continue;
            if (!speakers.Contains(name)) speakers.Add(name);
            string[] words = line.Substring(colon + 2).Split(' ', StringSplitOptions.RemoveEmptyEntries);
            parts.Add(name + " said \"" + string.Join(" ", words.Take(5)) + (words.Length > 5 ? "..." : "") + "\"");
        }
        string summary = speakers.Count == 0 ? "Nothing was said." : string.Join(" and ", speakers) + " talked: " + string.Join("; ", parts) + ".";
        return summary.Length > 120 ? summary.Substring(0, 117) + "..." : summary;
    }

    public static void Main(string[] args)
    {
        int port = int.Parse(args[0]);
        string key = args.Length > 1 && !args[1].StartsWith("--") ? args[1] : null;
        int failIndex = Array.IndexOf(args, "--fail");
        int failLeft = failIndex >= 0 ? int.Parse(args[failIndex + 1]) : 0;
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        Console.WriteLine($"listening on 127.0.0.1:{port}");
        while (true)
        {
            HttpListenerContext ctx = listener.GetContext();
            string auth = ctx.Request.Headers["Authorization"];
            string body = new StreamReader(ctx.Request.InputStream).ReadToEnd();
            int status = 200;
            string reply = "";
            string model = "";
            if (ctx.Request.HttpMethod != "POST" || ctx.Request.Url.AbsolutePath != "/v1/chat/completions") status = 404;
            else if (key != null && auth != "Bearer " + key) status = 401;
            else if (failLeft > 0) { failLeft--; status = 500; }
            else
            {
                using JsonDocument doc = JsonDocument.Parse(body);
                model = doc.RootElement.GetProperty("model").GetString();
                JsonElement last = doc.RootElement.GetProperty("messages").EnumerateArray().Last();
                reply = Summarize(last.GetProperty("content").GetString());
            }
            Console.WriteLine($"request model=\"{model}\" key={(auth == null ? "none" : "sent")} status={status} reply={reply}");
            var plain = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
            string json = status == 200
                ? JsonSerializer.Serialize(new { choices = new[] { new { message = new { role = "assistant", content = reply } } } }, plain)
                : JsonSerializer.Serialize(new { error = new { message = "status " + status } }, plain);
            byte[] bytes = Encoding.UTF8.GetBytes(json);
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = "application/json";
            ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
            ctx.Response.Close();
        }
    }
}
