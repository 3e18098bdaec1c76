// Stand-in for Grasshopper's document and the host's part of it: Grasshopper does not run here.
// It holds the placed objects, runs one solution in wiring order, and plays a person's right-click
// on a menu item while pumping Windows Forms messages as Rhino's UI thread does.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace Grasshopper.Kernel
{
    public class GH_Document
    {
        readonly List<GH_DocumentObject> objects = new List<GH_DocumentObject>();

        public IReadOnlyList<GH_DocumentObject> Objects => objects;

        public bool AddObject(GH_DocumentObject docObject, bool update, int index = -1)
        {
            objects.Insert(index < 0 || index > objects.Count ? objects.Count : index, docObject);
            docObject.Document = this;
            return true;
        }

        /// <summary>Solves every object once, each after the objects its inputs are wired to.</summary>
        public void NewSolution(bool expireAllObjects)
        {
            var solved = new HashSet<GH_DocumentObject>();
            foreach (var docObject in objects.ToList()) Solve(docObject, solved);
        }

        static void Solve(GH_DocumentObject docObject, HashSet<GH_DocumentObject> solved)
        {
            if (!solved.Add(docObject)) return;
            var inputs = docObject is GH_Component component ? component.Params.Input : new List<IGH_Param> { (IGH_Param)docObject };
            foreach (GH_Param source in inputs.SelectMany(input => input.Sources))
                Solve((GH_DocumentObject)source.Owner ?? source, solved);
            docObject.ComputeData();
        }

        /// <summary>
        /// Fills the object's right-click menu, clicks the item with this text and pumps messages
        /// until its handler, asynchronous ones included, has finished. False when there is no such
        /// item or the handler is still running after the timeout.
        /// </summary>
        public bool ClickMenuItem(GH_DocumentObject docObject, string text, TimeSpan timeout)
        {
            var previous = SynchronizationContext.Current;
            using (var context = new UiContext())
            using (var menu = new ContextMenuStrip())
            {
                SynchronizationContext.SetSynchronizationContext(context);
                try
                {
                    docObject.AppendMenuItems(menu);
                    var item = menu.Items.OfType<ToolStripMenuItem>().FirstOrDefault(candidate => candidate.Text == text);
                    if (item == null) return false;
                    item.PerformClick();
                    var deadline = DateTime.UtcNow + timeout;
                    while (context.Pending > 0 && DateTime.UtcNow < deadline)
                    {
                        Application.DoEvents();
                        Thread.Sleep(5);
                    }
                    return context.Pending == 0;
                }
                finally
                {
                    SynchronizationContext.SetSynchronizationContext(previous);
                }
            }
        }

        /// <summary>
        /// Posts through Windows Forms' context and counts the asynchronous handlers still running.
        /// </summary>
        sealed class UiContext : SynchronizationContext, IDisposable
        {
            readonly WindowsFormsSynchronizationContext forms = new WindowsFormsSynchronizationContext();
            int pending;

            public int Pending => Volatile.Read(ref pending);
            public override void Post(SendOrPostCallback callback, object state) => forms.Post(callback, state);
            public override void Send(SendOrPostCallback callback, object state) => forms.Send(callback, state);
            public override SynchronizationContext CreateCopy() => this;
            public override void OperationStarted() => Interlocked.Increment(ref pending);
            public override void OperationCompleted() => Interlocked.Decrement(ref pending);
            public void Dispose() => forms.Dispose();
        }
    }
}
