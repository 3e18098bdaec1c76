/*
 * Turns ordered natural-language operation descriptions and grid cells into a stacked massing by
 * asking a local Ollama model for a workflow plan and running it with MassingWorkflowExecutor.
 * Each solve composes and validates the prompt and builds a MassingWorkflowContext from the cells.
 * In PreSolve it then queues the Ollama request as a background task; in the main pass it takes
 * the queued result, or makes the request directly when there is none. Debug outputs are written
 * before the plan runs, so failures still show the request, response and log. A context-menu
 * action uses the model and server remembered from the last solve to list installed models and
 * wire a dropdown into the Model input.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Threading;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Special;
using Newtonsoft.Json;
using Rhino;

namespace ReDOs
{
    /// <summary>
    /// Task-capable component: each queued task yields one OllamaMassingSolveResult, which the main
    /// solve pass reads back through GetSolveResults.
    /// </summary>
    public class OllamaMassingPlannerComponent : GH_TaskCapableComponent<OllamaMassingSolveResult>
    {
        private const string DefaultModel = "qwen3:8b";
        private const string DefaultServer = "http://localhost:11434";
        private const string ModelValueListName = "Ollama Models";
        /// <summary>
        /// True while a model-list refresh is in flight; it blocks a second refresh and greys out
        /// the menu item.
        /// </summary>
        private bool loadingModels;
        /// <summary>
        /// Last non-blank, trimmed Model and Server inputs seen by SolveInstance; the menu handler
        /// has no data access, so it reads these instead, and before any solve they hold the
        /// defaults.
        /// </summary>
        private string lastModel = DefaultModel;
        private string lastServer = DefaultServer;

        public OllamaMassingPlannerComponent()
          : base("Ollama Massing Planner", "OllamaMassing",
              "Uses a local Ollama model to plan and execute a validated ReDOs massing workflow",
              "ReDOs", "AI Workflow")
        {
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddTextParameter("Operation Descriptions", "Ops",
                "Ordered list of natural-language operations; each item describes one operation and ReDOs combines all items into one structured Ollama request", GH_ParamAccess.list);
            pManager.AddGenericParameter("Grid Cells", "G",
                "Algebra cells from a ReDOs grid generator", GH_ParamAccess.list);
            pManager.AddTextParameter("Model", "M", "Name of a model already installed in local Ollama. Right-click this component to create or refresh a dropdown of installed models.",
                GH_ParamAccess.item, DefaultModel);
            pManager.AddTextParameter("Ollama Server", "S",
                "Local Ollama server address; only loopback addresses are accepted", GH_ParamAccess.item, DefaultServer);
            pManager.AddBooleanParameter("Run", "R",
                "Send the descriptions to local Ollama and generate the massing. State each floor-group height in Operation Descriptions; omitted heights fall back to 1.0.",
                GH_ParamAccess.item, false);
            // Model, Server and Run (indices 2 to 4) may be left unwired and then use their
            // defaults; Operation Descriptions and Grid Cells stay required, and SolveInstance
            // returns early without them.
            for (int i = 2; i < 5; i++) pManager[i].Optional = true;
        }

        /// <summary>
        /// Output order is fixed because SolveInstance and SetOllamaDebugOutputs write by index: 16
        /// is the debug log, 17 and 18 the raw Ollama request and response, 19 and 20 the
        /// annotations, so inserting a parameter shifts every later index.
        /// </summary>
        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddTextParameter("Plan", "P", "Validated JSON workflow returned by Ollama", GH_ParamAccess.item);
            pManager.AddTextParameter("Workflow", "W", "Readable ReDOs operation trace", GH_ParamAccess.list);
            pManager.AddGenericParameter("Floor Cells", "FC", "One algebra cell set per generated floor", GH_ParamAccess.list);
            pManager.AddBrepParameter("Floor Breps", "FB", "Selected two-dimensional floor Brep placed at the base elevation of each floor", GH_ParamAccess.list);
            pManager.AddBrepParameter("Massing 3D", "M", "Flattened extruded 3D massing Breps", GH_ParamAccess.list);
            pManager.AddGenericParameter("Massing Class", "MC", "Generated ReDOs MassingCells object", GH_ParamAccess.item);
            pManager.AddTextParameter("Summary", "S", "Short explanation of the generated workflow", GH_ParamAccess.item);
            pManager.AddIntegerParameter("Floor Numbers", "FN", "Explicit one-based floor number for each selected floor Brep", GH_ParamAccess.list);
            pManager.AddTextParameter("Floor Sources", "FS", "Workflow step used to select each floor Brep", GH_ParamAccess.list);
            pManager.AddNumberParameter("Floor Heights", "FH", "Extrusion height assigned to each floor", GH_ParamAccess.list);
            pManager.AddNumberParameter("Base Elevations", "Z", "Cumulative base elevation at which each floor Brep is placed", GH_ParamAccess.list);
            pManager.AddTextParameter("Floor Schedule", "Sch", "Readable floor number, source, base elevation, height, top elevation, and cell count", GH_ParamAccess.list);
            pManager.AddTextParameter("Step IDs", "SID", "Workflow step identifiers in execution order", GH_ParamAccess.list);
            pManager.AddGenericParameter("Step Cells", "SC", "Algebra-cell result of every boundary seed, propagation, and set-algebra step", GH_ParamAccess.list);
            pManager.AddBrepParameter("Step Breps", "SB", "Two-dimensional Brep result of every workflow step before floor assignment", GH_ParamAccess.list);
            pManager.AddIntegerParameter("Step Cell Counts", "S#", "Number of active cells in every workflow step result", GH_ParamAccess.list);
            pManager.AddTextParameter("Debug Log", "Dbg", "Ollama request and validation diagnostics followed by deterministic ReDOs execution stage, scoped selectors, resolved expansion masks, cell counts, warnings, and failure reason", GH_ParamAccess.item);
            pManager.AddTextParameter("Ollama Request", "Req", "Exact JSON request sent to the local Ollama generate endpoint for debugging", GH_ParamAccess.item);
            pManager.AddTextParameter("Ollama Response", "Res", "Exact raw JSON response returned by the local Ollama generate endpoint for debugging", GH_ParamAccess.item);
            pManager.AddParameter(new Param_TextDot(), "Step Annotations", "STag", "Viewport TextDots naming every workflow step; items align with Step IDs, Step Cells, and Step Breps", GH_ParamAccess.list);
            pManager.AddParameter(new Param_TextDot(), "Floor Annotations", "FTag", "Viewport TextDots naming each floor and its referenced workflow source; items align with Floor Cells and Floor Breps", GH_ParamAccess.list);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            var operationDescriptions = new List<string>(); var gridItems = new List<algebraCells>();
            string model = DefaultModel, server = DefaultServer; bool run = false;
            if (!DA.GetDataList(0, operationDescriptions)) return;
            if (!DA.GetDataList(1, gridItems)) return;
            DA.GetData(2, ref model); DA.GetData(3, ref server); DA.GetData(4, ref run);
            // The remembered values are updated even when Run is false, so the model dropdown can
            // be refreshed against the current server without running a plan.
            if (!string.IsNullOrWhiteSpace(model)) lastModel = model.Trim();
            if (!string.IsNullOrWhiteSpace(server)) lastServer = server.Trim();
            if (!run)
            {
                // With Run off only the Summary output (index 6) is filled, with a hint; no prompt
                // is composed and nothing is sent.
                Message = "Idle"; DA.SetData(6, "Set Run to True to ask the local Ollama model for a ReDOs workflow."); return;
            }
            // Checks run in this order: prompt composition, then model name and loopback server,
            // then the grid context; any failure reports an error and leaves every output empty.
            if (!OllamaWorkflowClient.TryComposeOperationPrompt(operationDescriptions, out string prompt, out string promptMessage))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, promptMessage); return;
            }
            if (!OllamaWorkflowClient.TryValidateInputs(prompt, model, server, out string validation))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, validation); return;
            }
            if (!MassingWorkflowContext.TryCreate(gridItems, out var context, out var gridWarnings, out string contextMessage))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, contextMessage);
                return;
            }

            // In PreSolve, only the Ollama request runs as a cancellable background task.
            if (InPreSolve)
            {
                // The task gets the grid description as a string and its own case-insensitive copy
                // of the selector counts, so it does not read the context object while it runs.
                var contextText = context.Describe();
                var selectorCounts = context.SelectorCounts.ToDictionary(
                    pair => pair.Key, pair => pair.Value, StringComparer.OrdinalIgnoreCase);
                // CancelToken both stops the task from starting once cancelled and is handed on to
                // the HTTP request; the result comes back in the next pass through
                // GetSolveResults.
                TaskList.Add(System.Threading.Tasks.Task.Run(() =>
                    OllamaWorkflowClient.GeneratePlanAsync(prompt, model, server, contextText,
                        selectorCounts, CancelToken), CancelToken));
                return;
            }
            // When no queued result exists for this iteration, the same request runs here and the
            // solve blocks until Ollama answers, the token is cancelled or the client timeout ends
            // it.
            if (!GetSolveResults(DA, out OllamaMassingSolveResult result))
            {
                result = OllamaWorkflowClient.GeneratePlanAsync(
                        prompt, model, server, context.Describe(), context.SelectorCounts, CancelToken)
                    .GetAwaiter().GetResult();
            }
            // Written before the error check so a failed plan still shows its debug log, request
            // and response.
            SetOllamaDebugOutputs(DA, result);
            // A null result and a result carrying an Error are handled together; the
            // null-conditional reads below cover the null case.
            if (result == null || !string.IsNullOrWhiteSpace(result.Error))
            {
                if (!string.IsNullOrWhiteSpace(result?.DebugLog))
                    RhinoApp.WriteLine(result.DebugLog);
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, result?.Error ?? "Ollama returned no planning result."); Message = "Plan failed"; return;
            }
            foreach (var warning in result.Warnings ?? Array.Empty<string>())
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, warning);
            // On execution failure the debug output is overwritten with the Ollama log plus the
            // execution report, and no geometry or schedule outputs are set.
            if (!MassingWorkflowExecutor.TryExecute(result.Plan, context, out var execution, out string executionError))
            {
                var executionDebugLog = BuildExecutionDebugLog(result.DebugLog, result.Plan,
                    execution, executionError, gridWarnings);
                DA.SetData(16, executionDebugLog);
                RhinoApp.WriteLine(executionDebugLog);
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, executionError); Message = "Execution failed"; return;
            }
            // Grid and execution warnings are merged, blanks dropped and exact duplicates removed,
            // so each message is reported once.
            var warnings = gridWarnings
                .Concat(execution.Warnings ?? Enumerable.Empty<string>())
                .Where(warning => !string.IsNullOrWhiteSpace(warning))
                .Distinct(StringComparer.Ordinal)
                .ToList();
            foreach (var warning in warnings)
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, warning);
            // Plan, geometry and schedule outputs are written only after a successful execution;
            // Summary comes from the plan, the rest from the execution object.
            DA.SetData(0, result.PlanJson);
            DA.SetDataList(1, execution.Trace);
            DA.SetDataList(2, execution.FloorCells);
            DA.SetDataList(3, execution.FloorBreps);
            DA.SetDataList(4, execution.MassingBreps);
            DA.SetData(5, execution.Massing);
            DA.SetData(6, result.Plan.Summary);
            DA.SetDataList(7, execution.FloorNumbers);
            DA.SetDataList(8, execution.FloorSources);
            DA.SetDataList(9, execution.FloorHeights);
            DA.SetDataList(10, execution.FloorElevations);
            DA.SetDataList(11, execution.FloorSchedule);
            DA.SetDataList(12, execution.StepIds);
            DA.SetDataList(13, execution.StepCells);
            DA.SetDataList(14, execution.StepBreps);
            DA.SetDataList(15, execution.StepCellCounts);
            DA.SetDataList(19, execution.StepAnnotations);
            DA.SetDataList(20, execution.FloorAnnotations);
            // BuildExecutionDebugLog merges execution.Warnings again with these; its own ordinal
            // Distinct keeps duplicates out of the log.
            DA.SetData(16, BuildExecutionDebugLog(result.DebugLog, result.Plan, execution, null, warnings));
            // Example: model qwen3:8b with 4 generated floors shows the two lines "qwen3:8b" and
            // "4 floors".
            Message = $"{model}\n{execution.FloorCells.Count} floors";
        }

        /// <summary>
        /// Fills outputs 16 to 18; a null result still gives a placeholder log line and empty
        /// request and response text instead of leaving them unset.
        /// </summary>
        private static void SetOllamaDebugOutputs(IGH_DataAccess dataAccess, OllamaMassingSolveResult result)
        {
            dataAccess.SetData(16, result?.DebugLog ?? "Ollama returned no result or debug record.");
            dataAccess.SetData(17, result?.OllamaRequestJson ?? string.Empty);
            dataAccess.SetData(18, result?.OllamaResponseJson ?? string.Empty);
        }

        /// <summary>
        /// Builds the debug report: the Ollama log when present and a blank line, then a fixed
        /// header of counts, the warnings, the trace and a final result line. Every execution
        /// member is read null-tolerantly, so the report also works when execution failed before
        /// producing anything; the counts then read 0.
        /// </summary>
        internal static string BuildExecutionDebugLog(string ollamaDebugLog, OllamaWorkflowPlan plan,
            MassingWorkflowExecution execution, string executionError,
            IEnumerable<string> warnings)
        {
            var text = new StringBuilder();
            if (!string.IsNullOrWhiteSpace(ollamaDebugLog))
            {
                text.AppendLine(ollamaDebugLog.TrimEnd());
                text.AppendLine();
            }

            // Failure is decided only by a non-blank error text; the success path passes null. For
            // example, an error after two completed steps gives Stage "Execution failed", two
            // trace lines and "Result error:" with the trimmed message.
            bool failed = !string.IsNullOrWhiteSpace(executionError);
            var trace = execution?.Trace ?? new List<string>();
            var allWarnings = (warnings ?? Enumerable.Empty<string>())
                .Concat(execution?.Warnings ?? Enumerable.Empty<string>())
                .Where(warning => !string.IsNullOrWhiteSpace(warning))
                .Distinct(StringComparer.Ordinal)
                .ToList();

            text.AppendLine("ReDOs Deterministic Execution");
            text.AppendLine("Stage: " + (failed ? "Execution failed" : "Workflow executed"));
            text.AppendLine($"Planned workflow steps: {plan?.Steps?.Count ?? 0}");
            text.AppendLine($"Completed execution trace entries: {trace.Count}");
            text.AppendLine($"Scoped topology selections: {execution?.ScopedSelectionCount ?? 0}");
            text.AppendLine($"Explicit masked expansions: {execution?.ExplicitMaskedExpansionCount ?? 0}");
            text.AppendLine($"Inherited masked expansions: {execution?.InheritedMaskedExpansionCount ?? 0}");
            text.AppendLine($"Generated floors: {execution?.FloorCells?.Count ?? 0}");
            text.AppendLine($"Generated massing Breps: {execution?.MassingBreps?.Count ?? 0}");
            text.AppendLine($"Failed cell extrusions: {execution?.Massing?.FailedExtrusions ?? 0}");
            text.AppendLine($"Step annotations: {execution?.StepAnnotations?.Count ?? 0}");
            text.AppendLine($"Floor annotations: {execution?.FloorAnnotations?.Count ?? 0}");
            if (allWarnings.Count > 0)
            {
                text.AppendLine("Execution warnings:");
                foreach (var warning in allWarnings)
                    text.AppendLine("- " + warning);
            }
            else
            {
                text.AppendLine("Execution warnings: none");
            }
            if (trace.Count > 0)
            {
                text.AppendLine("Execution trace:");
                foreach (var line in trace)
                    text.AppendLine("- " + line);
            }
            else
            {
                text.AppendLine("Execution trace: no workflow step completed");
            }
            text.AppendLine(failed
                ? "Result error: " + executionError.Trim()
                : "Result: deterministic ReDOs workflow executed successfully");
            // TrimEnd drops the newline left by the last AppendLine.
            return text.ToString().TrimEnd();
        }

        protected override void AppendAdditionalComponentMenuItems(System.Windows.Forms.ToolStripDropDown menu)
        {
            base.AppendAdditionalComponentMenuItems(menu);
            GH_DocumentObject.Menu_AppendSeparator(menu);
            var item = GH_DocumentObject.Menu_AppendItem(menu,
                "Create / refresh Ollama model dropdown", RefreshModelSelector);
            // The item is disabled while a refresh runs, matching the guard at the start of
            // RefreshModelSelector.
            item.Enabled = !loadingModels;
            item.ToolTipText = "Query the configured local Ollama server and connect a dropdown of installed models to the Model input.";
        }

        /// <summary>
        /// Menu event handler, hence async void: lists the models on lastServer, then creates or
        /// refreshes the dropdown, reporting failures on the component message and the Rhino
        /// command line.
        /// </summary>
        private async void RefreshModelSelector(object sender, EventArgs eventArgs)
        {
            if (loadingModels) return;
            // Set before the await and cleared in finally, so the flag is released on every return
            // path.
            loadingModels = true;
            Message = "Loading models...";
            try
            {
                // Ten-second limit for the listing; when it elapses the token is cancelled, so
                // CancelMessage reports the request as cancelled rather than timed out.
                using var cancellation = new CancellationTokenSource(TimeSpan.FromSeconds(10));
                var result = await OllamaWorkflowClient.ListModelsAsync(lastServer, cancellation.Token);
                if (!string.IsNullOrWhiteSpace(result.Error))
                {
                    Message = "Models unavailable";
                    RhinoApp.WriteLine("ReDOs Ollama: " + result.Error);
                    return;
                }
                if (!TryCreateOrRefreshModelValueList(result.Models, out string error))
                {
                    Message = "Selector failed";
                    RhinoApp.WriteLine("ReDOs Ollama: " + error);
                    return;
                }
                Message = $"{result.Models.Count} local models";
            }
            finally
            {
                loadingModels = false;
            }
        }

        /// <summary>
        /// Reuses a value list already connected to the Model input with the nickname "Ollama
        /// Models"; otherwise it creates one only when the input has no sources at all, so an
        /// existing source is left in place and an error is returned.
        /// </summary>
        private bool TryCreateOrRefreshModelValueList(IReadOnlyList<string> models, out string error)
        {
            error = null;
            // OnPingDocument is null when the component is not in a document, and the new value
            // list must be added to one.
            var document = OnPingDocument();
            if (document == null)
            {
                error = "Add the Ollama Massing Planner to a Grasshopper document before creating its model dropdown.";
                return false;
            }

            var modelInput = Params.Input[2];
            var source = modelInput.Sources.OfType<GH_ValueList>()
                .FirstOrDefault(candidate => string.Equals(candidate.NickName, ModelValueListName, StringComparison.Ordinal));
            if (source == null && modelInput.Sources.Count > 0)
            {
                error = "The Model input already has a source. Disconnect it before creating the Ollama model dropdown, or keep the existing source to provide the model name.";
                return false;
            }
            if (source == null)
            {
                source = new GH_ValueList
                {
                    Name = ModelValueListName,
                    NickName = ModelValueListName,
                    Description = "Models installed on the configured local Ollama server",
                    ListMode = GH_ValueListMode.DropDown
                };
                source.CreateAttributes();
                ConfigureModelValueList(source, models, lastModel);
                var sourcePivot = modelInput.Attributes.Pivot;
                // Places the new list 240 units left of the component and 10 units above the Model
                // input's grip.
                source.Attributes.Pivot = new PointF(Attributes.Pivot.X - 240f, sourcePivot.Y - 10f);
                document.AddObject(source, false, int.MaxValue);
                modelInput.AddSource(source);
            }
            else
            {
                // A refresh tries to keep the model currently chosen in the list, or the last
                // Model input when nothing is selected; if that name is no longer installed the
                // first model is selected.
                string selectedModel = source.FirstSelectedItem?.Name ?? lastModel;
                // Undo is recorded before the items change.
                source.RecordUndoEvent("Refresh Ollama models");
                ConfigureModelValueList(source, models, selectedModel);
                source.ExpireSolution(false);
            }

            // Re-solves this component so the new selection reaches the Model input.
            ExpireSolution(true);
            return true;
        }

        /// <summary>
        /// Rebuilds the list from scratch: blank names are skipped, and each name is trimmed and
        /// stored with an expression that is a quoted string literal, so the list outputs the name
        /// as text. For example, qwen3:8b becomes the expression "qwen3:8b", and any backslash or
        /// quote in a name is escaped first.
        /// </summary>
        internal static void ConfigureModelValueList(GH_ValueList valueList, IReadOnlyList<string> models,
            string selectedModel)
        {
            if (valueList == null) throw new ArgumentNullException(nameof(valueList));
            valueList.ListMode = GH_ValueListMode.DropDown;
            valueList.ListItems.Clear();
            foreach (var model in models ?? Array.Empty<string>())
            {
                if (string.IsNullOrWhiteSpace(model)) continue;
                var trimmed = model.Trim();
                var expression = "\"" + trimmed.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
                valueList.ListItems.Add(new GH_ValueListItem(trimmed, expression));
            }
            // With no usable names the list is left empty and nothing is selected.
            if (valueList.ListItems.Count == 0) return;
            // The wanted model is matched case-insensitively; when it is absent the first item is
            // selected.
            int selected = valueList.ListItems.FindIndex(item =>
                string.Equals(item.Name, selectedModel, StringComparison.OrdinalIgnoreCase));
            valueList.SelectItem(selected >= 0 ? selected : 0);
        }

        protected override Bitmap Icon => Properties.Resources.ollama_agent;

        public override Guid ComponentGuid =>
            new Guid("ca6c0a4f-7d76-470d-8a46-db9cd5bca97e");
    }
}
