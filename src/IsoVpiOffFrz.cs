/*
 * Runs the selection, settings prompts and layer changes behind the AMLGISO command.
 * ISOSelectEntity loads and prints the stored isolation mode, then collects a selection set while
 * a keyword lets the user change the mode through nested prompts. SaveLayerState records the
 * current layer settings plus layout and viewport handles for the undo command. IsolateLayer then
 * picks a strategy from the shared static LayergroupToolsUtils.m_nISOVpState (0 off, 1 viewport
 * freeze, 2 lock). Each strategy starts with createLayerList, which fills m_arrLayerOffList with
 * the layers not kept visible; IsolateLayer clears that list and the selection set afterwards, so
 * the calls must run in this order.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Internal;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCADM.Interop.ManagedWrapper;


namespace Autodesk.AutoCADM.MgdCommands
{
    /// <summary>
    /// This class isolates the layers of selected entities by turning the other layers off,
    /// locking them or freezing them in the current viewport.
    /// </summary>
    public class IsoVpiOffFrz
    {
        public struct UndoObject
        {
            public enum UndoType { OFF = 1, VPFREEZE };
            public ObjectId objId;
            public UndoType uType;
            public ArrayList viewportIds;
            public UndoObject(ObjectId id, UndoType ut, ArrayList vportIds)
            {
                objId = id;
                uType = ut;
                viewportIds = vportIds; // stores the viewport-id-related information
            }
        }

        /// <summary>
        /// Shared with CoreCommands.AMLGUNISO. Saving deletes any earlier state of this name, so
        /// only the latest isolation can be undone.
        /// </summary>
        public const string ISOLayerStateName = "_AMLGISO_STATE";
        /// <summary>
        /// Registered application under which the layout and viewport handles are stored as XData
        /// on the layer states dictionary.
        /// </summary>
        public const string RegAppName = "AMLayergroupTools";

        // member variable to store the selected set
        private SelectionSet m_sset;
        // member variable to store editor
        private Editor m_ed;

        // AutoCAD.Net uses an integer to determine whether to regen when VisRetain layers are modified.
        private int m_regenPending;
        private int m_regenRequired;
        // To save an array of layers that are candidates for the command
        private ArrayList m_arrLayerOffList = new ArrayList();

        // To save an array of undo objects
        public ArrayList m_arrOldObjIdList = new ArrayList();

        // An arraylist that stores the layers that are
        // candidates for isolation
        private ArrayList m_modifiedLayers = new ArrayList();

        // Command
        private LayerGroupCommand m_command;
        private LayergroupToolsUtils util;
        // Constructor
        public IsoVpiOffFrz(LayerGroupCommand command)
        {
            m_command = command;
            m_ed = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor;
            // These two values are passed to CoreLayerUtilities.RegenLayers after locking, so the
            // newly locked layers are regenerated.
            m_regenPending = CoreLayerUtilities.RegenPending;
            m_regenRequired = 1;
            util = new LayergroupToolsUtils(command);
        }

        /// <summary>
        /// Selects entitites for ISO command.
        /// </summary>
        /// <returns></returns>
        public bool ISOSelectEntity()
        {
            // Loads the persisted mode into the static LayergroupToolsUtils.m_nISOVpState before
            // it is reported here and used as the default in the keyword prompts.
            util.readDefaultFromRegistry();
            // Mode 2 reports lock behavior with the current LAYLOCKFADECTL value, mode 1 reports
            // viewport freeze, and any other value reports the off behavior.
            if (LayergroupToolsUtils.m_nISOVpState == 2)
                m_ed.WriteMessage("\n" + LocalResources.GetString("IDS_ISO_SETTINGS_PREVIOUS") + "\n", LocalResources.GetString("IDS_ISO_LOCK_BEHAVIOR"), LocalResources.GetString("IDS_ISO_FADE_KEYWORD"),
                            Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("LAYLOCKFADECTL"));
            else if (LayergroupToolsUtils.m_nISOVpState == 1)
                m_ed.WriteMessage("\n" + LocalResources.GetString("IDS_ISO_SETTINGS_PREVIOUS") + "\n", LocalResources.GetString("IDS_ISO_HIDE_BEHAVIOR"), LocalResources.GetString("IDS_ISO_VIEWPORTS_KEYWORD"),
                            LocalResources.GetString("IDS_LAYERTOOLS_VPFREEZE_KEYWORD_LOCAL"));
            else
                m_ed.WriteMessage("\n" + LocalResources.GetString("IDS_ISO_SETTINGS_PREVIOUS") + "\n", LocalResources.GetString("IDS_ISO_HIDE_BEHAVIOR"), LocalResources.GetString("IDS_ISO_VIEWPORTS_KEYWORD"),
                            LocalResources.GetString("IDS_LAYERTOOLS_OFF_KEYWORD_LOCAL"));


            PromptSelectionOptions ssOpt = new PromptSelectionOptions();
            ssOpt.MessageForAdding = LocalResources.GetString("IDS_ISO_MAIN_PROMPT");
            // The keywords come from a localized string paired with the global names "Settings
            // Options"; picking one raises KeywordInput while selection is still running.
            ssOpt.SetKeywords(LocalResources.GetString("IDS_ISO_MAIN_KEYWORD_LOCAL"), "Settings Options");

            IEnumerator e = ssOpt.Keywords.GetEnumerator();
            util.hidePrompt(e,"Options");
            // Keyword input opens the behavior prompts in isoKeywordInput without ending the
            // selection; unknown input goes to isoUnknownInput.
            ssOpt.KeywordInput += new SelectionTextInputEventHandler(isoKeywordInput);
            ssOpt.UnknownInput += new SelectionTextInputEventHandler(isoUnknownInput);
            PromptSelectionResult pSelRes = null;
            try
            {
                // Any exception from the selection prompt is treated as nothing selected and stops
                // the command by returning false.
                pSelRes = m_ed.GetSelection(ssOpt);
            }
            catch
            {
                // user cancelled the command or some other explicit condition. Clear the variables.
                m_ed.WriteMessage("\n" + LocalResources.GetString("IDS_LAYERTOOLS_NOTHING_SELECTED"));
                return false;
            }

            // Only an OK status keeps the selection for createLayerList; AMLGISO saves and
            // isolates only when this returns true.
            if (pSelRes.Status == PromptStatus.OK)
            {
                m_sset = pSelRes.Value;
                return true;
            }
            else if (pSelRes.Status == PromptStatus.Cancel)
            {
                m_sset = null;
                m_arrLayerOffList.Clear();
                return false;
            }
            else
            {
                // Any other status returns false without touching the off list.
                m_sset = null;
                return false;
            }
        }

        /// <summary>
        /// Hook set from outside this class. While it is null, choosing Lock under a 3D visual
        /// style goes straight to the fade prompt.
        /// </summary>
        public static Func<int> TaskDialogCallback { get; set; } = null;

        private void isoKeywordInput(object sender, SelectionTextInputEventArgs e)
        {
            // Asks Off or Lock, defaulting to Lock when mode 2 is stored. Lock under a 3D visual
            // style, with command version above 1 and a callback set, runs the callback. A result
            // of 1001 switches the current viewport to a 2D visual style and continues to the fade
            // prompt. A result of 1002 only sets mode 2, without asking for a fade value or
            // writing the registry. Any other result changes nothing. Off continues to
            // vpFreezeOffPrompt.
            PromptKeywordOptions kwOptsBehavior = new PromptKeywordOptions("");
            string myMessage = "\n" + LocalResources.GetString("IDS_ISO_BEHAVIOR_PROMPT");

            kwOptsBehavior.SetMessageAndKeywords(myMessage, "Off Lock");
            if (LayergroupToolsUtils.m_nISOVpState == 2)
            {
                kwOptsBehavior.Keywords.Default = "Lock";
            }
            else
                kwOptsBehavior.Keywords.Default = "Off";


            PromptResult resBehavior = m_ed.GetKeywords(kwOptsBehavior);

            if (resBehavior.Status == PromptStatus.OK)
            {
                if (resBehavior.StringResult.CompareTo("Lock") == 0)
                {
                    if (EditorVisualStyle.IsVS3dType && m_ed.GetCommandVersion() > 1 &&
                        TaskDialogCallback != null)
                    {
                        int taskDialogResult = TaskDialogCallback();

                        if (taskDialogResult == 1001)
                        {
                            EditorVisualStyle.setCvpVS2d();
                            vpLockFadePrompt();
                        }
                        else if (taskDialogResult == 1002)
                        {
                            LayergroupToolsUtils.m_nISOVpState = 2;
                        }
                    }
                    else
                    {
                        vpLockFadePrompt();
                    }
                }
                else if (resBehavior.StringResult.CompareTo("Off") == 0)
                {
                    vpFreezeOffPrompt();
                }
            }
        }
        PromptStatus vpLockFadePrompt()
        {
            // Asks for a lock fade between 0 and 90, defaulting to the current LAYLOCKFADECTL. On
            // OK, entering 50 for example sets LAYLOCKFADECTL to 50, selects lock mode 2 and
            // persists the mode. On any other status nothing changes, and that status is returned.
            int max = 90;
            int min = 0;

            int defaultValue = (short)Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("LAYLOCKFADECTL");
            PromptIntegerOptions intOpts = new PromptIntegerOptions("");
            intOpts.Message = string.Format(LocalResources.GetString("IDS_ISO_FADE_PROMPT"), min, max);
            intOpts.AllowNegative = false;
            intOpts.UpperLimit = max;
            intOpts.LowerLimit = min;
            intOpts.DefaultValue = defaultValue;
            PromptIntegerResult resInt = m_ed.GetInteger(intOpts);
            if (resInt.Status == PromptStatus.OK)
            {
                defaultValue = resInt.Value;
                Autodesk.AutoCAD.ApplicationServices.Core.Application.SetSystemVariable("LAYLOCKFADECTL", (short)defaultValue);
                LayergroupToolsUtils.m_nISOVpState = 2;
                // Store the default value for lock in registry
                util.writeDefaultToRegistry();
            }
            return resInt.Status;
        }
        private void isoUnknownInput(object sender, SelectionTextInputEventArgs e)
        {
            // Replaces the error text for unrecognized input during selection with an empty
            // message.
            e.SetErrorMessage("");
        }
        /// <summary>
        // Saves a layer state for  the Isolate command
        /// </summary>
        public void SaveLayerState()
        {
            Database acCurDb = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Database;
            TransactionManager tm = acCurDb.TransactionManager;
            Editor ed = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor;
            using (Transaction myT = tm.StartTransaction())
            {
                // Any earlier state of the same name is deleted first, so the state saved here
                // always reflects the settings just before this isolation, with masks tied to the
                // current viewport.
                if (acCurDb.LayerStateManager.HasLayerState(ISOLayerStateName))
                    acCurDb.LayerStateManager.DeleteLayerState(ISOLayerStateName);

                acCurDb.LayerStateManager.SaveLayerState(ISOLayerStateName,
                    LayerStateMasks.On | LayerStateMasks.Frozen | LayerStateMasks.Locked | LayerStateMasks.NewViewport | LayerStateMasks.CurrentViewport,
                    ed.CurrentViewportObjectId);
                myT.Commit();
            }

            // A second transaction records where the state belongs: the current layout's handle
            // and the current viewport's handle, or "0" when there is no current viewport.
            using (Transaction myT = tm.StartTransaction())
            {
                string vportHandleString = "0";

                if (ed.CurrentViewportObjectId != ObjectId.Null)
                {
                    DBObject vport = myT.GetObject(ed.CurrentViewportObjectId, OpenMode.ForRead);
                    // The handle string is what AMLGUNISO later parses back with
                    // NumberStyles.HexNumber to find the viewport.
                    vportHandleString = vport.Handle.ToString();
                }

                ObjectId layoutid = LayoutManager.Current.GetLayoutId(LayoutManager.Current.CurrentLayout);
                DBObject layout = myT.GetObject(layoutid, OpenMode.ForRead);
                RegAppTable rat = myT.GetObject(acCurDb.RegAppTableId, OpenMode.ForWrite) as RegAppTable;

                // Add the Regapp if it doesn't exist
                if (!rat.Has(RegAppName))
                {
                    // XData can only be attached under a registered application name, so the
                    // record is created and added to the transaction before the XData is set.
                    RegAppTableRecord ratr = new RegAppTableRecord();
                    ratr.Name = RegAppName;
                    rat.Add(ratr);
                    myT.AddNewlyCreatedDBObject(ratr, true);
                }

                ObjectId laystDict = acCurDb.LayerStateManager.LayerStatesDictionaryId(false);
                DBDictionary LayerDict = myT.GetObject(laystDict, OpenMode.ForWrite) as DBDictionary;

                // Store the handle of the layout, and the handle of the current viewport in the XData
                LayerDict.XData = new ResultBuffer(
                    new TypedValue(1001, RegAppName),
                    new TypedValue((int)DxfCode.ExtendedDataAsciiString, layout.Handle.ToString()),
                    new TypedValue((int)DxfCode.ExtendedDataAsciiString, vportHandleString));

                myT.Commit();
            }
        }

        /// <summary>
        // Isolates the layer of the selected entities
        // The above entities and all the layers except the isolated layer and the layers for above entities, if any
        // are turned off (state driven off is false)
        /// </summary>
        public void IsolateLayer()
        {
            Database acCurDb = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Database;
            TransactionManager tm = acCurDb.TransactionManager;

            using (Transaction myT = tm.StartTransaction())
            {
                try
                {
                    // Viewport freeze is used only when a layout is active (TILEMODE off), CVPORT
                    // is not 1 and mode 1 is stored; mode 1 in model space therefore falls back to
                    // turning layers off. Mode 2 locks, and every other case turns layers off.
                    short nVportState = (short)Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("CVPORT");
                    if (!acCurDb.TileMode && nVportState != 1 && LayergroupToolsUtils.m_nISOVpState == 1)
                    {
                        IsolateLayersByFreeze(myT);

                    }
                    else if (LayergroupToolsUtils.m_nISOVpState == 2)
                    {
                        IsolateLayersByLock(myT);
                    }
                    else
                    {
                        IsolateLayersByOff(myT);
                    }

                    // The mode is persisted only after a successful commit; on an exception the
                    // error message is shown and nothing is committed.
                    myT.Commit();
                    util.writeDefaultToRegistry();
                }
                catch
                {
                    m_ed.WriteMessage("\n" + LocalResources.GetString("IDS_LAYERTOOLS_ERROR_IN_COMMAND"));
                    myT.Dispose();
                }
                finally
                {
                    // The off list and selection are reset whether or not isolation succeeded, so
                    // a new ISOSelectEntity is needed before the next isolation.
                    m_arrLayerOffList.Clear();
                    m_sset = null; // normally, shouldn't do this, since we have a "using" statement
                }
            }
        }

        /// <summary>
        /// Isolate layers in Model space paper space, or paper space viewports, by turning all 
        /// layers off except those in the selectionset
        /// </summary>
        /// <param name="myT"></param>
        private void IsolateLayersByOff(Transaction myT)
        {
            // categorizedSelLayers holds the kept layer names, starting with the first selected
            // entity's layer; m_arrLayerOffList holds the ids of every other layer.
            ArrayList categorizedSelLayers = createLayerList();

            // get the current database/modelspace and set current layer if -selected layer gets turned off
            Database acCurDb = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Database;
            string currLayer = Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("CLAYER") as string;

            foreach (ObjectId layerId in m_arrLayerOffList)
            {
                LayerTableRecord ltr = (LayerTableRecord)myT.GetObject(layerId, OpenMode.ForWrite, false);
                ltr.IsOff = true;
                // When the current layer is among those being turned off, the current layer moves
                // to the layer named by the first kept entry, matched without regard to case, and
                // that name is reported.
                if (acCurDb.Clayer == layerId)
                {
                    LayerTable lt = (LayerTable)myT.GetObject(acCurDb.LayerTableId, OpenMode.ForRead, false);
                    foreach (ObjectId layerId1 in lt)
                    {
                        LayerTableRecord ltr1 = myT.GetObject(layerId1, OpenMode.ForRead) as LayerTableRecord;
                        if ((string.Compare(ltr1.Name, categorizedSelLayers[0] as string, true)) == 0)
                        {
                            currLayer = ltr1.Name;
                            acCurDb.Clayer = layerId1;
                            break;
                        }
                    }
                }
            }
            string final;

            // Example: entities on layers A and B with no grouped layers give a count of 2 and the
            // plural message with the current layer name; a single kept layer gives the singular
            // message naming it.
            if (categorizedSelLayers.Count > 1)
            {
                final = string.Format(LocalResources.GetString("IDS_ISO_FINAL_STRING_PLURAL"), categorizedSelLayers.Count, currLayer);
            }
            else
            {
                final = string.Format(LocalResources.GetString("IDS_ISO_FINAL_STRING_SINGLE"), categorizedSelLayers[0] as string);
            }
            m_ed.WriteMessage("\n" + final);
        }

        /// <summary>
        /// Isolate layers by locking all layers except those in the selectionset
        /// </summary>
        /// <param name="myT"></param>
        private void IsolateLayersByLock(Transaction myT)
        {
            ArrayList categorizedSelLayers = createLayerList();

            // get the current database/modelspace and set current layer if -selected layer gets locked
            Database acCurDb = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Database;
            string currLayer = Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("CLAYER") as string;

            foreach (ObjectId layerId in m_arrLayerOffList)
            {
                // Each locked id is recorded so that all the layers can be regenerated together
                // after the loop.
                m_modifiedLayers.Add(layerId);
                LayerTableRecord ltr = (LayerTableRecord)myT.GetObject(layerId, OpenMode.ForWrite, false);
                ltr.IsLocked = true;

                // Check whether the locked layer is the
                // current layer. If so, then change the current layer setting
                // to a layer that is not locked (which can only be
                // categorizedSelLayers[0]
                if (acCurDb.Clayer == layerId)
                {
                    LayerTable lt = (LayerTable)myT.GetObject(acCurDb.LayerTableId, OpenMode.ForRead, false);
                    foreach (ObjectId layerId1 in lt)
                    {
                        LayerTableRecord ltr1 = myT.GetObject(layerId1, OpenMode.ForRead) as LayerTableRecord;
                        if ((string.Compare(ltr1.Name, categorizedSelLayers[0] as string, true)) == 0)
                        {
                            currLayer = ltr1.Name;
                            acCurDb.Clayer = layerId1;
                            break;
                        }
                    }
                }
            }

            // The list is cleared after regenerating, so a later call on the same instance starts
            // empty.
            if (m_modifiedLayers.Count > 0)
            {
                CoreLayerUtilities.RegenLayers((ObjectId[])m_modifiedLayers.ToArray(typeof(ObjectId)), m_regenPending, m_regenRequired);
                m_modifiedLayers.Clear();
            }

            string final;

            if (categorizedSelLayers.Count > 1)
            {
                final = string.Format(LocalResources.GetString("IDS_ISO_FINAL_STRING_PLURAL"), categorizedSelLayers.Count, currLayer);
            }
            else
            {
                final = string.Format(LocalResources.GetString("IDS_ISO_FINAL_STRING_SINGLE"), categorizedSelLayers[0] as string);
            }
            m_ed.WriteMessage("\n" + final);
        }

        /// <summary>
        /// Perform the Isolate using Vpfreeze in the current viewport
        /// </summary>
        /// <param name="myT"></param>
        private void IsolateLayersByFreeze(Transaction myT)
        {
            ArrayList categorizedSelLayers = createLayerList();
            // Opened for write with forceOpenOnLockedLayer set, so the current viewport can be
            // changed even if it sits on a locked layer.
            Viewport vport = (Viewport)myT.GetObject(Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor.CurrentViewportObjectId, OpenMode.ForWrite, false, true);

            // Every layer outside the kept list is frozen in this viewport only. Unlike the other
            // strategies, the current layer is not changed, and the message reports just the count
            // or the single kept name.
            vport.FreezeLayersInViewport(m_arrLayerOffList.GetEnumerator());

            string final;

            if (categorizedSelLayers.Count > 1)
            {
                final = string.Format(LocalResources.GetString("IDS_ISO_VP_FINAL_STRING_PLURAL"), categorizedSelLayers.Count);
            }
            else
            {
                final = string.Format(LocalResources.GetString("IDS_ISO_VP_FINAL_STRING_SINGLE"), categorizedSelLayers[0] as string);
            }
            m_ed.WriteMessage("\n" + final);
        }

        /// <summary>
        /// Sets the prompt in viewport freeze command.
        /// </summary>
        /// <returns></returns>
        private PromptStatus vpFreezeOffPrompt()
        {
            // Asks whether isolation freezes layers in the current viewport or turns them off,
            // defaulting to Vpfreeze when mode 1 is stored.
            PromptKeywordOptions kwOptsBehavior = new PromptKeywordOptions("");
            string behaviorPrompt = "\n";
            // The message and keywords are set only for AMLGISO, and only that command changes the
            // stored mode below.
            if (m_command == LayerGroupCommand.AMLGISO)
            {
                behaviorPrompt += LocalResources.GetString("IDS_ISO_VIEWPORT_PROMPT");

                kwOptsBehavior.SetMessageAndKeywords(behaviorPrompt, "Vpfreeze Off");
                if (LayergroupToolsUtils.m_nISOVpState == 1)
                {
                    kwOptsBehavior.Keywords.Default = "Vpfreeze";
                }
                else
                    kwOptsBehavior.Keywords.Default = "Off";
            }

            PromptResult resBehavior = m_ed.GetKeywords(kwOptsBehavior);

            if (resBehavior.Status == PromptStatus.OK)
            {
                if (resBehavior.StringResult.CompareTo("Off") == 0)
                {
                    if (m_command == LayerGroupCommand.AMLGISO)
                    {
                        // Off stores mode 0 and Vpfreeze stores mode 1, and the mode is persisted
                        // on OK. Whether Vpfreeze actually applies is decided later by
                        // IsolateLayer from TILEMODE and CVPORT.
                        LayergroupToolsUtils.m_nISOVpState = 0;
                    }
                }
                else if (resBehavior.StringResult.CompareTo("Vpfreeze") == 0)
                {
                    if (m_command == LayerGroupCommand.AMLGISO)
                    {
                        LayergroupToolsUtils.m_nISOVpState = 1;
                    }
                }
                // Store the default value for vpFreeze|off in registry
                util.writeDefaultToRegistry();
            }

            return resBehavior.Status;
        }

        /// <summary>
        /// makeLayerVpFreeze for entire layer group
        /// </summary>
        /// <param name="myT"></param>
        /// <param name="ltr"></param>
        private void makeLayerVpfreeze(Transaction myT, LayerTableRecord ltr)
        {
            Viewport vport = (Viewport)myT.GetObject(Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor.CurrentViewportObjectId, OpenMode.ForWrite, false, true);
            vport.FreezeLayersInViewport(m_arrLayerOffList.GetEnumerator());

            ArrayList vpList = new ArrayList();
            vpList.Add(0);
            UndoObject uObj = new UndoObject((ObjectId)m_arrLayerOffList[0], UndoObject.UndoType.VPFREEZE, vpList);
            m_arrOldObjIdList.Add(uObj);
        }

        /// <summary>
        /// Creates an arraylist of layers selected by user.
        /// </summary>
        /// <returns></returns>
        private ArrayList createLayerList()
        {
            // Builds the kept names and appends the remaining layer ids to m_arrLayerOffList
            // without clearing it first; IsolateLayer clears the list afterwards.
            Database acCurDb = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Database;
            TransactionManager tm = acCurDb.TransactionManager;
            ArrayList categorizedSelLayers = new ArrayList();
            using (Transaction myT = tm.StartTransaction())
            {
                try
                {
                    if (m_command == LayerGroupCommand.AMLGISO)
                    {
                        // Entities are read with openErased true. Each new layer name is added
                        // once, followed by the layers in its layer group, so names repeated
                        // across several entities or groups appear only once.
                        ObjectId[] idlist = m_sset.GetObjectIds();
                        foreach (ObjectId id in idlist)
                        {
                            // Get the layers of entities
                            Entity entity = (Entity)tm.GetObject(id, OpenMode.ForRead, true);
                            if (!categorizedSelLayers.Contains(entity.Layer))
                            {
                                categorizedSelLayers.Add(entity.Layer);
                                // Do "Where Used" function for selected layer
                                // These are the layers grouped with the selected layer. They are
                                // kept visible alongside it.
                                List<string> usedLayers = LayerGroupUtil.GetLayersInLayerGroupOfSelectedLayer(entity.Layer);
                                foreach (string layName in usedLayers)
                                {
                                    if (!categorizedSelLayers.Contains(layName))
                                        categorizedSelLayers.Add(layName);
                                }

                            }
                        }
                    }

                    LayerTable lt = (LayerTable)myT.GetObject(acCurDb.LayerTableId, OpenMode.ForRead, false);
                    foreach (ObjectId layerId in lt)
                    {
                        // Every layer table entry whose name util.findLayerInArray does not find
                        // among the kept names is queued for the chosen isolation.
                        if (m_command == LayerGroupCommand.AMLGISO)
                        {
                            LayerTableRecord ltr = (LayerTableRecord)myT.GetObject(layerId, OpenMode.ForRead, false);
                            string layerName = ltr.Name;
                            // Store the list of layers that are not present in categorizedSelLayers.
                            // This list is also used for Vpfreeze
                            if (!util.findLayerInArray(categorizedSelLayers, layerName))
                                m_arrLayerOffList.Add(layerId);
                        }
                    }

                    myT.Commit();
                }
                catch
                {
                    // If anything fails, the error is reported and the partly built list is still
                    // returned to the caller.
                    m_ed.WriteMessage("\n" + LocalResources.GetString("IDS_LAYERTOOLS_ERROR_IN_COMMAND"));
                }
            }
            return categorizedSelLayers;
        }
    }
}
