/*
 * Exercises the Ollama Massing Planner against an OllamaServer started on a free loopback port for
 * each test, offering two model names. Planner places the component with descriptions at input 0,
 * the grid wired to input 1, then model, server address and Run. A solve sends the request, checks
 * the returned plan against the grid, and fills the numbered outputs with floors, Breps, dots and
 * debug text. Other tests feed bad descriptions, addresses and models, call OllamaWorkflowClient
 * directly, or drive the model dropdown through the component's menu item.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using OllamaStandIn;
using Rhino.Geometry;
using Xunit;

namespace ReDOs.Tests
{
    /// <summary>The Ollama Massing Planner against the Ollama stand-in on a free loopback port.</summary>
    public class PlannerTests : IDisposable
    {
        /// <summary>
        /// The menu text ClickMenuItem looks up on the planner.
        /// </summary>
        const string MenuItem = "Create / refresh Ollama model dropdown";
        /// <summary>
        /// Three steps and two floor lines: floor 1 is the rim b, repeated twice at height 3; floor
        /// 3 is e, the corner grown by one pass, at height 2.5.
        /// </summary>
        static readonly object[] Descriptions =
        {
            "{\"id\": \"c\", \"operation\": \"select\", \"selector\": \"corner_1\"}",
            "{\"id\": \"e\", \"operation\": \"expand\", \"inputs\": [\"c\"], \"amount\": 1}",
            "{\"id\": \"b\", \"operation\": \"select\", \"selector\": \"boundary\"}",
            "{\"floor\": 1, \"source\": \"b\", \"repeat\": 2, \"height\": 3}",
            "{\"floor\": 3, \"source\": \"e\", \"height\": 2.5}"
        };

        readonly Host host = new Host();
        readonly GridGeneratorByDimensionsComponent grid;
        readonly string server;
        readonly OllamaServer standIn;

        /// <summary>
        /// Each test instance starts its own server on its own port; Dispose stops it.
        /// </summary>
        public PlannerTests()
        {
            grid = host.Grid();
            server = $"http://127.0.0.1:{FreePort()}";
            standIn = new OllamaServer(server + "/", new[] { "qwen3:8b", "llama3.2:3b" });
            standIn.Start();
        }

        public void Dispose() => standIn.Dispose();

        /// <summary>
        /// Port 0 lets the system pick a free port; the listener is stopped at once so that the
        /// server can bind that port.
        /// </summary>
        static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Input 1 is left null in Place and wired to the grid's output 0; at defaults to the
        /// running server's address.
        /// </summary>
        OllamaMassingPlannerComponent Planner(object descriptions, string model = "qwen3:8b", string at = null, bool run = true) =>
            host.Wire(host.Place<OllamaMassingPlannerComponent>(descriptions, null, model, at ?? server, run), 1, (grid, 0));

        /// <summary>
        /// Text outputs carry at most one string; SingleOrDefault gives null when the output is
        /// empty.
        /// </summary>
        static string Text(GH_Component planner, int output) => (string)Host.Out(planner, output).SingleOrDefault();

        [Fact]
        public void PlannerRunsTheReturnedPlanOnTheGrid()
        {
            var planner = Planner(Host.List(Descriptions));
            host.Solve();

            Assert.Empty(Host.Errors(planner));
            // The message shows the model name and the floor count on two lines.
            Assert.Equal("qwen3:8b\n3 floors", planner.Message);
            Assert.Contains("\"selector\": \"corner_1\"", Text(planner, 0));
            Assert.Equal(new object[] { 1, 2, 3 }, Host.Out(planner, 7));
            // Base elevations: floors 1 and 2 are each 3 high, so floor 3 starts at 6.
            Assert.Equal(new object[] { 0.0, 3.0, 6.0 }, Host.Out(planner, 10));
            // 16 rim cells on floors 1 and 2, and 3 on floor 3: a corner cell plus its two
            // neighbours after one expansion.
            Assert.Equal(new[] { 16, 16, 3 }, Host.FaceSets(planner, 2).Select(floor => floor.Count));
            // 35 = 16 + 16 + 3 Breps, one for each cell on each floor.
            Assert.Equal(35, Host.Out(planner, 4).Count);
            Assert.Equal(3, Host.Out(planner, 11).Count);
            Assert.Equal(new object[] { "c", "e", "b" }, Host.Out(planner, 12));
            Assert.Equal(new[] { "c", "e", "b" }, Host.Out(planner, 19).Cast<TextDot>().Select(dot => dot.Text));
            // 7.25 is floor 3's base of 6 plus half its 2.5 height.
            Assert.Equal(7.25, Host.Out(planner, 20).Cast<TextDot>().Last().Point.Z, 9);
            // Output 16 is the debug log, 17 the request body sent, and 18 the server's raw reply.
            Assert.Contains("ReDOs Ollama Debug", Text(planner, 16));
            Assert.Contains("Generated massing Breps: 35", Text(planner, 16));
            Assert.Contains("\"model\": \"qwen3:8b\"", Text(planner, 17));
            Assert.Contains("\"done\":true", Text(planner, 18));
        }

        [Fact]
        public void PlannerIsIdleUntilRun()
        {
            // With Run false the component stays idle, so the log output is empty whatever the
            // address.
            var planner = Planner(Host.List(Descriptions), at: "http://127.0.0.1:9", run: false);
            host.Solve();

            Assert.Equal("Idle", planner.Message);
            Assert.Equal("Set Run to True to ask the local Ollama model for a ReDOs workflow.", Text(planner, 6));
            Assert.Empty(Host.Out(planner, 16));
        }

        [Fact]
        public void PlannerReportsEachMistake()
        {
            // All five planners are solved together, and each reports only its own mistake.
            var blank = Planner(Host.List(" ", ""));
            // A non-loopback address is refused before any request, so no request body is written
            // to output 17.
            var remote = Planner(Host.List(Descriptions), at: "http://ollama.example:11434");
            var missing = Planner(Host.List(Descriptions), model: "missing");
            var unknown = Planner(Host.List(Descriptions.Concat(new[] { "{\"id\": \"x\", \"operation\": \"select\", \"selector\": \"corner_9\"}" }).ToArray()));
            // A second free port, on which no server listens.
            var unreachable = Planner(Host.List(Descriptions), at: $"http://127.0.0.1:{FreePort()}");
            host.Solve();

            Assert.Equal(new[] { "Enter at least one non-blank operation description." }, Host.Errors(blank));
            Assert.Contains("only loopback addresses", Host.Errors(remote).Single());
            Assert.Empty(Host.Out(remote, 17));
            Assert.Equal(new[] { "Ollama returned HTTP 404 Not Found: model 'missing' not found" }, Host.Errors(missing));
            // x is the fourth step, since floor lines do not count, and corner_9 is not a selector
            // this grid has.
            Assert.StartsWith("Workflow step 4 ('x') selects 'corner_9', which this grid does not provide", Host.Errors(unknown).Single());
            Assert.Equal("Plan failed", unknown.Message);
            Assert.Empty(Host.Out(unknown, 0));
            Assert.Contains("Stage: Validating workflow", Text(unknown, 16));
            Assert.Contains("corner_9", Text(unknown, 17));
            Assert.Contains("corner_9", Text(unknown, 18));
            Assert.Contains("could not be reached", Host.Errors(unreachable).Single());
        }

        [Theory]
        [InlineData("The workflow plan has no steps.", "{\"floor\": 1, \"source\": \"a\"}")]
        [InlineData("The workflow plan has no floors.", "{\"id\": \"a\", \"operation\": \"select\", \"selector\": \"all\"}")]
        [InlineData("('A') repeats the id of an earlier step.", "{\"id\": \"a\", \"operation\": \"select\", \"selector\": \"all\"}", "{\"id\": \"A\", \"operation\": \"select\", \"selector\": \"all\"}", "{\"floor\": 1, \"source\": \"a\"}")]
        [InlineData("uses the unsupported operation 'grow'", "{\"id\": \"a\", \"operation\": \"grow\", \"selector\": \"all\"}", "{\"floor\": 1, \"source\": \"a\"}")]
        [InlineData("has the input 'z', which names no earlier step.", "{\"id\": \"a\", \"operation\": \"expand\", \"inputs\": [\"z\"]}", "{\"floor\": 1, \"source\": \"a\"}")]
        [InlineData("is a select with 2 inputs", "{\"id\": \"a\", \"operation\": \"select\", \"selector\": \"all\"}", "{\"id\": \"b\", \"operation\": \"select\", \"selector\": \"center\", \"inputs\": [\"a\", \"a\"]}", "{\"floor\": 1, \"source\": \"a\"}")]
        [InlineData("is a subtract with 1 input(s)", "{\"id\": \"a\", \"operation\": \"select\", \"selector\": \"all\"}", "{\"id\": \"b\", \"operation\": \"subtract\", \"inputs\": [\"a\"]}", "{\"floor\": 1, \"source\": \"a\"}")]
        [InlineData("is an expand with 3 input(s)", "{\"id\": \"a\", \"operation\": \"select\", \"selector\": \"all\"}", "{\"id\": \"b\", \"operation\": \"expand\", \"inputs\": [\"a\", \"a\", \"a\"]}", "{\"floor\": 1, \"source\": \"a\"}")]
        [InlineData("is a contract with 0 input(s)", "{\"id\": \"a\", \"operation\": \"contract\", \"amount\": 2}", "{\"floor\": 1, \"source\": \"a\"}")]
        [InlineData("is an intersect without inputs", "{\"id\": \"a\", \"operation\": \"intersect\"}", "{\"floor\": 1, \"source\": \"a\"}")]
        [InlineData("uses source 'z', which names no workflow step.", "{\"id\": \"a\", \"operation\": \"select\", \"selector\": \"all\"}", "{\"floor\": 1, \"source\": \"z\"}")]
        [InlineData("has a negative repeat (-1).", "{\"id\": \"a\", \"operation\": \"select\", \"selector\": \"all\"}", "{\"floor\": 1, \"source\": \"a\", \"repeat\": -1}")]
        public async Task PlansTheExecutorCannotRunAreRejected(string error, params string[] descriptions)
        {
            Assert.True(OllamaWorkflowClient.TryComposeOperationPrompt(descriptions.ToList(), out string prompt, out _));
            // Cell counts by selector name, matched case-insensitively, describe the grid the plan
            // is checked against.
            var counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase) { ["all"] = 25, ["center"] = 9 };
            var result = await OllamaWorkflowClient.GeneratePlanAsync(prompt, "qwen3:8b", server, "", counts, CancellationToken.None);

            // Each case fails while the plan is being generated, so no plan comes back.
            Assert.Contains(error, result.Error);
            Assert.Null(result.Plan);
        }

        [Fact]
        public void ModelDropdownIsCreatedRefreshedAndNeverReplacesAnotherSource()
        {
            var planner = Planner(Host.List(Descriptions), model: "llama3.2:3b");
            host.Solve();

            // The click creates a value list, wires it as the Model source and solves with the
            // model it selects.
            Assert.True(host.Document.ClickMenuItem(planner, MenuItem, TimeSpan.FromSeconds(20)));
            var list = Assert.IsType<GH_ValueList>(planner.Params.Input[2].Sources.Single());
            Assert.Equal("Ollama Models", list.NickName);
            // Items come from the server's model list, and the selection keeps the model the input
            // already had.
            Assert.Equal(new[] { "qwen3:8b", "llama3.2:3b" }, list.ListItems.Select(item => item.Name));
            Assert.Equal("llama3.2:3b", list.FirstSelectedItem.Name);
            // The dropdown's solve asked for the model it selected.
            Assert.Contains("Requested model: llama3.2:3b", Text(planner, 16));
            Assert.Equal("2 local models", planner.Message);

            // Choosing item 0 and solving switches the planner to the first model.
            list.SelectItem(0);
            host.Solve();
            Assert.Equal("qwen3:8b\n3 floors", planner.Message);
            // A second click refreshes the existing list in place: same source, same object count,
            // selection kept.
            int objects = host.Document.Objects.Count;
            Assert.True(host.Document.ClickMenuItem(planner, MenuItem, TimeSpan.FromSeconds(20)));
            Assert.Same(list, planner.Params.Input[2].Sources.Single());
            Assert.Equal(objects, host.Document.Objects.Count);
            Assert.Equal("qwen3:8b", list.FirstSelectedItem.Name);

            var other = Planner(Host.List(Descriptions), run: false);
            // A plain parameter already feeding Model must not be replaced by a dropdown.
            var typed = new GH_Param();
            typed.SetPersistentData("qwen3:8b");
            other.Params.Input[2].AddSource(typed);
            host.Solve();
            // Captures console output, where the command-line message is written, and restores it
            // even if the click's assertion fails.
            var console = Console.Out;
            var written = new StringWriter();
            Console.SetOut(written);
            try { Assert.True(host.Document.ClickMenuItem(other, MenuItem, TimeSpan.FromSeconds(20))); }
            finally { Console.SetOut(console); }
            Assert.Contains("The Model input already has a source.", written.ToString());
            Assert.Same(typed, other.Params.Input[2].Sources.Single());
            // The refusal also shows on the planner's message.
            Assert.Equal("Selector failed", other.Message);
        }
    }
}
