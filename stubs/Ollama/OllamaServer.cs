// Stand-in for a local Ollama LLM server, used because none can be had here. It understands no
// language: it only copies JSON objects found on numbered lines of the prompt into a plan.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace OllamaStandIn
{
    /// <summary>
    /// Serves GET /api/tags and non-streaming POST /api/generate on one loopback prefix.
    /// </summary>
    public sealed class OllamaServer : IDisposable
    {
        private static readonly Regex NumberedLine = new Regex(@"^\d+\. (.*)$");
        private readonly HttpListener listener = new HttpListener();
        private readonly List<string> models;
        private Thread loop;

        public OllamaServer(string prefix, IEnumerable<string> models)
        {
            if (string.IsNullOrWhiteSpace(prefix)
                || !Uri.TryCreate(prefix.Trim(), UriKind.Absolute, out Uri uri)
                || uri.Scheme != Uri.UriSchemeHttp || !uri.IsLoopback)
                throw new ArgumentException("The stand-in listens only on a loopback http prefix such as http://localhost:11434/.", nameof(prefix));
            string normalized = prefix.Trim();
            listener.Prefixes.Add(normalized.EndsWith("/") ? normalized : normalized + "/");
            this.models = (models ?? Enumerable.Empty<string>())
                .Where(model => !string.IsNullOrWhiteSpace(model))
                .Select(model => model.Trim())
                .Distinct()
                .ToList();
        }

        public void Start()
        {
            listener.Start();
            loop = new Thread(Listen) { IsBackground = true, Name = "Ollama stand-in" };
            loop.Start();
        }

        public void Dispose()
        {
            if (listener.IsListening)
                listener.Stop();
            listener.Close();
        }

        private void Listen()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception exception) when (exception is HttpListenerException
                    || exception is ObjectDisposedException || exception is InvalidOperationException)
                {
                    return;
                }
                ThreadPool.QueueUserWorkItem(_ => Handle(context));
            }
        }

        private void Handle(HttpListenerContext context)
        {
            try
            {
                string method = context.Request.HttpMethod;
                string path = context.Request.Url.AbsolutePath.TrimEnd('/');
                // Each listed model carries only name and model; Ollama's list also gives fields
                // such as size, digest and modified_at.
                if (method == "GET" && path == "/api/tags")
                    Reply(context, 200, new JObject
                    {
                        ["models"] = new JArray(models.Select(model => new JObject { ["name"] = model, ["model"] = model }))
                    });
                else if (method == "POST" && path == "/api/generate")
                    Generate(context);
                else
                    Reply(context, 404, new JObject { ["error"] = "404 page not found" });
            }
            catch (Exception exception)
            {
                try
                {
                    Reply(context, 500, new JObject { ["error"] = exception.Message });
                }
                catch (Exception)
                {
                    // The client is gone; nothing is left to answer.
                }
            }
        }

        private void Generate(HttpListenerContext context)
        {
            var stopwatch = Stopwatch.StartNew();
            string body;
            using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                body = reader.ReadToEnd();
            JObject request = TryParseObject(body);
            if (request == null)
            {
                Reply(context, 400, new JObject { ["error"] = "invalid request body: expected one JSON object" });
                return;
            }
            string model = request.Value<string>("model");
            if (model == null || !models.Contains(model))
            {
                Reply(context, 404, new JObject { ["error"] = $"model '{model}' not found" });
                return;
            }

            // The stream flag is accepted but ignored: the reply is always one complete envelope.
            string prompt = request.Value<string>("prompt") ?? string.Empty;
            // Fields such as system, format and options are not read, so unlike Ollama the reply
            // depends only on model and prompt.
            var steps = new JArray();
            var floors = new JArray();
            foreach (string line in prompt.Split('\n'))
            {
                var match = NumberedLine.Match(line.TrimEnd('\r'));
                JObject item = match.Success ? TryParseObject(match.Groups[1].Value) : null;
                if (item?["operation"] != null)
                    steps.Add(item);
                else if (item?["source"] != null)
                    floors.Add(item);
            }
            string response = new JObject
            {
                ["summary"] = $"Stand-in plan from {steps.Count} step(s) and {floors.Count} floor(s) in the operation descriptions.",
                ["steps"] = steps,
                ["floors"] = floors
            }.ToString(Formatting.None);
            stopwatch.Stop();
            // The counts are whitespace-separated words, not tokens, and Ollama's load, prompt and
            // eval durations are left out.
            Reply(context, 200, new JObject
            {
                ["model"] = model,
                ["created_at"] = DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss.fffffff'Z'"),
                ["response"] = response,
                ["done"] = true,
                ["done_reason"] = "stop",
                ["total_duration"] = (long)(stopwatch.ElapsedTicks * (1e9 / Stopwatch.Frequency)),
                ["prompt_eval_count"] = CountWords(prompt),
                ["eval_count"] = CountWords(response)
            });
        }

        private static JObject TryParseObject(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return null;
            try
            {
                // Dates stay plain strings, so created_at and copied values keep their exact text.
                using (var reader = new JsonTextReader(new StringReader(text)) { DateParseHandling = DateParseHandling.None })
                {
                    var token = JToken.ReadFrom(reader);
                    return reader.Read() ? null : token as JObject;
                }
            }
            catch (JsonException)
            {
                return null;
            }
        }

        private static int CountWords(string text)
        {
            return text.Split((char[])null, StringSplitOptions.RemoveEmptyEntries).Length;
        }

        private static void Reply(HttpListenerContext context, int status, JObject json)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(json.ToString(Formatting.None));
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json; charset=utf-8";
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.OutputStream.Close();
        }
    }
}
