// Stand-in for the CAD host (not the host itself): the documents and the system variables of the
// active drawing.
using System;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;

namespace Autodesk.AutoCAD.ApplicationServices
{
    /// <summary>
    /// An open drawing with its command line.
    /// </summary>
    public class Document
    {
        /// <summary>
        /// Opens the drawing held by the database.
        /// </summary>
        public Document(Database database)
        {
            Database = database;
            Editor = new Editor(database);
        }

        /// <summary>
        /// The drawing.
        /// </summary>
        public Database Database { get; private set; }

        /// <summary>
        /// The command line of this drawing.
        /// </summary>
        public Editor Editor { get; private set; }
    }

    /// <summary>
    /// The open drawings.
    /// </summary>
    public class DocumentCollection
    {
        /// <summary>
        /// The drawing that commands run in.
        /// </summary>
        public Document MdiActiveDocument { get; set; }
    }
}

namespace Autodesk.AutoCAD.ApplicationServices.Core
{
    /// <summary>
    /// The host application.
    /// </summary>
    public static class Application
    {
        /// <summary>
        /// The open drawings.
        /// </summary>
        public static DocumentCollection DocumentManager { get; } = new DocumentCollection();

        // The drawing of the active document, for the stand-in's own classes
        internal static Database ActiveDatabase
        {
            get { return DocumentManager.MdiActiveDocument.Database; }
        }

        /// <summary>
        /// Reads a system variable of the active drawing; an unknown name throws.
        /// </summary>
        public static object GetSystemVariable(string name)
        {
            Database db = ActiveDatabase;
            switch (name.ToUpperInvariant())
            {
                case "CLAYER":
                    return db.Layers().First(ltr => ltr.ObjectId == db.Clayer).Name;
                case "CTAB":
                    return LayoutManager.Current.CurrentLayout;
                default:
                    object value;
                    if (!db.m_variables.TryGetValue(name, out value))
                    {
                        throw new ArgumentException("Unknown system variable " + name);
                    }
                    return value;
            }
        }

        /// <summary>
        /// Sets a system variable of the active drawing; the value is converted to the variable's type.
        /// </summary>
        public static void SetSystemVariable(string name, object value)
        {
            Database db = ActiveDatabase;
            object old = GetSystemVariable(name);
            switch (name.ToUpperInvariant())
            {
                case "CLAYER":
                    db.Clayer = db.Layers().First(ltr => string.Equals(ltr.Name, (string)value, StringComparison.OrdinalIgnoreCase)).ObjectId;
                    break;
                case "CTAB":
                    LayoutManager.Current.CurrentLayout = (string)value;
                    break;
                default:
                    db.m_variables[name] = Convert.ChangeType(value, old.GetType(), CultureInfo.InvariantCulture);
                    break;
            }
        }
    }
}
