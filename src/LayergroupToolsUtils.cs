using System;
using System.Collections;
using Autodesk.AutoCAD.EditorInput;
using Microsoft.Win32;

namespace Autodesk.AutoCADM.MgdCommands
{
    /// <summary>
    /// Helpers shared by the layer group commands: the stored setting, keyword visibility and
    /// layer name lookup.
    /// </summary>
    public class LayergroupToolsUtils
    {
        private const string RegistryKeyName = @"Software\AMLayergroupTools";

        /// <summary>
        /// How AMLGISO isolates: 0 turns the other layers off, 1 freezes them in the current
        /// viewport, 2 locks and fades them.
        /// </summary>
        public static int m_nISOVpState = 0;

        // The command whose setting is read and written
        private LayerGroupCommand m_command;

        // Constructor
        public LayergroupToolsUtils(LayerGroupCommand command)
        {
            m_command = command;
        }

        /// <summary>
        /// Reads the command's setting from the current user's registry; without one it is 0.
        /// </summary>
        public void readDefaultFromRegistry()
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RegistryKeyName))
            {
                m_nISOVpState = key == null ? 0 : (int)key.GetValue(m_command.ToString(), 0);
            }
        }

        /// <summary>
        /// Keeps the command's setting in the current user's registry.
        /// </summary>
        public void writeDefaultToRegistry()
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RegistryKeyName))
            {
                key.SetValue(m_command.ToString(), m_nISOVpState, RegistryValueKind.DWord);
            }
        }

        /// <summary>
        /// Hides the keyword with the global name from the prompt; it can still be typed.
        /// </summary>
        public void hidePrompt(IEnumerator keywords, string globalName)
        {
            while (keywords.MoveNext())
            {
                Keyword keyword = (Keyword)keywords.Current;
                if (keyword.GlobalName == globalName)
                {
                    keyword.Visible = false;
                }
            }
        }

        /// <summary>
        /// Whether the list holds the layer name, compared without case as the host does.
        /// </summary>
        public bool findLayerInArray(ArrayList names, string name)
        {
            foreach (string layerName in names)
            {
                if (string.Compare(layerName, name, StringComparison.OrdinalIgnoreCase) == 0)
                {
                    return true;
                }
            }
            return false;
        }
    }
}
