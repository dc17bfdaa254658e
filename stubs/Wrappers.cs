// Stand-in for the CAD host (not the host itself): the display's layer regeneration and the host's
// layer-group and visual-style wrappers.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;

namespace Autodesk.AutoCAD.Internal
{
    /// <summary>
    /// Layer helpers of the host.
    /// </summary>
    public static class CoreLayerUtilities
    {
        /// <summary>
        /// The flag that asks for the regeneration to be done.
        /// </summary>
        public static int RegenPending
        {
            get { return 1; }
        }

        /// <summary>
        /// Stands in for the display: prints which layers it regenerated.
        /// </summary>
        public static void RegenLayers(ObjectId[] layerIds, int regenPending)
        {
            RegenLayers(layerIds, regenPending, 0);
        }

        /// <summary>
        /// Stands in for the display: prints which layers it regenerated.
        /// </summary>
        public static void RegenLayers(ObjectId[] layerIds, int regenPending, int regenRequired)
        {
            Console.Write("\nRegenerated layers: " + string.Join(", ", layerIds.Select(id => ((LayerTableRecord)id.m_object).Name)));
        }
    }
}

namespace Autodesk.AutoCADM.Interop.ManagedWrapper
{
    /// <summary>
    /// The layer groups of the active drawing.
    /// </summary>
    public static class LayerGroupUtil
    {
        private static Dictionary<string, string[]> Groups
        {
            get { return Application.ActiveDatabase.m_layerGroups; }
        }

        /// <summary>
        /// Defines a layer group of the active drawing.
        /// </summary>
        public static void AddLayerGroup(string groupName, params string[] layerNames)
        {
            Groups[groupName] = layerNames;
        }

        /// <summary>
        /// Every layer of every layer group that holds the layer (names compared in any case).
        /// </summary>
        public static List<string> GetLayersInLayerGroupOfSelectedLayer(string layerName)
        {
            return Groups.Values.Where(group => group.Contains(layerName, StringComparer.OrdinalIgnoreCase)).SelectMany(group => group).ToList();
        }
    }

    /// <summary>
    /// The visual style of the current viewport (VSCURRENT).
    /// </summary>
    public static class EditorVisualStyle
    {
        private const string Style2d = "2dWireframe";

        /// <summary>
        /// Whether the style is a 3D one: any but 2dWireframe.
        /// </summary>
        public static bool IsVS3dType
        {
            get { return !string.Equals((string)Application.GetSystemVariable("VSCURRENT"), Style2d, StringComparison.OrdinalIgnoreCase); }
        }

        /// <summary>
        /// Switches the current viewport to the 2D style.
        /// </summary>
        public static void setCvpVS2d()
        {
            Application.SetSystemVariable("VSCURRENT", Style2d);
        }
    }
}
