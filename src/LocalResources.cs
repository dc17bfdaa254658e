using System.Resources;

namespace Autodesk.AutoCADM.MgdCommands
{
    /// <summary>
    /// The plug-in's strings, read from the string table LocalResources.restext embedded in the assembly.
    /// </summary>
    internal static class LocalResources
    {
        private static readonly ResourceManager m_resources = new ResourceManager(typeof(LocalResources).FullName, typeof(LocalResources).Assembly);

        /// <summary>
        /// Returns the string with the id.
        /// </summary>
        public static string GetString(string id)
        {
            return m_resources.GetString(id);
        }
    }
}
