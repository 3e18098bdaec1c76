// Stand-in for Grasshopper's kernel: Grasshopper does not run here. A component registers its
// parameters when it is made and solves once per solution; a task-capable component solves as
// Grasshopper does with parallel solving on: a pre-solve pass that queues tasks, then an output
// pass that takes their results in order.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;

namespace Grasshopper.Kernel
{
    public interface IGH_DataAccess
    {
        bool GetData<T>(int index, ref T destination);
        bool GetDataList<T>(int index, List<T> list);
        bool SetData(int index, object data);
        bool SetDataList(int index, IEnumerable data);
    }

    public sealed class GH_ComponentParamServer
    {
        public List<IGH_Param> Input { get; } = new List<IGH_Param>();
        public List<IGH_Param> Output { get; } = new List<IGH_Param>();
    }

    public abstract class GH_ParamManager
    {
        readonly GH_Component owner;
        readonly List<IGH_Param> parameters;

        internal GH_ParamManager(GH_Component owner, List<IGH_Param> parameters) { this.owner = owner; this.parameters = parameters; }

        public IGH_Param this[int index] => parameters[index];

        public int AddParameter(IGH_Param parameter, string name, string nickname, string description, GH_ParamAccess access)
        {
            var param = (GH_Param)parameter;
            param.Name = name;
            param.NickName = nickname;
            param.Description = description;
            param.Access = access;
            param.Owner = owner;
            parameters.Add(param);
            return parameters.Count - 1;
        }

        int Add(string name, string nickname, string description, GH_ParamAccess access, object defaultValue)
        {
            int index = AddParameter(new GH_Param(), name, nickname, description, access);
            if (defaultValue != null) ((GH_Param)parameters[index]).SetPersistentData(defaultValue);
            return index;
        }

        public int AddGenericParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(name, nickname, description, access, null);
        public int AddIntegerParameter(string name, string nickname, string description, GH_ParamAccess access, int? @default = null) => Add(name, nickname, description, access, @default);
        public int AddNumberParameter(string name, string nickname, string description, GH_ParamAccess access, double? @default = null) => Add(name, nickname, description, access, @default);
        public int AddPlaneParameter(string name, string nickname, string description, GH_ParamAccess access, Plane? @default = null) => Add(name, nickname, description, access, @default);
        public int AddCurveParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(name, nickname, description, access, null);
        public int AddBrepParameter(string name, string nickname, string description, GH_ParamAccess access = GH_ParamAccess.item) => Add(name, nickname, description, access, null);
        public int AddTextParameter(string name, string nickname, string description, GH_ParamAccess access, string @default = null) => Add(name, nickname, description, access, @default);
        public int AddBooleanParameter(string name, string nickname, string description, GH_ParamAccess access, bool? @default = null) => Add(name, nickname, description, access, @default);
    }

    public sealed class GH_InputParamManager : GH_ParamManager
    {
        internal GH_InputParamManager(GH_Component owner) : base(owner, owner.Params.Input) { }
    }

    public sealed class GH_OutputParamManager : GH_ParamManager
    {
        internal GH_OutputParamManager(GH_Component owner) : base(owner, owner.Params.Output) { }
    }

    public abstract class GH_Component : GH_DocumentObject
    {
        readonly Dictionary<GH_RuntimeMessageLevel, List<string>> messages = new Dictionary<GH_RuntimeMessageLevel, List<string>>();

        protected GH_Component(string name, string nickname, string description, string category, string subCategory)
        {
            Name = name;
            NickName = nickname;
            Description = description;
            Category = category;
            SubCategory = subCategory;
            RegisterInputParams(new GH_InputParamManager(this));
            RegisterOutputParams(new GH_OutputParamManager(this));
        }

        public GH_ComponentParamServer Params { get; } = new GH_ComponentParamServer();
        public string Message { get; set; }
        public abstract Guid ComponentGuid { get; }

        protected abstract void RegisterInputParams(GH_InputParamManager pManager);
        protected abstract void RegisterOutputParams(GH_OutputParamManager pManager);
        protected abstract void SolveInstance(IGH_DataAccess DA);
        protected virtual void AppendAdditionalComponentMenuItems(ToolStripDropDown menu) { }

        /// <summary>
        /// Only the component's own items go in; Grasshopper also adds its standard items, such as
        /// Preview, Enabled and Bake, to this menu.
        /// </summary>
        public override bool AppendMenuItems(ToolStripDropDown menu)
        {
            AppendAdditionalComponentMenuItems(menu);
            return true;
        }

