/*
 * Runs MassingWorkflowExecutor directly on plans built in code, without the planner component. The
 * constructor solves a 5 x 5 grid once and turns its cells into the MassingWorkflowContext that
 * each test uses. Step and Plan build the plan objects, with one floor taken from the last step.
 * The tests then read step counts, trace lines and the cells of each step from the execution.
 */
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace ReDOs.Tests
{
    /// <summary>MassingWorkflowExecutor's branches on a 5 x 5 grid (face = row * 5 + column).</summary>
    public class ExecutorTests
    {
        readonly MassingWorkflowContext context;

        public ExecutorTests()
        {
            var host = new Host();
            var grid = host.Grid();
            host.Solve();
            // If the grid cells cannot form a context, the constructor fails, and so does every
            // test.
            Assert.True(MassingWorkflowContext.TryCreate(Host.Out(grid, 0).Cast<algebraCells>(), out context, out _, out _));
        }

        static OllamaWorkflowStep Step(string id, string operation, string selector, int amount, params string[] inputs) =>
            new OllamaWorkflowStep { Id = id, Operation = operation, Selector = selector, Amount = amount, Inputs = inputs.ToList() };

        /// <summary>
        /// The single floor is floor 1, built once from the last step's cells at the given height.
        /// </summary>
        static OllamaWorkflowPlan Plan(double height, params OllamaWorkflowStep[] steps) => new OllamaWorkflowPlan
        {
            Steps = steps.ToList(),
            Floors = new List<OllamaWorkflowFloor> { new OllamaWorkflowFloor { Floor = 1, Source = steps.Last().Id, Repeat = 1, Height = height } }
        };

        [Fact]
        public void ScopedSelectionsAndExpansionMasks()
        {
            var plan = Plan(3.0,
                Step("all", "select", "all", 0),
                Step("ring", "select", "boundary", 0),
                Step("corner", "select", "corner_1", 0, "ring"),
                Step("inherited", "expand", null, 2, "corner"),
                Step("again", "expand", null, 1, "inherited"),
                Step("explicit", "expand", null, 2, "corner", "all"),
                Step("core", "contract", null, 4, "all"),
                Step("rest", "subtract", null, 0, "explicit", "inherited"));
            // Passing error as the message shows the executor's reason if it fails.
            Assert.True(MassingWorkflowExecutor.TryExecute(plan, context, out var execution, out string error), error);

            // The corner of the rim grows inside the rim, also when grown again; with the whole
            // grid as an explicit mask it grows into the interior too.
            Assert.Equal(new[] { 25, 16, 1, 5, 7, 6, 9, 1 }, execution.StepCellCounts);
            // Only the corner select names an input, so it is the one scoped selection; inherited
            // and again name no mask of their own and take the rim's.
            Assert.Equal(1, execution.ScopedSelectionCount);
            Assert.Equal(2, execution.InheritedMaskedExpansionCount);
            Assert.Equal(1, execution.ExplicitMaskedExpansionCount);
            Assert.Contains("within 'ring' using inherited mask 16 cells", execution.Trace[3]);
            Assert.Contains("within 'ring' using inherited mask 16 cells", execution.Trace[4]);
            Assert.Contains("within 'all' using explicit mask 25 cells", execution.Trace[5]);
            // Step 6, core: contracting with 4 keeps the 9 interior cells.
            Assert.Equal(new[] { 6, 7, 8, 11, 12, 13, 16, 17, 18 }, execution.StepCells[6].FacesIndex);
            // One floor of one cell gives one Brep.
            Assert.Single(execution.MassingBreps);
        }

        [Fact]
        public void FailuresKeepTheTraceOfWhatRan()
        {
            var unavailable = Plan(3.0, Step("corner", "select", "corner_1", 0), Step("middle", "select", "center", 0, "corner"));
            // A single corner cell has no center, so the second step fails; its trace keeps the
            // first step's line and the failure line.
            Assert.False(MassingWorkflowExecutor.TryExecute(unavailable, context, out var execution, out string error));
            Assert.StartsWith("Scoped selector 'center' is unavailable within step 'corner'.", error);
            Assert.Equal(new[] { "corner: Topological selector 'corner_1' -> 1 cells", "middle: FAILED " + error }, execution.Trace);

            // A zero height fails floor validation, so no step runs and the trace holds only that
            // line.
            Assert.False(MassingWorkflowExecutor.TryExecute(Plan(0.0, Step("all", "select", "all", 0)), context, out execution, out error));
            Assert.Equal("Floor definition 1 must have a finite height larger than the model tolerance.", error);
            Assert.Equal(new[] { "Floor validation failed before workflow-step execution." }, execution.Trace);

            // The debug log can be built from a failed execution with the other arguments null,
            // and it ends with the error.
            string log = OllamaMassingPlannerComponent.BuildExecutionDebugLog(null, null, execution, error, null);
            Assert.Contains("Stage: Execution failed", log);
            Assert.EndsWith("Result error: " + error, log);
        }
    }
}
