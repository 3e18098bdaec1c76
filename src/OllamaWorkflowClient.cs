using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Net.Http;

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

    internal sealed class OllamaWorkflowStep
    {
        [JsonProperty("id")] public string Id { get; set; }
        [JsonProperty("operation")] public string Operation { get; set; }
        [JsonProperty("selector")] public string Selector { get; set; }
        [JsonProperty("inputs")] public List<string> Inputs { get; set; }
        /// <summary>
        /// Absent amounts deserialize as 0.
        /// </summary>
        [JsonProperty("amount")] public int Amount { get; set; }

    }

    internal sealed class OllamaWorkflowFloor
    {
        [JsonProperty("floor")] public int Floor { get; set; }
        [JsonProperty("source")] public string Source { get; set; }
        /// <summary>
        /// Absent repeat deserializes as 0; how 0 is read is left to the executor.
        /// </summary>
        [JsonProperty("repeat")] public int Repeat { get; set; }
        // Missing heights fall back to 1.0 unit so massing can continue.
        [JsonProperty("height")] public double Height { get; set; } = 1.0;
    }

    /// <summary>
    /// Fields of one Ollama generate reply; the nullable ones stay null when the server omits them,
    /// so absence can be told apart from zero or false.
    /// </summary>
    internal sealed class OllamaGenerateResponse
    {
        [JsonProperty("model")] public string Model { get; set; }
        [JsonProperty("created_at")] public string CreatedAt { get; set; }
        [JsonProperty("response")] public string Response { get; set; }
        /// <summary>
        /// Filled separately from Response for thinking models; the plan JSON is expected in
        /// Response.
        /// </summary>
        [JsonProperty("thinking")] public string Thinking { get; set; }
        [JsonProperty("error")] public string Error { get; set; }
        [JsonProperty("done")] public bool? Done { get; set; }
        [JsonProperty("done_reason")] public string DoneReason { get; set; }
        [JsonProperty("total_duration")] public long? TotalDuration { get; set; }
        [JsonProperty("prompt_eval_count")] public int? PromptEvalCount { get; set; }
        [JsonProperty("eval_count")] public int? EvalCount { get; set; }
    }
}
