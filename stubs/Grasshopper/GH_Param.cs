// Stand-in for Grasshopper's kernel: Grasshopper does not run here. Parameters hold the values a
// host sets (persistent data) or collect their sources' values; a value list hands on the value of
// its selected item.
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace Grasshopper.Kernel
{
    public interface IGH_Param
    {
        string Name { get; }
        string NickName { get; }
        bool Optional { get; set; }
        IList<IGH_Param> Sources { get; }
        IGH_Attributes Attributes { get; }
        List<object> VolatileData { get; }
        void AddSource(IGH_Param source);
    }

    public class GH_Param : GH_DocumentObject, IGH_Param
    {
        internal GH_Component Owner;

        public GH_ParamAccess Access { get; set; }
        public bool Optional { get; set; }
        public IList<IGH_Param> Sources { get; } = new List<IGH_Param>();
        public List<object> PersistentData { get; } = new List<object>();
        public List<object> VolatileData { get; } = new List<object>();

        public void AddSource(IGH_Param source)
        {
            if (!Sources.Contains(source)) Sources.Add(source);
        }

        public void SetPersistentData(params object[] values)
        {
            PersistentData.Clear();
            PersistentData.AddRange(values);
        }

        public override GH_Document OnPingDocument() => Owner?.OnPingDocument() ?? base.OnPingDocument();

        /// <summary>Wired sources' values, in source order; without sources the persistent data.</summary>
        internal override void ComputeData()
        {
            var values = Sources.Count > 0 ? Sources.SelectMany(source => source.VolatileData).ToList() : PersistentData.ToList();
            VolatileData.Clear();
            VolatileData.AddRange(values);
        }
    }
}

namespace Grasshopper.Kernel.Parameters
{
    public class Param_TextDot : GH_Param { }
}

namespace Grasshopper.Kernel.Types
{
    /// <summary>Wraps any value as generic data; parameters hand on the wrapped value.</summary>
    public class GH_ObjectWrapper
    {
        public GH_ObjectWrapper(object value) { Value = value; }

        public object Value { get; set; }
    }
}

namespace Grasshopper.Kernel.Special
{
    public enum GH_ValueListMode { CheckList, DropDown, Sequence, Cycle }

    public class GH_ValueListItem
    {
        public GH_ValueListItem(string name, string expression) { Name = name; Expression = expression; }

        public string Name { get; set; }
        public string Expression { get; set; }
        public bool Selected { get; set; }

        /// <summary>The text of a quoted string expression, a number, or else the expression itself.</summary>
        public object Value
        {
            get
            {
                string text = Expression?.Trim() ?? string.Empty;
                if (text.Length >= 2 && text[0] == '"' && text[text.Length - 1] == '"')
                    return Regex.Unescape(text.Substring(1, text.Length - 2));
                return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double number) ? (object)number : text;
            }
        }
    }

    public class GH_ValueList : GH_Param
    {
        public GH_ValueListMode ListMode { get; set; }
        public List<GH_ValueListItem> ListItems { get; } = new List<GH_ValueListItem>();
        public GH_ValueListItem FirstSelectedItem => ListItems.FirstOrDefault(item => item.Selected);

        public void SelectItem(int index)
        {
            for (int i = 0; i < ListItems.Count; i++)
                ListItems[i].Selected = i == index;
        }

        internal override void ComputeData()
        {
            VolatileData.Clear();
            VolatileData.AddRange(ListItems.Where(item => item.Selected).Select(item => item.Value));
        }
    }
}
