namespace Autodesk.AutoCADM.MgdCommands
{
    /// <summary>
    /// The layer group commands; the helpers choose their prompts and layer lists by it.
    /// </summary>
    public enum LayerGroupCommand
    {
        AMLGISO
    }
}
