// The start: does the CAD host's part for the plug-in, on the stand-in host in stubs/. It opens a
// sample drawing, registers the plug-in's commands and runs what is typed at the Command: prompt.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCADM.Interop.ManagedWrapper;
using Autodesk.AutoCADM.MgdCommands;

namespace Autodesk.AutoCADM.Example
{
    /// <summary>
    /// Runs the plug-in's commands on a sample drawing, as the host does.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Reads commands until the end of input.
        /// </summary>
        public static void Main()
        {
            Database db = new Database();
            foreach (string layer in new[] { "Walls", "Doors", "Windows", "Furniture", "Dims" })
            {
                db.AddLayer(layer);
            }
            // Set the active document before any system variable call, because those calls read
            // the active document's drawing.
            Application.DocumentManager.MdiActiveDocument = new Document(db);
            // CLAYER is matched against layer names without regard to case, and "Dims" exists
            // because the loop above added it.
            Application.SetSystemVariable("CLAYER", "Dims");
            LayerGroupUtil.AddLayerGroup("Openings", "Doors", "Windows");
            IsoVpiOffFrz.TaskDialogCallback = AskVisualStyle;

            Console.WriteLine("Entities of the sample drawing (type handles to select them):");
            // "Walls" is listed twice, so that layer gets two entities and seven entities are made
            // in all.
            foreach (string layer in new[] { "0", "Walls", "Walls", "Doors", "Windows", "Furniture", "Dims" })
            {
                // Handles print in hex, left-aligned in four columns, so a handle of 28 shows as
                // "1C".
                Console.WriteLine("  {0,-4} on {1}", db.AddEntity(layer).Handle, layer);
            }

            // Every public static method in the plug-in's assembly that has a CommandMethod
            // attribute is keyed by its global name, ignoring case; two methods with the same
            // global name would make ToDictionary throw.
            Dictionary<string, MethodInfo> commands = typeof(CoreCommands).Assembly.GetTypes()
                .SelectMany(type => type.GetMethods(BindingFlags.Public | BindingFlags.Static))
                .Where(method => method.GetCustomAttribute<CommandMethodAttribute>() != null)
                .ToDictionary(method => method.GetCustomAttribute<CommandMethodAttribute>().GlobalName, StringComparer.OrdinalIgnoreCase);
            PrintLayers(db);
            string name;
            // Ask returns null only at the end of input, which ends the loop; an empty line
            // matches no command and fails the length check below, so it does nothing.
            while ((name = Ask("Command")) != null)
            {
                try
                {
                    MethodInfo command;
                    if (commands.TryGetValue(name, out command))
                    {
                        // Commands are static and take no parameters, so both the target and the
                        // arguments are null.
                        command.Invoke(null, null);
                    }
                    else if (name.Length > 0)
                    {
                        // Any other name is treated as a system variable; an unknown name throws
                        // here and is reported by the catch below.
                        string value = Ask("Enter new value for " + name.ToUpperInvariant() + " <" + Application.GetSystemVariable(name) + ">");
                        // An empty answer keeps the current value, as pressing Enter does.
                        if (!string.IsNullOrEmpty(value))
                        {
                            Application.SetSystemVariable(name, value);
                        }
                    }
                }
                catch (System.Exception e)
                {
                    // Invoke wraps a command's exception in a TargetInvocationException, so the
                    // inner message is the one shown.
                    Console.Write("\n" + (e.InnerException ?? e).Message);
                }
                PrintLayers(db);
            }
            Console.WriteLine();
        }

        // The host's task dialog, asked at the command line
        private static int AskVisualStyle()
        {
            string answer = Ask("Locked layers are not faded in a 3D visual style. Switch the current viewport to 2D Wireframe? [Yes/No] <Yes>");
            // An answer starting with N, in any case, gives 1002; Yes, Enter or the end of input
            // gives 1001.
            return answer != null && answer.StartsWith("N", StringComparison.OrdinalIgnoreCase) ? 1002 : 1001;
        }

        private static string Ask(string message)
        {
            Console.Write("\n" + message + ": ");
            string line = Console.ReadLine();
            // Trimming lets " amlgiso " still match its command name.
            return line == null ? null : line.Trim();
        }

        private static void PrintLayers(Database db)
        {
            Console.Write("\n\nLayout {0}, CVPORT {1}\n{2,-10} {3,-4} {4,-7} {5}\n", Application.GetSystemVariable("CTAB"), Application.GetSystemVariable("CVPORT"), "Layer", "On", "Locked", "VP frozen");
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                ObjectId vportId = Application.DocumentManager.MdiActiveDocument.Editor.CurrentViewportObjectId;
                // A Null viewport id is not opened, so every layer then shows "no" under VP
                // frozen.
                Viewport vport = vportId == ObjectId.Null ? null : (Viewport)tr.GetObject(vportId, OpenMode.ForRead);
                foreach (ObjectId layerId in (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead))
                {
                    LayerTableRecord ltr = (LayerTableRecord)tr.GetObject(layerId, OpenMode.ForRead);
                    Console.WriteLine("{0,-10} {1,-4} {2,-7} {3,-9} {4}", ltr.Name, ltr.IsOff ? "off" : "on", ltr.IsLocked ? "yes" : "no",
                        vport != null && vport.IsLayerFrozenInViewport(layerId) ? "yes" : "no", layerId == db.Clayer ? "current" : "");
                }
                // Nothing was opened for write, so Commit only ends the transaction.
                tr.Commit();
            }
        }
    }
}
