// Stand-in for Grasshopper's kernel: Grasshopper does not run here. Document objects, their
// attributes, the right-click menu helpers and the plug-in's assembly information, with only the
// members the ReDOs plug-in and a host call.
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Grasshopper.Kernel
{
    /// <summary>
    /// Objects create their attributes when constructed and find their document through the
    /// Document field that GH_Document.AddObject sets. ExpireSolution(true) solves that document
    /// again, and the menu helpers add a separator or a clickable item to a ToolStrip and return
    /// it.
    /// </summary>
    public enum GH_ParamAccess { item, list, tree }

    public enum GH_RuntimeMessageLevel { Blank, Remark, Warning, Error }

    public abstract class GH_AssemblyInfo
    {
        public virtual string Name => null;
        public virtual Bitmap Icon => null;
        public virtual string Description => null;
        public virtual Guid Id => Guid.Empty;
        public virtual string AuthorName => null;
        public virtual string AuthorContact => null;
        public virtual string AssemblyVersion => null;
    }

    public interface IGH_Attributes
    {
        PointF Pivot { get; set; }
    }

    public class GH_Attributes : IGH_Attributes
    {
        public PointF Pivot { get; set; }
    }

    public abstract class GH_DocumentObject
    {
        internal GH_Document Document;

        protected GH_DocumentObject() { CreateAttributes(); }

        public string Name { get; set; }
        public string NickName { get; set; }
        public string Description { get; set; }
        public string Category { get; set; }
        public string SubCategory { get; set; }
        public IGH_Attributes Attributes { get; set; }
        protected virtual Bitmap Icon => null;
        public Bitmap Icon_24x24 => Icon;

        public virtual void CreateAttributes() { Attributes = new GH_Attributes(); }

        public virtual GH_Document OnPingDocument() => Document;

        /// <summary>With recompute the document solves again at once.</summary>
        public void ExpireSolution(bool recompute)
        {
            if (recompute) OnPingDocument()?.NewSolution(false);
        }

        /// <summary>A stand-in host keeps no undo history.</summary>
        public void RecordUndoEvent(string undoName) { }

        public virtual bool AppendMenuItems(ToolStripDropDown menu) => false;

        public static ToolStripSeparator Menu_AppendSeparator(ToolStrip menu)
        {
            var separator = new ToolStripSeparator();
            menu.Items.Add(separator);
            return separator;
        }

        public static ToolStripMenuItem Menu_AppendItem(ToolStrip menu, string text, EventHandler click)
        {
            var item = new ToolStripMenuItem(text, null, click);
            menu.Items.Add(item);
            return item;
        }

        internal abstract void ComputeData();
    }
}