        public void AddRuntimeMessage(GH_RuntimeMessageLevel level, string text)
        {
            if (!messages.TryGetValue(level, out var list)) messages[level] = list = new List<string>();
            list.Add(text);
        }

        public IList<string> RuntimeMessages(GH_RuntimeMessageLevel level) =>
            messages.TryGetValue(level, out var list) ? list.ToList() : new List<string>();

        internal void ClearRuntimeMessages() => messages.Clear();

        /// <summary>
        /// Inputs collect their data and outputs are cleared; a required input without data stops
        /// the solve with a warning, as Grasshopper does.
        /// </summary>
        internal override void ComputeData()
        {
            foreach (GH_Param input in Params.Input) input.ComputeData();
            foreach (var output in Params.Output) output.VolatileData.Clear();
            ClearRuntimeMessages();
            var missing = Params.Input.FirstOrDefault(input => !input.Optional && input.VolatileData.Count == 0);
            if (missing != null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"Input parameter {missing.NickName} failed to collect data");
                return;
            }
            Solve();
        }

        internal virtual void Solve() => SolveInstance(new GH_DataAccess(this));
    }

    public abstract class GH_TaskCapableComponent<T> : GH_Component
    {
        readonly Queue<T> results = new Queue<T>();

        protected GH_TaskCapableComponent(string name, string nickname, string description, string category, string subCategory)
            : base(name, nickname, description, category, subCategory) { }

        protected List<Task<T>> TaskList { get; } = new List<Task<T>>();
        protected bool InPreSolve { get; private set; }
        protected CancellationToken CancelToken { get; private set; }

        /// <summary>The next queued task's result; false when the pre-solve pass queued none.</summary>
        protected bool GetSolveResults(IGH_DataAccess DA, out T result)
        {
            bool any = results.Count > 0;
            result = any ? results.Dequeue() : default;
            return any;
        }

        internal override void Solve()
        {
            using (var cancellation = new CancellationTokenSource())
            {
                // Nothing here ever cancels this token; in Grasshopper it is cancelled when a
                // running solution is aborted.
                CancelToken = cancellation.Token;
                TaskList.Clear();
                InPreSolve = true;
                base.Solve();
                foreach (var task in TaskList)
                {
                    try { task.Wait(); }
                    catch (AggregateException) { }
                    results.Enqueue(task.Status == TaskStatus.RanToCompletion ? task.Result : default);
                }
                TaskList.Clear();
                InPreSolve = false;
                ClearRuntimeMessages();
                base.Solve();
                results.Clear();
            }
        }
    }

    sealed class GH_DataAccess : IGH_DataAccess
    {
        readonly GH_Component component;

        internal GH_DataAccess(GH_Component component) { this.component = component; }

        public bool GetData<T>(int index, ref T destination)
        {
            var data = component.Params.Input[index].VolatileData;
            // Only the first value is read, and SolveInstance runs once per pass; Grasshopper
            // instead runs SolveInstance once for each item when an item-access input holds
            // several values.
            if (data.Count == 0 || !TryConvert(data[0], out T value)) return false;
            destination = value;
            return true;
        }

        /// <summary>Items that do not convert arrive as nulls (defaults), as Grasshopper hands them on.</summary>
        public bool GetDataList<T>(int index, List<T> list)
        {
            var data = component.Params.Input[index].VolatileData;
            foreach (var item in data)
                list.Add(TryConvert(item, out T value) ? value : default);
            return data.Count > 0;
        }

        public bool SetData(int index, object data) => SetDataList(index, new[] { data });

        public bool SetDataList(int index, IEnumerable data)
        {
            var output = component.Params.Output[index].VolatileData;
            output.Clear();
            if (data != null) output.AddRange(data.Cast<object>());
            return true;
        }

        /// <summary>Generic data is unwrapped; numbers, text and booleans convert into each other.</summary>
        static bool TryConvert<T>(object item, out T value)
        {
            if (item is GH_ObjectWrapper wrapper) item = wrapper.Value;
            value = default;
            if (item is T typed)
            {
                value = typed;
                return true;
            }
            if (!(item is IConvertible) || !typeof(IConvertible).IsAssignableFrom(typeof(T))) return false;
            try
            {
                value = (T)Convert.ChangeType(item, typeof(T), CultureInfo.InvariantCulture);
                return true;
            }
            catch (Exception exception) when (exception is FormatException || exception is InvalidCastException || exception is OverflowException)
            {
                return false;
            }
        }
    }
}
