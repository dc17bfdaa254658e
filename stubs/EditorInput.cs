// Stand-in for the CAD host (not the host itself): the command line. Each prompt writes its
// message to standard output and reads one line of standard input.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;

namespace Autodesk.AutoCAD.EditorInput
{
    /// <summary>
    /// How a prompt ended.
    /// </summary>
    public enum PromptStatus
    {
        OK,
        Cancel,
        Error
    }

    /// <summary>
    /// Handles text typed at a selection prompt.
    /// </summary>
    public delegate void SelectionTextInputEventHandler(object sender, SelectionTextInputEventArgs e);

    /// <summary>
    /// The text typed at a selection prompt.
    /// </summary>
    public class SelectionTextInputEventArgs : EventArgs
    {
        internal string m_errorMessage = "*Invalid selection*";

        /// <summary>
        /// Sets the message shown for unknown input; empty shows none.
        /// </summary>
        public void SetErrorMessage(string errorMessage)
        {
            m_errorMessage = errorMessage;
        }
    }

    /// <summary>
    /// A keyword of a prompt.
    /// </summary>
    public class Keyword
    {
        internal Keyword(string globalName, string localName)
        {
            GlobalName = globalName;
            LocalName = localName;
            Visible = true;
        }

        /// <summary>
        /// The name the code compares.
        /// </summary>
        public string GlobalName { get; private set; }

        /// <summary>
        /// The name the user sees.
        /// </summary>
        public string LocalName { get; private set; }

        /// <summary>
        /// Whether the prompt shows it; a hidden keyword is still taken.
        /// </summary>
        public bool Visible { get; set; }
    }

    /// <summary>
    /// The keywords of a prompt.
    /// </summary>
    public class KeywordCollection : IEnumerable
    {
        private readonly List<Keyword> m_keywords = new List<Keyword>();

        /// <summary>
        /// The global name of the keyword that Enter takes.
        /// </summary>
        public string Default { get; set; }

        internal void Add(string localNames, char separator, string globalNames)
        {
            string[] local = localNames.Split(separator);
            string[] global = globalNames.Split(' ');
            for (int i = 0; i < global.Length; i++)
            {
                m_keywords.Add(new Keyword(global[i], local[i]));
            }
        }

