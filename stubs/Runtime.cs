// Stand-in for the CAD host (not the host itself): the attribute that the host reads to register
// the plug-in's commands.
using System;

namespace Autodesk.AutoCAD.Runtime
{
    /// <summary>
    /// How the host runs a command.
    /// </summary>
    [Flags]
    public enum CommandFlags
    {
        Modal = 0,
        UsePickSet = 1
    }

    /// <summary>
    /// Marks a static method as a command; the host registers it under its global name.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class CommandMethodAttribute : Attribute
    {
        /// <summary>
        /// Names the command in its group; only the global name is used by this stand-in.
        /// </summary>
        public CommandMethodAttribute(string groupName, string globalName, string localizedNameId, CommandFlags flags, string helpTopic)
        {
            GlobalName = globalName;
        }

        /// <summary>
        /// The name the user types.
        /// </summary>
        public string GlobalName { get; private set; }
    }
}
