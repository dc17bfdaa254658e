/*
 * Provides two commands that work as a pair through a named layer state. AMLGISO lets IsoVpiOffFrz
 * prompt for entities. It then saves the current layer settings under
 * IsoVpiOffFrz.ISOLayerStateName, together with the layout and viewport handles, and isolates the
 * layers. AMLGUNISO reads those handles back, switches to the saved layout, restores the saved
 * state in the saved viewport, deletes the state and regenerates the affected layers. It can only
 * succeed after an AMLGISO has saved a state.
 */
using System;
using System.Collections;
using System.Globalization;

using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Internal;
using Autodesk.AutoCAD.Runtime;
using Exception = System.Exception;
using Autodesk.AutoCAD.ApplicationServices.Core;

namespace Autodesk.AutoCADM.MgdCommands
{
    public class CoreCommands
    {
        /// <summary>
        // Isolates the layer of the selected entities
        // The above entities and all the layers except the isolated layer and the layers for above entities, if any
        // are turned off (state driven off is false)
        /// </summary>
        [CommandMethod("LayerGroupToolsCommands", "AMLGISO", "AMLGISO", CommandFlags.UsePickSet, "AMLGISO")]
        public static void AMLGISO()
        {
            IsoVpiOffFrz isoCommand = new IsoVpiOffFrz(LayerGroupCommand.AMLGISO);
            bool result = isoCommand.ISOSelectEntity();
            // The state is saved only when selection succeeded and before any layer is changed, so
            // AMLGUNISO restores the settings that were in force before isolation.
            if (result)
            {
                isoCommand.SaveLayerState();
                isoCommand.IsolateLayer();
            }
        }

        /// <summary>
        // Restores the layer states according to the state saved by the last ISO
        /// </summary>
        [CommandMethod("LayerGroupToolsCommands", "AMLGUNISO", "AMLGUNISO", CommandFlags.Modal, "AMLGUNISO")]
        public static void AMLGUNISO()
        {
            bool success = false;
            Autodesk.AutoCAD.ApplicationServices.Document acadDoc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            Editor ed = acadDoc.Editor;
            Database acCurDb = acadDoc.Database;
            TransactionManager tm = acCurDb.TransactionManager;

            // Any exception inside this transaction is swallowed. In that case the transaction is
            // disposed without a commit, success stays false and the failure message is shown.
            using (Transaction myT = tm.StartTransaction())
            {
                try
                {

                    // Without a saved state nothing is restored, success stays false and the
                    // failure message is printed.
                    if (acCurDb.LayerStateManager.HasLayerState(IsoVpiOffFrz.ISOLayerStateName))
                    {
                        ObjectId laystDict = acCurDb.LayerStateManager.LayerStatesDictionaryId(false);
                        DBDictionary LayerDict = myT.GetObject(laystDict, OpenMode.ForWrite) as DBDictionary;

                        // Entry 0 holds the application name, entry 1 the layout handle, and entry
                        // 2 the viewport handle or "0", as written by IsoVpiOffFrz.SaveLayerState.
                        TypedValue[] typedValues = LayerDict.GetXDataForApplication(IsoVpiOffFrz.RegAppName).AsArray();

                        // Since the handles are stored in hex format, it is appropriate to use Int64
                        Handle handle = new Handle(long.Parse((string)typedValues[1].Value, NumberStyles.HexNumber));
                        ObjectId layoutId = acCurDb.GetObjectId(false, handle, 0);
                        ObjectId vportId = ObjectId.Null;

                        // "0" means no current viewport was recorded when the state was saved, so
                        // vportId stays null for the restore.
                        if ((string)typedValues[2].Value != "0")
                        {
                            handle = new Handle(long.Parse((string)typedValues[2].Value, NumberStyles.HexNumber));
                            vportId = acCurDb.GetObjectId(false, handle, 0);
                        }
                        // Replacing the XData with only the application name entry discards the
                        // stored handles once they have been read.
                        LayerDict.XData = new ResultBuffer(
                            new TypedValue(1001, IsoVpiOffFrz.RegAppName));

                        Layout layout = myT.GetObject(layoutId, OpenMode.ForRead) as Layout;

                        short bMode = (short)Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("BLOCKEDITOR");

                        // While the block editor is active the layout is not switched, so the
                        // command fails unless the saved layout is already current.
                        if (bMode != 0)
                        {
                            if (LayoutManager.Current.CurrentLayout != layout.LayoutName)
                            {
                                throw new Exception("Unable to switch layout");
                            }
                        }
                        else
                        {
                            LayoutManager.Current.CurrentLayout = layout.LayoutName;
                        }

                        LayerTable lt = (LayerTable)myT.GetObject(acCurDb.LayerTableId, OpenMode.ForRead, false);

                        ArrayList idList = new ArrayList();
                        // The ids of layers named in the saved state are collected before the
                        // restore so they can be regenerated afterwards; names with no matching
                        // layer table record are simply not collected.
                        ArrayList layerNameList = acCurDb.LayerStateManager.GetLayerStateLayers(IsoVpiOffFrz.ISOLayerStateName, false);
                        foreach (ObjectId layerId in lt)
                        {
                            LayerTableRecord ltr = myT.GetObject(layerId, OpenMode.ForRead) as LayerTableRecord;
                            if (layerNameList.Contains(ltr.Name))
                            {
                                idList.Add(layerId);
                            }
                        }

                        // The same masks used when saving are restored into the recorded viewport.
                        // The state is then deleted, so a second AMLGUNISO without a new AMLGISO
                        // reports failure.
                        acCurDb.LayerStateManager.RestoreLayerState(IsoVpiOffFrz.ISOLayerStateName, vportId, 0,
                            LayerStateMasks.On | LayerStateMasks.Frozen | LayerStateMasks.Locked | LayerStateMasks.NewViewport | LayerStateMasks.CurrentViewport);
                        acCurDb.LayerStateManager.DeleteLayerState(IsoVpiOffFrz.ISOLayerStateName);

                        myT.Commit();
                        success = true;

                        // Regeneration runs only after the commit, so it works on the restored
                        // layer settings.
                        if (idList.Count > 0)
                        {
                            CoreLayerUtilities.RegenLayers((ObjectId[])idList.ToArray(typeof(ObjectId)), CoreLayerUtilities.RegenPending);
                        }

                        idList.Clear();
                    }
                }
                catch
                {
                }
            }

            if (success)
            {
                ed.WriteMessage(LocalResources.GetString("IDS_UNISO_SUCCESS"));
            }
            else
            {
                ed.WriteMessage(LocalResources.GetString("IDS_UNISO_FAILURE"));
            }
        }
    }
}