        internal Keyword Find(string input)
        {
            return m_keywords.FirstOrDefault(kw => string.Equals(kw.GlobalName, input, StringComparison.OrdinalIgnoreCase) || string.Equals(kw.LocalName, input, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// The keywords in order.
        /// </summary>
        public IEnumerator GetEnumerator()
        {
            return m_keywords.GetEnumerator();
        }
    }

    /// <summary>
    /// Options of a selection prompt.
    /// </summary>
    public class PromptSelectionOptions
    {
        /// <summary>
        /// The prompt's message.
        /// </summary>
        public string MessageForAdding { get; set; }

        /// <summary>
        /// The keywords.
        /// </summary>
        public KeywordCollection Keywords { get; } = new KeywordCollection();

        /// <summary>
        /// Raised when a keyword is typed.
        /// </summary>
        public event SelectionTextInputEventHandler KeywordInput;

        /// <summary>
        /// Raised when text that is neither a keyword nor a selection is typed.
        /// </summary>
        public event SelectionTextInputEventHandler UnknownInput;

        /// <summary>
        /// Sets the keywords from space-separated local and global names.
        /// </summary>
        public void SetKeywords(string keywordListLocal, string keywordListGlobal)
        {
            Keywords.Add(keywordListLocal, ' ', keywordListGlobal);
        }

        internal void OnKeywordInput(object sender)
        {
            KeywordInput?.Invoke(sender, new SelectionTextInputEventArgs());
        }

        internal string OnUnknownInput(object sender)
        {
            SelectionTextInputEventArgs args = new SelectionTextInputEventArgs();
            UnknownInput?.Invoke(sender, args);
            return args.m_errorMessage;
        }
    }

    /// <summary>
    /// Options of a keyword prompt.
    /// </summary>
    public class PromptKeywordOptions
    {
        /// <summary>
        /// A prompt with the message.
        /// </summary>
        public PromptKeywordOptions(string message)
        {
            Message = message;
        }

        /// <summary>
        /// The prompt's message.
        /// </summary>
        public string Message { get; set; }

        /// <summary>
        /// The keywords.
        /// </summary>
        public KeywordCollection Keywords { get; } = new KeywordCollection();

        /// <summary>
        /// Sets the message; its [A/B] list gives the local names of the space-separated global names.
        /// </summary>
        public void SetMessageAndKeywords(string messageAndKeywords, string globalKeywords)
        {
            Message = messageAndKeywords;
            int open = messageAndKeywords.LastIndexOf('[');
            Keywords.Add(messageAndKeywords.Substring(open + 1, messageAndKeywords.IndexOf(']', open) - open - 1), '/', globalKeywords);
        }
    }

    /// <summary>
    /// Options of an integer prompt.
    /// </summary>
    public class PromptIntegerOptions
    {
        /// <summary>
        /// A prompt with the message.
        /// </summary>
        public PromptIntegerOptions(string message)
        {
            Message = message;
        }

        /// <summary>
        /// The prompt's message.
        /// </summary>
        public string Message { get; set; }

        /// <summary>
        /// Whether a negative number is taken.
        /// </summary>
        public bool AllowNegative { get; set; }

        /// <summary>
        /// The smallest number taken.
        /// </summary>
        public int LowerLimit { get; set; } = int.MinValue;

        /// <summary>
        /// The largest number taken.
        /// </summary>
        public int UpperLimit { get; set; } = int.MaxValue;

        /// <summary>
        /// The number that Enter takes.
        /// </summary>
        public int DefaultValue { get; set; }
    }

    /// <summary>
    /// The result of a prompt.
    /// </summary>
    public class PromptResult
    {
        internal PromptResult(PromptStatus status, string stringResult)
        {
            Status = status;
            StringResult = stringResult;
        }

        /// <summary>
        /// How the prompt ended.
        /// </summary>
        public PromptStatus Status { get; private set; }

        /// <summary>
        /// The keyword's global name.
        /// </summary>
        public string StringResult { get; private set; }
    }

    /// <summary>
    /// The result of an integer prompt.
    /// </summary>
    public class PromptIntegerResult : PromptResult
    {
        internal PromptIntegerResult(PromptStatus status, int value) : base(status, null)
        {
            Value = value;
        }

        /// <summary>
        /// The number.
        /// </summary>
        public int Value { get; private set; }
    }

    /// <summary>
    /// The selected objects.
    /// </summary>
    public class SelectionSet
    {
        private readonly ObjectId[] m_ids;

        internal SelectionSet(ObjectId[] ids)
        {
            m_ids = ids;
        }

        /// <summary>
        /// The ids of the selected objects.
        /// </summary>
        public ObjectId[] GetObjectIds()
        {
            return (ObjectId[])m_ids.Clone();
        }
    }

    /// <summary>
    /// The result of a selection prompt.
    /// </summary>
    public class PromptSelectionResult : PromptResult
    {
        internal PromptSelectionResult(PromptStatus status, SelectionSet value) : base(status, null)
        {
            Value = value;
        }

        /// <summary>
        /// The selection, when OK.
        /// </summary>
        public SelectionSet Value { get; private set; }
    }

    /// <summary>
    /// The command line of a drawing.
    /// </summary>
    public class Editor
    {
        private readonly Database m_database;

        internal Editor(Database database)
        {
            m_database = database;
        }

        /// <summary>
        /// The floating viewport numbered CVPORT on a paper layout; Null on Model.
        /// </summary>
        public ObjectId CurrentViewportObjectId
        {
            get
            {
                Viewport vport = m_database.m_currentLayout.m_viewports.FirstOrDefault(vp => vp.m_number == (short)m_database.m_variables["CVPORT"]);
                return vport == null ? ObjectId.Null : vport.ObjectId;
            }
        }

        /// <summary>
        /// A command typed at the command line runs under the latest version.
        /// </summary>
        public int GetCommandVersion()
        {
            return 2;
        }

        /// <summary>
        /// Writes the message, formatted when there are parameters.
        /// </summary>
        public void WriteMessage(string message, params object[] parameter)
        {
            Console.Write(parameter.Length == 0 ? message : string.Format(message, parameter));
        }

        /// <summary>
        /// Selects entities by typed handles; a keyword raises KeywordInput and other text
        /// UnknownInput, and asks again. Enter with nothing selected is an error, end of input Cancel.
        /// </summary>
        public PromptSelectionResult GetSelection(PromptSelectionOptions options)
        {
            string keywords = string.Join("/", options.Keywords.Cast<Keyword>().Where(kw => kw.Visible).Select(kw => kw.LocalName));
            string line;
            while ((line = Ask(options.MessageForAdding + (keywords.Length > 0 ? " [" + keywords + "]" : ""))) != null)
            {
                if (line.Length == 0)
                {
                    return new PromptSelectionResult(PromptStatus.Error, null);
                }
                if (options.Keywords.Find(line) != null)
                {
                    options.OnKeywordInput(this);
                    continue;
                }
                ObjectId[] ids = line.Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries).Select(FindEntity).ToArray();
                if (ids.All(id => id != ObjectId.Null))
                {
                    return new PromptSelectionResult(PromptStatus.OK, new SelectionSet(ids));
                }
                string error = options.OnUnknownInput(this);
                if (error.Length > 0)
                {
                    WriteMessage("\n" + error);
                }
            }
            return new PromptSelectionResult(PromptStatus.Cancel, null);
        }

        /// <summary>
        /// Asks for one of the keywords; Enter takes the default, and anything else asks again.
        /// </summary>
        public PromptResult GetKeywords(PromptKeywordOptions options)
        {
            Keyword fallback = options.Keywords.Default == null ? null : options.Keywords.Find(options.Keywords.Default);
            string line;
            while ((line = Ask(options.Message + (fallback == null ? "" : " <" + fallback.LocalName + ">"))) != null)
            {
                Keyword keyword = line.Length == 0 ? fallback : options.Keywords.Find(line);
                if (keyword != null)
                {
                    return new PromptResult(PromptStatus.OK, keyword.GlobalName);
                }
                WriteMessage("\nInvalid option keyword.");
            }
            return new PromptResult(PromptStatus.Cancel, null);
        }

        /// <summary>
        /// Asks for a number within the limits; Enter takes the default, and anything else asks again.
        /// </summary>
        public PromptIntegerResult GetInteger(PromptIntegerOptions options)
        {
            string line;
            while ((line = Ask(options.Message + " <" + options.DefaultValue + ">")) != null)
            {
                int value = options.DefaultValue;
                if ((line.Length == 0 || int.TryParse(line, NumberStyles.Integer, CultureInfo.InvariantCulture, out value))
                    && value >= options.LowerLimit && value <= options.UpperLimit && (value >= 0 || options.AllowNegative))
                {
                    return new PromptIntegerResult(PromptStatus.OK, value);
                }
                WriteMessage("\nRequires an integer between " + options.LowerLimit + " and " + options.UpperLimit + ".");
            }
            return new PromptIntegerResult(PromptStatus.Cancel, 0);
        }

        private ObjectId FindEntity(string handle)
        {
            long value;
            ObjectId id = long.TryParse(handle, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out value) ? m_database.GetObjectId(false, new Handle(value), 0) : ObjectId.Null;
            return id.m_object is Entity ? id : ObjectId.Null;
        }

        private static string Ask(string message)
        {
            Console.Write((message.StartsWith("\n") ? message : "\n" + message) + ": ");
            string line = Console.In.ReadLine();
            return line == null ? null : line.Trim();
        }
    }
}
