/*
 * Tests run the isolate and unisolate commands against the console-based stubs. Run swaps standard
 * input and output so each prompt's Ask reads the next scripted answer and everything written is
 * captured. Once the answers run out, ReadLine returns null and the prompt ends with Cancel. The
 * constructor builds a fresh drawing and caches its layer records, so assertions can read layer
 * flags directly after a command runs. The constructor and Dispose both delete the stored setting
 * key, so no test sees another test's setting.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCADM.Interop.ManagedWrapper;
using Autodesk.AutoCADM.MgdCommands;
using Microsoft.Win32;
using Xunit;

// The tests share the console and the stored setting.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Autodesk.AutoCADM.Tests
{
    /// <summary>
    /// Runs the commands as the host does, on a fresh drawing, with the user's answers on
    /// standard input, and no stored setting before or after. Selecting the Doors entity keeps
    /// Doors and its group's Windows.
    /// </summary>
    public class IsolationTests : IDisposable
    {
        private const string SettingKey = @"Software\AMLayergroupTools";
        private static readonly string[] Kept = { "Doors", "Windows" };
        private static readonly string[] Others = { "0", "Walls", "Dims" };

        private readonly Database m_db = new Database();
        private readonly Dictionary<string, LayerTableRecord> m_layers = new Dictionary<string, LayerTableRecord>();
        private readonly string m_door;

        public IsolationTests()
        {
            // Clears any setting left from an earlier run before the drawing is built; with false,
            // DeleteSubKeyTree does not throw when the key is absent.
            Dispose();
            foreach (string layer in new[] { "Walls", "Doors", "Windows", "Dims" })
            {
                m_db.AddLayer(layer);
            }
            // Must come before AddLayerGroup, because LayerGroupUtil stores groups on
            // Application.ActiveDatabase.
            Application.DocumentManager.MdiActiveDocument = new Document(m_db);
            Application.SetSystemVariable("CLAYER", "Dims");
            LayerGroupUtil.AddLayerGroup("Openings", "Doors", "Windows");
            // The selection prompt parses each typed word as a hexadecimal handle and accepts it
            // only if it resolves to an Entity, so this string is what a test types to pick the
            // door.
            m_door = m_db.AddEntity("Doors").Handle.ToString();
            using (Transaction tr = m_db.TransactionManager.StartTransaction())
            {
                foreach (ObjectId id in (LayerTable)tr.GetObject(m_db.LayerTableId, OpenMode.ForRead))
                {
                    LayerTableRecord ltr = (LayerTableRecord)tr.GetObject(id, OpenMode.ForRead);
                    m_layers[ltr.Name] = ltr;
                }
            }
        }

        [Fact]
        public void OffTurnsTheOtherLayersOffAndMovesTheCurrentLayer()
        {
            // The answers are the Settings keyword, then two Off answers to the settings prompts.
            // Next, xyz is neither a keyword nor a handle, so it goes to UnknownInput and the
            // selection prompt asks again. Finally the door handle completes the selection.
            string output = Run(CoreCommands.AMLGISO, "Settings\nOff\nOff\nxyz\n" + m_door + "\n");

            // GetSelection appends the visible keywords in brackets and Ask appends a colon and
            // space, so the command's message must end in "isolate".
            Assert.Contains("isolate [Settings]: ", output);
            // UnknownInput prints this default message unless a handler sets an empty one, so this
            // passes only if the command clears it.
            Assert.DoesNotContain("*Invalid selection*", output);
            Assert.All(Others, name => Assert.True(m_layers[name].IsOff));
            Assert.All(Kept, name => Assert.False(m_layers[name].IsOff));
            // CLAYER was Dims, one of the isolated layers, so the current layer has to move to a
            // kept one.
            Assert.Equal("Doors", Application.GetSystemVariable("CLAYER"));
            Assert.Contains("2 layers have been isolated. Layer Doors is current.", output);

            // Empty input means any prompt would cancel, so this only passes if unisolate asks
            // nothing.
            Run(CoreCommands.AMLGUNISO, "");
            Assert.All(m_layers.Values, ltr => Assert.False(ltr.IsOff));
        }

        [Fact]
        public void LockLocksTheOtherLayersWithTheFadeAndKeepsTheSetting()
        {
            string output = Run(CoreCommands.AMLGISO, "Settings\nLock\n30\n" + m_door + "\n");

            Assert.Equal((short)30, Application.GetSystemVariable("LAYLOCKFADECTL"));
            Assert.All(Others, name => Assert.True(m_layers[name].IsLocked));
            Assert.All(Kept, name => Assert.False(m_layers[name].IsLocked || m_layers[name].IsOff));
            Assert.Contains("Regenerated layers: 0, Walls, Dims", output);
            // Resets this static state so the second run starts over. With no input, that run
            // stops at its first prompt, and its output must still show the Lock setting and fade
            // of 30 kept from the first run.
            LayergroupToolsUtils.m_nISOVpState = 0;
            Assert.Contains("Current setting: Lock and fade, Fade = 30", Run(CoreCommands.AMLGISO, ""));

            Run(CoreCommands.AMLGUNISO, "");
            Assert.All(m_layers.Values, ltr => Assert.False(ltr.IsLocked));
        }

        [Fact]
        public void VpfreezeFreezesTheOtherLayersInTheActiveViewportOnly()
        {
            Viewport vport = IsolateInViewport(out string output);

            Assert.Contains("2 layers have been isolated in the current viewport.", output);
            Assert.All(Others, name => Assert.True(vport.IsLayerFrozenInViewport(m_layers[name].ObjectId)));
            Assert.All(Kept, name => Assert.False(vport.IsLayerFrozenInViewport(m_layers[name].ObjectId)));
            Assert.All(m_layers.Values, ltr => Assert.False(ltr.IsOff || ltr.IsFrozen || ltr.IsLocked));
        }

        [Fact]
        public void UnisoRestoresTheViewportAndItsLayoutOnlyWhereItCanSwitchLayout()
        {
            Viewport vport = IsolateInViewport(out string output);
            // Leaves the layout, so restoring the viewport needs a switch back to Layout1.
            Application.SetSystemVariable("CTAB", "Model");

            // In the block editor the layout cannot be switched: nothing is restored or lost.
            Application.SetSystemVariable("BLOCKEDITOR", 1);
            Assert.Contains("No layers were restored", Run(CoreCommands.AMLGUNISO, ""));
            Assert.True(vport.IsLayerFrozenInViewport(m_layers["Walls"].ObjectId));

            Application.SetSystemVariable("BLOCKEDITOR", 0);
            Assert.Contains("have been restored", Run(CoreCommands.AMLGUNISO, ""));
            Assert.Equal("Layout1", Application.GetSystemVariable("CTAB"));
            Assert.All(m_layers.Values, ltr => Assert.False(vport.IsLayerFrozenInViewport(ltr.ObjectId)));

            // A second unisolate finds nothing left to restore.
            Assert.Contains("No layers were restored", Run(CoreCommands.AMLGUNISO, ""));
        }

        /// <summary>
        /// With answer 1001, the style drops to 2dWireframe and the fade prompt takes 40. With
        /// answer 1002, the style stays Realistic, no fade prompt appears, and the fade ends at 50.
        /// </summary>
        [Theory]
        [InlineData(1001, "40\n", "2dWireframe", 40)]
        [InlineData(1002, "", "Realistic", 50)]
        public void LockInA3dStyleAsksTheTaskDialog(int answer, string fade, string style, short fadeAfter)
        {
            Application.SetSystemVariable("VSCURRENT", "Realistic");
            // Replaces the task dialog with a fixed button answer.
            IsoVpiOffFrz.TaskDialogCallback = () => answer;

            string output = Run(CoreCommands.AMLGISO, "Settings\nLock\n" + fade + m_door + "\n");

            Assert.Equal(answer == 1001, output.Contains("Enter fade value"));
            Assert.Equal(style, Application.GetSystemVariable("VSCURRENT"));
            Assert.Equal(fadeAfter, Application.GetSystemVariable("LAYLOCKFADECTL"));
            Assert.True(m_layers["Walls"].IsLocked);
        }

        /// <summary>
        /// Empty input ends the first prompt with Cancel; a lone Enter ends the selection with
        /// Error. Neither may save the isolation layer state.
        /// </summary>
        [Theory]
        [InlineData("")]
        [InlineData("\n")]
        public void AnUnfinishedSelectionSavesAndChangesNothing(string input)
        {
            Run(CoreCommands.AMLGISO, input);

            Assert.False(m_db.LayerStateManager.HasLayerState(IsoVpiOffFrz.ISOLayerStateName));
            Assert.All(m_layers.Values, ltr => Assert.False(ltr.IsOff || ltr.IsLocked));
        }

        public void Dispose()
        {
            Registry.CurrentUser.DeleteSubKeyTree(SettingKey, false);
        }

        private Viewport IsolateInViewport(out string output)
        {
            Application.SetSystemVariable("CTAB", "Layout1");
            // CurrentViewportObjectId finds the floating viewport whose number equals CVPORT on
            // the current layout.
            Application.SetSystemVariable("CVPORT", 2);
            output = Run(CoreCommands.AMLGISO, "Settings\nOff\nVpfreeze\n" + m_door + "\n");
            using (Transaction tr = m_db.TransactionManager.StartTransaction())
            {
                return (Viewport)tr.GetObject(Application.DocumentManager.MdiActiveDocument.Editor.CurrentViewportObjectId, OpenMode.ForRead);
            }
        }

        /// <summary>
        /// The finally block puts the original reader and writer back even if the command throws,
        /// so later tests and the runner keep a normal console.
        /// </summary>
        private static string Run(Action command, string input)
        {
            TextReader stdin = Console.In;
            TextWriter stdout = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetIn(new StringReader(input));
            Console.SetOut(output);
            try
            {
                command();
            }
            finally
            {
                Console.SetIn(stdin);
                Console.SetOut(stdout);
            }
            return output.ToString();
        }
    }
}
