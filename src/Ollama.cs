/*
 * Holds the per-call record and the result objects for requests to Ollama. An OllamaCallTrace is
 * filled in step by step while a request runs, with Stage holding the latest step, and BuildReport
 * turns it into a plain-text debug report. The result classes can only be set from their own
 * static Success or Failure factories. A solve result can then take AttachDebug, which passes its
 * own Error into the trace report and copies the raw request and response text. The tags and model
 * info classes map JSON field names through Newtonsoft attributes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Net.Http;
using System.Security.Authentication;
using System.Text;
using System.Windows.Forms;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Newtonsoft.Json;
using Rhino;
using Rhino.Display;
using Rhino.Geometry;

namespace ReDOs {
    internal sealed class OllamaCallTrace {
        /// <summary>
        /// Starts running when the trace is constructed. BuildReport stops it, so a second report
        /// shows the same elapsed time as the first.
        /// </summary>
        private readonly Stopwatch stopwatch = Stopwatch.StartNew();

        /// <summary>
        /// Captured once at construction, next to the stopwatch start.
        /// </summary>
        public DateTime StartedUtc { get; } = DateTime.UtcNow;
        public string Stage { get; set; } = "Starting request";
        public string Model { get; set; }
        public string Endpoint { get; set; }
        public string RequestJson { get; set; }
        public string ResponseJson { get; set; }
        public int? HttpStatus { get; set; }
        public string HttpReason { get; set; }
        public string ResponseFields { get; set; }
        public OllamaGenerateResponse Envelope { get; set; }
        /// <summary>
        /// Stays "response" unless the caller records another source for the workflow JSON.
        /// </summary>
        public string WorkflowSource { get; set; } = "response";
        public int WorkflowCandidateLength { get; set; }

        /// <summary>
        /// A null or whitespace resultError prints the success line; any other text is printed as
        /// the error. The final TrimEnd drops the trailing newline.
        /// </summary>
        public string BuildReport(string resultError) {
            stopwatch.Stop();
            var report = new StringBuilder();
            report.AppendLine("ReDOs Ollama Debug");
            report.AppendLine($"Started UTC: {StartedUtc:O}");
            report.AppendLine($"Elapsed: {stopwatch.Elapsed.TotalSeconds:F3} seconds");
            report.AppendLine($"Stage: {Stage ?? "unknown"}");
            report.AppendLine($"Endpoint: {Endpoint ?? "not created"}");
            report.AppendLine($"Requested model: {Model ?? "not specified"}");

            string statusText = HttpStatus.HasValue ? HttpStatus.Value.ToString() : "not received";
            // TrimEnd removes the trailing space left when HttpReason is null, giving for example
            // "HTTP status: not received".
            report.AppendLine(($"HTTP status: {statusText} {HttpReason}").TrimEnd());
            report.AppendLine($"Request characters: {RequestJson?.Length ?? 0}");
            report.AppendLine($"Raw response characters: {ResponseJson?.Length ?? 0}");
            report.AppendLine($"Response fields: {ResponseFields ?? "not parsed"}");
            report.AppendLine($"Envelope model: {Envelope?.Model ?? "not reported"}");
            report.AppendLine($"Created at: {Envelope?.CreatedAt ?? "not reported"}");
            // Comparing with true also covers a null Envelope, because the null-conditional yields
            // null and so falls through to "not reported".
            report.AppendLine($"Done: {(Envelope?.Done.HasValue == true ? Envelope.Done.Value.ToString() : "not reported")}");
            report.AppendLine($"Done reason: {Envelope?.DoneReason ?? "not reported"}");
            report.AppendLine($"Workflow response characters: {Envelope?.Response?.Length ?? 0}");
            report.AppendLine($"Thinking characters: {Envelope?.Thinking?.Length ?? 0}");
            report.AppendLine($"Workflow JSON source: {WorkflowSource}");
            report.AppendLine($"Workflow candidate characters: {WorkflowCandidateLength}");
            report.AppendLine($"Prompt tokens: {(Envelope?.PromptEvalCount.HasValue == true ? Envelope.PromptEvalCount.Value.ToString() : "not reported")}");
            report.AppendLine($"Generated tokens: {(Envelope?.EvalCount.HasValue == true ? Envelope.EvalCount.Value.ToString() : "not reported")}");
            // The value is printed as reported with an "ns" suffix and is not converted to other
            // units.
            report.AppendLine($"Ollama duration: {(Envelope?.TotalDuration.HasValue == true ? Envelope.TotalDuration.Value + " ns" : "not reported")}");
            report.AppendLine(string.IsNullOrWhiteSpace(resultError)
                ? "Result: validated workflow JSON received"
                : "Result error: " + resultError);

            return report.ToString().TrimEnd();
        }
    }

    internal sealed class OllamaTagsResponse {
        [JsonProperty("models")]
        public List<OllamaModelInfo> Models { get; set; }
    }

    internal sealed class OllamaModelInfo {
        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("model")]
        public string Model { get; set; }
    }

    public sealed class OllamaMassingSolveResult {
        internal OllamaWorkflowPlan Plan { get; private set; }
        internal string PlanJson { get; private set; }
        internal string Error { get; private set; }
        internal IReadOnlyList<string> Warnings { get; private set; }
        public string DebugLog { get; private set; }
        public string OllamaRequestJson { get; private set; }
        public string OllamaResponseJson { get; private set; }

        /// <summary>
        /// The plan is serialized once, here. A null warnings argument becomes an empty list. Error
        /// stays null, so a later AttachDebug reports success.
        /// </summary>
        internal static OllamaMassingSolveResult Success(OllamaWorkflowPlan plan, IEnumerable<string> warnings) {
            return new OllamaMassingSolveResult {
                Plan = plan,
                PlanJson = JsonConvert.SerializeObject(plan, Formatting.Indented),
                Warnings = warnings?.ToList() ?? new List<string>()
            };
        }

        /// <summary>
        /// Plan, PlanJson and Warnings stay null on failure, so callers should check Error first.
        /// </summary>
        internal static OllamaMassingSolveResult Failure(string error) {
            return new OllamaMassingSolveResult {
                Error = error
            };
        }

        /// <summary>
        /// Returns the same instance so it can be chained, as in Failure(msg).AttachDebug(trace). A
        /// null trace yields a fixed message and empty JSON strings.
        /// </summary>
        internal OllamaMassingSolveResult AttachDebug(OllamaCallTrace trace) {
            DebugLog = trace?.BuildReport(Error) ?? "ReDOs Ollama Debug was unavailable.";
            OllamaRequestJson = trace?.RequestJson ?? string.Empty;
            OllamaResponseJson = trace?.ResponseJson ?? string.Empty;
            return this;
        }
    }

    internal sealed class OllamaModelListResult {
        public IReadOnlyList<string> Models { get; private set; }
        public string Error { get; private set; }

        /// <summary>
        /// Copies the sequence into a new list, and a null argument becomes an empty list.
        /// </summary>
        public static OllamaModelListResult Success(IEnumerable<string> models) {
            return new OllamaModelListResult {
                Models = (models ?? Enumerable.Empty<string>()).ToList()
            };
        }

        /// <summary>
        /// Models is set to an empty array, not null, so callers can enumerate it without a null
        /// check.
        /// </summary>
        public static OllamaModelListResult Failure(string error) {
            return new OllamaModelListResult {
                Models = Array.Empty<string>(),
                Error = error
            };
        }
    }
}
