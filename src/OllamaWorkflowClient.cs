/*
 * Talks to a local Ollama server for the massing planner. GeneratePlanAsync validates the inputs
 * and loopback address, then posts a non-streaming generate request whose prompt joins fixed
 * instructions, the grid description and the numbered operation descriptions. It unwraps the reply
 * envelope, takes the first complete JSON object from the model text, deserializes it into
 * OllamaWorkflowPlan and checks it with TryValidatePlan against the step rules and the grid's
 * selector names. Each stage is named on an OllamaCallTrace, and every failure returns through
 * Fail with that trace. ListModelsAsync reads /api/tags for the model dropdown, and both calls
 * share one static HttpClient.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace ReDOs
{
    /// <summary>
    /// Plan returned by Ollama. This is intentionally small and declarative so the
    /// model proposes bounded ReDOs operations rather than arbitrary code.
    /// </summary>
    internal sealed class OllamaWorkflowPlan
    {
        [JsonProperty("summary")] public string Summary { get; set; }
        [JsonProperty("steps")] public List<OllamaWorkflowStep> Steps { get; set; }
        [JsonProperty("floors")] public List<OllamaWorkflowFloor> Floors { get; set; }
    }

    /// <summary>
    /// One planned operation. Inputs may arrive null and is replaced with an empty list during
    /// validation; Amount is 0 when the JSON omits it.
    /// </summary>
    internal sealed class OllamaWorkflowStep
    {
        [JsonProperty("id")] public string Id { get; set; }
        [JsonProperty("operation")] public string Operation { get; set; }
        [JsonProperty("selector")] public string Selector { get; set; }
        [JsonProperty("inputs")] public List<string> Inputs { get; set; }
        [JsonProperty("amount")] public int Amount { get; set; }

    }

    /// <summary>
    /// One floor group. Repeat is 0 when omitted and validation turns that into 1; Floor is used
    /// only in validation error messages here.
    /// </summary>
    internal sealed class OllamaWorkflowFloor
    {
        [JsonProperty("floor")] public int Floor { get; set; }
        [JsonProperty("source")] public string Source { get; set; }
        [JsonProperty("repeat")] public int Repeat { get; set; }
        // Missing heights fall back to 1.0 unit so massing can continue.
        [JsonProperty("height")] public double Height { get; set; } = 1.0;
    }

    /// <summary>
    /// Envelope of a non-streaming /api/generate reply. Nullable and reference-typed fields stay
    /// null for missing keys; GeneratePlanAsync reads Error, Response and DoneReason, and the whole
    /// object is kept on the trace.
    /// </summary>
    internal sealed class OllamaGenerateResponse
    {
        [JsonProperty("model")] public string Model { get; set; }
        [JsonProperty("created_at")] public string CreatedAt { get; set; }
        [JsonProperty("response")] public string Response { get; set; }
        [JsonProperty("thinking")] public string Thinking { get; set; }
        [JsonProperty("error")] public string Error { get; set; }
        [JsonProperty("done")] public bool? Done { get; set; }
        [JsonProperty("done_reason")] public string DoneReason { get; set; }
        [JsonProperty("total_duration")] public long? TotalDuration { get; set; }
        [JsonProperty("prompt_eval_count")] public int? PromptEvalCount { get; set; }
        [JsonProperty("eval_count")] public int? EvalCount { get; set; }
    }

    /// <summary>
    /// Asks a local Ollama server for a massing plan and checks that MassingWorkflowExecutor can
    /// run it before it is handed back. Only loopback servers are contacted.
    /// </summary>
    internal static class OllamaWorkflowClient
    {
        private const string LoopbackOnlyMessage =
            "The Ollama server must be an absolute http address such as http://localhost:11434; only loopback addresses (localhost, 127.x.x.x, ::1) are accepted.";
        // The exact names MassingWorkflowExecutor switches on.
        private static readonly string[] Operations = { "select", "add", "subtract", "intersect", "expand", "contract" };
        /// <summary>
        /// One client shared by all calls; its five-minute Timeout also bounds a blocking solve and
        /// is quoted by CancelMessage.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromMinutes(5) };

        /// <summary>
        /// Blank items are dropped before numbering, so the numbers stay consecutive: the items
        /// "add tower", a blank, and "cut" followed by a line break and " core" become "1. add
        /// tower" and "2. cut core" joined by a newline. Returns false with an error only when no
        /// item is left.
        /// </summary>
        public static bool TryComposeOperationPrompt(List<string> descriptions, out string prompt, out string error)
        {
            // Line breaks inside one description are folded into spaces, so each item stays one
            // numbered line.
            var lines = (descriptions ?? new List<string>())
                .Where(text => !string.IsNullOrWhiteSpace(text))
                .Select((text, index) => (index + 1) + ". " + Regex.Replace(text.Trim(), @"\s*[\r\n]+\s*", " "))
                .ToList();
            prompt = lines.Count == 0 ? null : string.Join("\n", lines);
            error = lines.Count == 0 ? "Enter at least one non-blank operation description." : null;
            return lines.Count > 0;
        }

        /// <summary>
        /// Checks in order and keeps only the first problem: empty prompt, blank model, then a
        /// server that is not an absolute loopback http address.
        /// </summary>
        public static bool TryValidateInputs(string prompt, string model, string server, out string error)
        {
            error = null;
            if (string.IsNullOrWhiteSpace(prompt))
                error = "The operation request is empty; enter at least one operation description.";
            else if (string.IsNullOrWhiteSpace(model))
                error = "Enter the name of a model installed in local Ollama.";
            else if (!TryGetBaseAddress(server, out _))
                error = LoopbackOnlyMessage;
            return error == null;
        }

        /// <summary>
        /// Walks fixed stages, naming each on the trace before it starts, so a failure's debug
        /// record shows where it stopped. Every failure goes through Fail and carries the trace;
        /// success returns the validated plan with an empty warning list.
        /// </summary>
        public static async Task<OllamaMassingSolveResult> GeneratePlanAsync(string prompt, string model, string server,
            string gridContext, IReadOnlyDictionary<string, int> selectorCounts, CancellationToken cancellationToken)
        {
            var trace = new OllamaCallTrace { Model = model?.Trim(), Stage = "Validating inputs" };
            if (!TryValidateInputs(prompt, model, server, out string error))
                return Fail(error, trace);
            // Cannot fail here because TryValidateInputs already accepted the server.
            TryGetBaseAddress(server, out string baseAddress);
            trace.Endpoint = baseAddress + "/api/generate";
            trace.Stage = "Building request";
            // stream false makes Ollama answer with one envelope, and format json asks it to emit
            // JSON text in the response field.
            trace.RequestJson = new JObject
            {
                ["model"] = trace.Model,
                ["prompt"] = BuildPlannerPrompt(prompt, gridContext),
                ["stream"] = false,
                ["format"] = "json"
            }.ToString(Formatting.Indented);

            bool succeeded;
            try
            {
                trace.Stage = "Sending request";
                using (var content = new StringContent(trace.RequestJson, Encoding.UTF8, "application/json"))
                using (var response = await Http.PostAsync(trace.Endpoint, content, cancellationToken).ConfigureAwait(false))
                {
                    trace.Stage = "Reading response";
                    trace.HttpStatus = (int)response.StatusCode;
                    trace.HttpReason = response.ReasonPhrase;
                    // A non-success status is remembered, but the body is still read so its error
                    // text reaches the trace and the HTTP failure message.
                    succeeded = response.IsSuccessStatusCode;
                    trace.ResponseJson = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException)
            {
                return Fail(CancelMessage("The Ollama request", cancellationToken), trace);
            }
            catch (HttpRequestException exception)
            {
                return Fail($"The Ollama server at {trace.Endpoint} could not be reached: {Describe(exception)}", trace);
            }

            trace.Stage = "Parsing response envelope";
            // Null when the body is empty, is not a single JSON object, or has trailing content.
            JObject reply = TryParseObject(trace.ResponseJson);
            trace.ResponseFields = reply == null ? null : string.Join(", ", reply.Properties().Select(property => property.Name));
            try
            {
                trace.Envelope = reply?.ToObject<OllamaGenerateResponse>();
            }
            catch (JsonException exception)
            {
                if (succeeded)
                    return Fail("The Ollama reply has an unexpected envelope: " + exception.Message, trace);
            }
            // HttpStatus is set on every path that reaches here, since the request completed.
            if (!succeeded)
                return Fail(HttpError(trace.HttpStatus.Value, trace.HttpReason, reply), trace);
            if (reply == null)
                return Fail("The Ollama reply is not a JSON object.", trace);
            // reply is an object here and its conversion did not throw, so Envelope is not null.
            if (!string.IsNullOrWhiteSpace(trace.Envelope.Error))
                return Fail("Ollama reported an error: " + trace.Envelope.Error, trace);
            if (string.IsNullOrWhiteSpace(trace.Envelope.Response))
                return Fail($"Ollama returned an empty response (done reason: {trace.Envelope.DoneReason ?? "not reported"}).", trace);

            trace.Stage = "Extracting workflow JSON";
            // The model text may surround the JSON with other text; only the first complete object
            // is taken.
            string candidate = ExtractJsonObject(trace.Envelope.Response);
            trace.WorkflowCandidateLength = candidate?.Length ?? 0;
            if (candidate == null)
                return Fail("The Ollama response contains no complete JSON object.", trace);

            trace.Stage = "Parsing workflow JSON";
            OllamaWorkflowPlan plan;
            try
            {
                plan = JsonConvert.DeserializeObject<OllamaWorkflowPlan>(candidate);
            }
            catch (JsonException exception)
            {
                return Fail("The workflow JSON from Ollama does not parse: " + exception.Message, trace);
            }

            trace.Stage = "Validating workflow";
            // Validation can also edit the plan: null inputs become empty lists and a repeat of 0
            // becomes 1.
            if (!TryValidatePlan(plan, selectorCounts, out error))
                return Fail(error, trace);
            trace.Stage = "Workflow validated";
            return OllamaMassingSolveResult.Success(plan, new List<string>()).AttachDebug(trace);
        }

        /// <summary>
        /// Lists installed models from /api/tags for the dropdown. Each entry's name is preferred,
        /// its model field is used when the name is blank, entries with neither are dropped, and
        /// the server's order is kept.
        /// </summary>
        public static async Task<OllamaModelListResult> ListModelsAsync(string server, CancellationToken cancellationToken)
        {
            if (!TryGetBaseAddress(server, out string baseAddress))
                return OllamaModelListResult.Failure(LoopbackOnlyMessage);
            string endpoint = baseAddress + "/api/tags";
            try
            {
                using (var response = await Http.GetAsync(endpoint, cancellationToken).ConfigureAwait(false))
                {
                    string body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    if (!response.IsSuccessStatusCode)
                        return OllamaModelListResult.Failure(HttpError((int)response.StatusCode, response.ReasonPhrase, TryParseObject(body)));
                    var tags = JsonConvert.DeserializeObject<OllamaTagsResponse>(body);
                    return OllamaModelListResult.Success((tags?.Models ?? new List<OllamaModelInfo>())
                        .Where(info => info != null)
                        .Select(info => string.IsNullOrWhiteSpace(info.Name) ? info.Model : info.Name)
                        .Where(name => !string.IsNullOrWhiteSpace(name)));
                }
            }
            catch (OperationCanceledException)
            {
                return OllamaModelListResult.Failure(CancelMessage("The Ollama model list request", cancellationToken));
            }
            catch (HttpRequestException exception)
            {
                return OllamaModelListResult.Failure($"The Ollama server at {endpoint} could not be reached: {Describe(exception)}");
            }
            catch (JsonException exception)
            {
                return OllamaModelListResult.Failure("The Ollama model list does not parse: " + exception.Message);
            }
        }

        /// <summary>
        /// Rejects every plan on which the executor would throw or run without a result to read.
        /// A missing inputs list becomes empty and a missing repeat (0) becomes one floor.
        /// </summary>
        private static bool TryValidatePlan(OllamaWorkflowPlan plan, IReadOnlyDictionary<string, int> selectorCounts, out string error)
        {
            error = null;
            if (plan?.Steps == null || plan.Steps.Count == 0)
                error = "The workflow plan has no steps.";
            else if (plan.Floors == null || plan.Floors.Count == 0)
                error = "The workflow plan has no floors.";
            if (error != null)
                return false;

            // Selector names compare case-insensitively, like step ids; ids grows only after a
            // step passes, so inputs can name earlier steps only and a step cannot name itself.
            var selectors = new HashSet<string>(selectorCounts?.Keys ?? Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase);
            var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < plan.Steps.Count; i++)
            {
                error = CheckStep(plan.Steps[i], i + 1, ids, selectors);
                if (error != null)
                    return false;
                ids.Add(plan.Steps[i].Id);
            }
            // Floors are checked after all steps, so a source may name any step, matched
            // case-insensitively; the first bad floor ends validation.
            for (int i = 0; i < plan.Floors.Count; i++)
            {
                var floor = plan.Floors[i];
                if (floor == null)
                    error = $"Floor definition {i + 1} is empty.";
                else if (string.IsNullOrWhiteSpace(floor.Source) || !ids.Contains(floor.Source))
                    error = $"Floor definition {i + 1} (floor {floor.Floor}) uses source '{floor.Source}', which names no workflow step.";
                else if (floor.Repeat < 0)
                    error = $"Floor definition {i + 1} (floor {floor.Floor}) has a negative repeat ({floor.Repeat}).";
                if (error != null)
                    return false;
                // Repeat is rewritten on the plan itself, so the executor sees 1 for an omitted
                // repeat.
                if (floor.Repeat == 0)
                    floor.Repeat = 1;
            }
            return true;
        }

        /// <summary>
        /// Returns the first problem as text, or null when the step is usable. Structural checks
        /// (null step, id, duplicate id, operation name, input names) come before the per-operation
        /// input counts; add and intersect fall to the default case and need at least one input.
        /// </summary>
        private static string CheckStep(OllamaWorkflowStep step, int number, HashSet<string> ids, HashSet<string> selectors)
        {
            if (step == null)
                return $"Workflow step {number} is empty.";
            if (string.IsNullOrWhiteSpace(step.Id))
                return $"Workflow step {number} has no id.";
            string name = $"Workflow step {number} ('{step.Id}')";
            // ids is case-insensitive, so an id "Base" after "base" counts as a repeat.
            if (ids.Contains(step.Id))
                return $"{name} repeats the id of an earlier step.";
            if (!Operations.Contains(step.Operation))
                return $"{name} uses the unsupported operation '{step.Operation}'; use one of {string.Join(", ", Operations)}.";
            if (step.Inputs == null)
                step.Inputs = new List<string>();
            // A null input entry, or one naming a later or unknown step, is rejected; the message
            // shows the first such entry.
            int unknown = step.Inputs.FindIndex(input => input == null || !ids.Contains(input));
            if (unknown >= 0)
                return $"{name} has the input '{step.Inputs[unknown]}', which names no earlier step.";

            int count = step.Inputs.Count;
            switch (step.Operation)
            {
                case "select":
                    if (string.IsNullOrWhiteSpace(step.Selector))
                        return $"{name} is a select without a selector.";
                    if (count > 1)
                        return $"{name} is a select with {count} inputs; it takes at most one.";
                    // A select with one input recalculates selectors inside that input's cells, so
                    // its selector is not checked against the grid's list; only an unscoped select
                    // must use a listed selector.
                    if (count == 0 && !selectors.Contains(step.Selector))
                        return $"{name} selects '{step.Selector}', which this grid does not provide; available selectors: {string.Join(", ", selectors)}.";
                    return null;
                case "subtract":
                    return count == 2 ? null : $"{name} is a subtract with {count} input(s); it needs exactly two.";
                case "expand":
                    return count == 1 || count == 2 ? null : $"{name} is an expand with {count} input(s); it needs one or two.";
                case "contract":
                    return count == 1 ? null : $"{name} is a contract with {count} input(s); it needs exactly one.";
                default:
                    return count >= 1 ? null : $"{name} is an {step.Operation} without inputs; it needs at least one.";
            }
        }

        /// <summary>
        /// Builds the full instruction text: the JSON shape, step and operation rules, the
        /// floor-stacking rules, the grid context with Windows line endings turned into single
        /// newlines, and the numbered operation descriptions last.
        /// </summary>
        private static string BuildPlannerPrompt(string request, string gridContext)
        {
            // No line here may start with digits and ". ", so the numbered request lines stay the
            // only ones that do.
            var lines = new[]
            {
                "You plan a ReDOs massing workflow on a grid of cells. Answer with one JSON object and nothing else, in this shape:",
                "{\"summary\": \"short explanation\", \"steps\": [{\"id\": \"unique step id\", \"operation\": \"select\", \"selector\": \"selector name\", \"inputs\": [\"earlier step id\"], \"amount\": 1}], \"floors\": [{\"floor\": 1, \"source\": \"step id\", \"repeat\": 1, \"height\": 3.0}]}",
                "Steps run in list order. Every step id is unique, and \"inputs\" may only name ids of earlier steps.",
                "Operations, written in lowercase:",
                "- select: needs \"selector\". Without inputs it takes that selector's cells from the whole grid; with one input it recalculates the selectors inside that step's cells and takes them from there.",
                "- add: one or more inputs; the union of their cells.",
                "- subtract: exactly two inputs; the cells of the first that are not in the second.",
                "- intersect: one or more inputs; the cells all of them share.",
                "- expand: one or two inputs; grows the first input by \"amount\" rings of neighbouring cells, staying inside the second input when given, else inside the scope of the scoped select it comes from, else inside the grid.",
                "- contract: one input; keeps the cells of the input that have at least \"amount\" neighbouring cells inside it (a single pass).",
                "\"amount\" is read only by expand and contract.",
                "Floors stack upward in list order. A floor definition takes the cells of the step named in \"source\" and repeats them \"repeat\" times (1 when omitted), each copy \"height\" model units tall (positive, 1.0 when omitted); \"floor\" is the number of its first floor, counted from 1.",
                "Use only the selector names listed in the grid context.",
                "Grid context:",
                (gridContext ?? string.Empty).Replace("\r\n", "\n").Trim(),
                "Operation descriptions:",
                request
            };
            return string.Join("\n", lines);
        }

        /// <summary>
        /// Returns the outermost JSON object that starts at the first brace, skipping braces inside
        /// strings, or null when it never closes.
        /// </summary>
        private static string ExtractJsonObject(string text)
        {
            int start = text.IndexOf('{');
            if (start < 0)
                return null;
            // Example: for the text Plan: {"a":"}"} done, the scan starts at the brace, the quoted
            // } is inside a string and ignored, and the final } brings depth to 0, returning
            // {"a":"}"}. A backslash inside a string skips the character after it, so an escaped
            // quote does not end the string.
            int depth = 0;
            bool inString = false, escaped = false;
            for (int i = start; i < text.Length; i++)
            {
                char c = text[i];
                if (inString)
                {
                    if (escaped) escaped = false;
                    else if (c == '\\') escaped = true;
                    else if (c == '"') inString = false;
                }
                else if (c == '"') inString = true;
                else if (c == '{') depth++;
                else if (c == '}' && --depth == 0) return text.Substring(start, i - start + 1);
            }
            return null;
        }

        private static bool TryGetBaseAddress(string server, out string baseAddress)
        {
            baseAddress = null;
            if (string.IsNullOrWhiteSpace(server)
                || !Uri.TryCreate(server.Trim(), UriKind.Absolute, out Uri uri)
                || uri.Scheme != Uri.UriSchemeHttp || !uri.IsLoopback)
                return false;
            baseAddress = server.Trim().TrimEnd('/');
            return true;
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
                    // A second successful Read means more content follows the first value, so the
                    // text is not treated as a single object.
                    return reader.Read() ? null : token as JObject;
                }
            }
            catch (JsonException)
            {
                return null;
            }
        }

        /// <summary>
        /// Builds the HTTP failure text, adding the reply's error field when present and writing a
        /// non-string error as compact JSON. Example: status 500, reason "Internal Server Error"
        /// and error "boom" give "Ollama returned HTTP 500 Internal Server Error: boom"; a null
        /// reason leaves a trailing space that TrimEnd removes before the period.
        /// </summary>
        private static string HttpError(int status, string reason, JObject reply)
        {
            var detail = reply?["error"];
            string text = detail == null ? null : detail.Type == JTokenType.String ? (string)detail : detail.ToString(Formatting.None);
            return $"Ollama returned HTTP {status} {reason}".TrimEnd() + (string.IsNullOrWhiteSpace(text) ? "." : ": " + text);
        }

        /// <summary>
        /// Example: with an uncancelled token and the five-minute client timeout, "The Ollama
        /// request" becomes "The Ollama request timed out after 5 minutes."
        /// </summary>
        private static string CancelMessage(string request, CancellationToken cancellationToken)
        {
            return cancellationToken.IsCancellationRequested
                ? request + " was cancelled."
                : $"{request} timed out after {Http.Timeout.TotalMinutes:0} minutes.";
        }

        /// <summary>
        /// Joins the messages of the exception and its inner exceptions, outermost first, skipping
        /// any message already seen.
        /// </summary>
        private static string Describe(Exception exception)
        {
            var messages = new List<string>();
            for (var current = exception; current != null; current = current.InnerException)
                if (!messages.Contains(current.Message))
                    messages.Add(current.Message);
            return string.Join(" ", messages);
        }

        /// <summary>
        /// Attaches the trace so the stage reached, the request and any response appear in the
        /// component's debug outputs.
        /// </summary>
        private static OllamaMassingSolveResult Fail(string error, OllamaCallTrace trace)
        {
            return OllamaMassingSolveResult.Failure(error).AttachDebug(trace);
        }
    }
}
