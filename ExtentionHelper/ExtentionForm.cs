/*
 * Runs a Windows Forms window, hidden unless SHOW_MESSAGE is set, that acts as a browser
 * native-messaging host for a translation engine reached through CommonLibrary.CommonLib. The
 * constructor builds the library once: it loads saved engine status from the registry subkey,
 * initialises engines and styles, and saves the status back. It can also rewrite and register the
 * host manifest file. When the form is shown, a background thread reads length-prefixed JSON
 * requests from standard input, acts on each request's type, and writes every reply to standard
 * output with the same 4-byte length prefix. The reader thread and the UI share fCommonLib, and
 * the thread reaches the UI only through Invoke, to open the list translation form and to log.
 */
#pragma warning disable 1591

using System;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using System.Diagnostics;
using System.IO;

using System.IO.Pipes;
using System.Security.Principal;

using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.JScript;
using System.Security.Cryptography;
using System.Threading;
using System.Drawing;

namespace ExtentionHelper
{
    #region PUBLIC CLASS ExtentionForm : Form

    /// <summary>
    /// The form is exposed to COM, and under code access security every caller must hold full
    /// trust.
    /// </summary>
    [ComVisible(true)]
    [PermissionSet(SecurityAction.Demand, Name = "FullTrust")]

    public class ExtentionForm : System.Windows.Forms.Form
    {
        #region -- protected properties --

        /// <summary>
        /// Windows Forms reads this when the window handle is created, so SHOW_MESSAGE has to be
        /// set before then to change how the window is built.
        /// </summary>
        protected override System.Windows.Forms.CreateParams CreateParams
        {
            [SecurityPermission(SecurityAction.Demand, Flags = SecurityPermissionFlag.UnmanagedCode)]
            get
            {

                CreateParams prams = base.CreateParams;
                // With logging off, the base style values are replaced outright rather than
                // combined, and the size is forced to 0 by 0, so the window has no visible area.
                // With logging on, the designer layout and its log text box are used unchanged.
                if (!SHOW_MESSAGE)
                {
                    prams.ExStyle = 0x00000080;
                    prams.Style = unchecked((int)0x90090000);
                    prams.Width = 0;
                    prams.Height = 0;
                }
                return prams;
            }
        }

        #endregion -- protected properties --

        #region -- Constructors --

        /// <summary>
        /// Only StopTranlation clears this. Once it is false, the reader thread sends no replies
        /// and shows no error boxes, so a thread that is being stopped stays silent while it
        /// unwinds.
        /// </summary>
        bool fbThreading = true;
        /// <summary>
        /// InitializeComponent runs first so that textBox1 exists before any logging. Both inner
        /// calls catch their own errors. The outer catch covers what escapes them, such as a
        /// failure to create the manifest folder in CallDotJSON.
        /// </summary>
        public ExtentionForm()
        {
            InitializeComponent();
            try
            {
                InitCommonLibrary();
                // CALL_DOT_JSON is static and is read only here, so it must be set before the form
                // is constructed for the manifest to be rewritten.
                if (CALL_DOT_JSON)
                {
                    CallDotJSON();
                }
            }
            catch (System.Exception e)
            {
                System.Windows.Forms.MessageBox.Show("Extention ERROR:" + e.Message, lvxAppName);
            }
        }
        #endregion -- Constructors --

        #region -- PUBLIC METHODS --

        /// <summary>
        /// This function initializes the common library with updated inputs
        /// </summary>

        public void InitCommonLibrary()
        {
            // The null check makes repeated calls do nothing once the library exists. The order
            // matters: saved status is loaded before engines and styles are built, and it is
            // written back only after they are built. If a step throws, fCommonLib is already
            // assigned, so a later call does not run the setup again.
            try
            {
                if (fCommonLib == null)
                {
                    fCommonLib = new CommonLibrary.CommonLib();
                    LoadSettings();
                    InitializeEngines();
                    InitializeStyles();
                    IsEngineEnable = IsEngineAvailable();

                    fCommonLib.SaveEngineStatus(fRegistrySubkey);
                }
            }
            catch (System.Exception e)
            {
                System.Windows.Forms.MessageBox.Show("Extention ERROR:" + e.Message, lvxAppName);
            }
        }

        /// <summary>
        /// Returns true whatever the load did; a failure shows up only as an exception from the
        /// library.
        /// </summary>
        public bool LoadSettings()
        {
            fCommonLib.LoadEngineStatus(fRegistrySubkey);
            return true;
        }

        public bool InitializeEngines()
        {
            return fCommonLib.InitializeEngines(false);
        }

        public bool InitializeStyles()
        {
            return fCommonLib.InitializeStyles();
        }

        public bool IsEngineAvailable()
        {
            return fCommonLib.EngineAvailable;
        }

        public bool IsAgentSpeech()
        {
            return fCommonLib.AgentSpeechEnabled;
        }

        /// <summary>
        /// Maps fGlobalErrorId values 0 to 9 to fixed Japanese messages about the workbook, the
        /// selection, the engine or an interruption. Negative values and values above 9 get the
        /// generic unknown-cause message.
        /// </summary>
        private void ErrorMsgDisplay()
        {
            string s;
            long i = fGlobalErrorId;

            // The range check runs before the long is narrowed to int, so only 0 to 9 ever reach
            // the switch.
            if (i <= 9 && i >= 0)
            {
                switch ((int)i)
                {
                    case 0: s = "ブックが開いていません"; break;
                    case 1: s = "何も選択されていません"; break;
                    case 2: s = "選択範囲内に翻訳対象がありません"; break;
                    case 3: s = "文字だけ選択してください。"; break;
                    case 4: s = "対象不明な選択。翻訳できません"; break;
                    case 5: s = "翻訳エンジン初期化できません"; break;
                    case 6: s = "翻訳中にエラーが発生しました"; break;
                    case 7: s = "ユーザにより中断されました"; break;
                    case 8: s = "選択範囲が複数存在しています"; break;
                    case 9: s = "翻訳対象となる選択範囲が広すぎます"; break;
                    default: s = "原因不明エラー"; break;
                }
            }
            else
                s = "原因不明エラー";

            System.Windows.Forms.MessageBox.Show(s, lvxAppName, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        private bool Translation(bool bInsert)
        {
            return true;
        }

        /// <summary>
        /// The Get/Set methods below pass straight through to CommonLib for four lists: engine
        /// pairs, sources, targets and styles. Each list has a count, a name by index and a
        /// selected index, and index bounds are whatever CommonLib enforces.
        /// </summary>
        public int GetEnginePairCount()
        {
            return fCommonLib.EnginePairCount;
        }

        public string GetEnginePairName(int index)
        {
            return fCommonLib.GetEnginePairName(index);
        }

        public int GetSelectedEnginePair()
        {
            return fCommonLib.SelectedEnginePair;
        }

        public void SetEnginePairIndex(int selectedIndex)
        {
            fCommonLib.SetEnginePairIndex(selectedIndex);
        }

        public int GetEngineSourceCount()
        {
            return fCommonLib.EngineSourceCount;
        }

        public string GetEngineSourceName(int index)
        {
            return fCommonLib.GetEngineSourceName(index);
        }

        public int GetSelectedEngineSource()
        {
            return fCommonLib.SelectedEngineSource;
        }

        public void SetEngineSourceIndex(int selectedIndex)
        {
            fCommonLib.SetEngineSourceIndex(selectedIndex);
        }

        public int GetEngineTargetCount()
        {
            return fCommonLib.EngineTargetCount;
        }

        public string GetEngineTargetName(int index)
        {
            return fCommonLib.GetEngineTargetName(index);
        }

        public int GetSelectedEngineTarget()
        {
            return fCommonLib.SelectedEngineTarget;
        }

        public void SetEngineTargetIndex(int selectedIndex)
        {
            fCommonLib.SetEngineTargetIndex(selectedIndex);
        }

        public int GetEngineStyleCount()
        {
            return fCommonLib.EngineStyleCount;
        }

        public string GetEngineStyleName(int index)
        {
            return fCommonLib.GetEngineStyleName(index);
        }

        public int GetSelectedEngineStyle()
        {
            return fCommonLib.SelectedEngineStyle;
        }

        public void SetEngineStyleIndex(int selectedIndex)
        {
            fCommonLib.SetEngineStyleIndex(selectedIndex);
        }

        /// <summary>
        /// Every exception from the translation step becomes false. Overwrite passes false to
        /// Translation, and insert passes true.
        /// </summary>
        public bool TranslationOverwrite()
        {
            try
            {
                return Translation(false);
            }
            catch
            {
                return false;
            }
        }

        public bool TranslationInsert()
        {
            try
            {
                return Translation(true);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Builds a cleaned copy one character at a time. Characters from space upward are kept,
        /// carriage return and lvxCodeCR become a newline, and tab becomes a space. Every other
        /// control character, including the inline-shape, footnote and comment codes and a bare
        /// line feed, is dropped.
        /// </summary>
        string AdjustTextString(string src)
        {
            string dst = "";

            try
            {
                if (src != null)
                {
                    int n = src.Length;

                    for (int i = 0; i < n; i++)
                    {
                        char c = src[i];

                        string ch = "";
                        if (c >= ' ')
                        {
                            ch = new String(c, 1);
                        }
                        else if (c == '\r')
                        {
                            ch = "\n";
                        }
                        else if (c == '\t')
                        {
                            ch = " ";
                        }
                        else if (c == lvxCodeCR)
                        {
                            ch = "\n";
                        }
                        else if (c == lvxCodeInlineShape)
                        {
                            ch = "";
                        }
                        else if (c == lvxCodeFootnote)
                        {
                            ch = "";
                        }
                        else if (c == lvxCodeComment)
                        {
                            ch = "";
                        }
                        else
                        {
                            ch = "";
                        }

                        dst += ch;
                    }
                }
            }
            catch
            {
            }
            // Null input gives an empty string. If an exception occurs partway, the text built so
            // far is returned.
            return dst;
        }

        /// <summary>
        /// Each launcher passes the current selection text to the matching CommonLib viewer and
        /// returns the library's result.
        /// </summary>
        public bool LaunchTranslationViewer()
        {
            string strsel = GetSelectedText();
            return fCommonLib.LaunchTranslationViewer(strsel);
        }

        public bool LaunchDictionaryViewer()
        {
            string strsel = GetSelectedText();
            return fCommonLib.LaunchDictionaryViewer(strsel);
        }

        public bool LaunchSearchTranslation()
        {
            string strsel = GetSelectedText();
            return fCommonLib.LaunchSearchTranslation(strsel);
        }

        public bool LaunchAddinSpeech()
        {
            string strsel = GetSelectedTextforSpeech();

            return fCommonLib.LaunchAddinSpeech(strsel);
        }

        /// <summary>
        /// The style manager is opened with an empty argument, so no selection is passed to it.
        /// </summary>
        public bool LaunchStyleManager()
        {
            return fCommonLib.LaunchStyleManager("");
        }

        public bool LaunchFontPrefsEditor()
        {
            return fCommonLib.LaunchFontPrefsEditor();
        }

        #endregion -- PUBLIC METHODS --

        #region -- private methods --

        private void InternalStartup()
        {
        }

        private bool IsDocumentOpen()
        {
            return true;
        }

        private string GetSelectedText()
        {
            string text = "";
            if (!IsDocumentOpen())
            {
                return "";
            }

            return text;
        }

        private string GetSelectedTextforSpeech()
        {
            string text = "";

            return text;
        }

        #endregion private methods  ---


        private void ExtentionForm_Activated(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// The reader thread starts on Shown rather than in the constructor, so the window handle
        /// already exists when the thread calls Invoke to open the list form or to log.
        /// </summary>
        private void ExtentionForm_Shown(object sender, EventArgs e)
        {
            HandleMessage();
        }

        /// <summary>
        /// This runs on the UI thread, called through Invoke by the reader thread. It shows
        /// TranslatiionForm without blocking and returns 1 at once. Once m_TranslationForm is set,
        /// later list requests do not open another form.
        /// </summary>
        internal int ShowDialog(int param)
        {
            m_TranslationForm = new TranslatiionForm(this);
            m_TranslationForm.Show();

            return 1;
        }
        /// <summary>
        /// Matches ShowDialog's signature so it can be passed to Control.Invoke.
        /// </summary>
        delegate int ShowDialogDelegate(int param);
        TranslatiionForm m_TranslationForm;

        #region -- Native message Handler for extention --

        /// <summary>
        /// The thread is a background thread, so it does not keep the process running after the
        /// form and the message loop end.
        /// </summary>
        void HandleMessage()
        {
            fTranslationThread = new Thread(new ThreadStart(TranslatorThreadProc));
            fTranslationThread.IsBackground = true;
            fTranslationThread.Start();
        }

        /// <summary>
        /// Each pass reads one native-messaging request: a 4-byte length followed by that many
        /// bytes of JSON. The loop goes on only while a request has set resulttype to
        /// EXTENTION_TRANSLATE_TRANSLIST, which only a list-translation request does. Any other
        /// request ends the thread after its single reply.
        /// </summary>
        void TranslatorThreadProc()
        {
            while (true)
            {
                string indata = "";
                int resulttype = 0;
                try
                {
                    Stream stdin = Console.OpenStandardInput();
                    int length = 0;
                    byte[] bytes = new byte[4];
                    // The 4-byte prefix is read in the machine's byte order, which is
                    // little-endian on Windows. For example, the bytes 1A 00 00 00 give a body
                    // length of 26.
                    stdin.Read(bytes, 0, 4);
                    length = BitConverter.ToInt32(bytes, 0);

                    if (SHOW_MESSAGE) AddTexttoTextbox("native host: len:" + length.ToString() + " OpenStandardStreamIn1\r\n");

                    for (int i = 0; i < length; i++)
                    {
                        int b = stdin.ReadByte();
                        if (b < 0) break;
                        indata = indata + (char)b;
                    }

                    if (SHOW_MESSAGE) AddTexttoTextbox("native host: " + indata + " OpenStandardStreamIn2\r\n");

                    if ((resulttype == EXTENTION_TRANSLATE_TRANSLIST) && (string.IsNullOrEmpty(indata))) continue;
                    // When the browser closes the pipe, the prefix read leaves the fresh byte
                    // array at zero, so the length is 0, the body is empty, and the thread exits
                    // here.
                    if (string.IsNullOrEmpty(indata)) break;

                    if (SHOW_MESSAGE) AddTexttoTextbox("input: " + indata + " HandleMessage\r\n");

                    LVJson lvjson_in = null;
                    // On a parse failure, CreateJSONObj has already shown its own error box. No
                    // reply is sent, and because resulttype is still 0, the loop ends after this
                    // pass.
                    if (CreateJSONObj(indata, out lvjson_in))
                    {
                        string outdata = "";
                        string str = " ";
                        switch (lvjson_in.type)
                        {
                            // The reply is a JSON array. It starts with a type-6 entry holding the
                            // selected pair index, the helper's file version and the product words
                            // joined by $LV$. Then comes one type-0 entry for each engine pair
                            // found in ExtentionConfig.TRANSRATE_ENGINE_PAIRS.
                            case EXTENTION_TRANSLATE_ENGINEPAIR:
                                var ver = System.Diagnostics.FileVersionInfo.GetVersionInfo(System.Reflection.Assembly.GetExecutingAssembly().Location);
                                string productName = "";
                                string productNames = "";
                                fCommonLib.GetProductName("ProductName", ref productName);
                                string[] valuesK = productName.Split(' ');
                                // The second word is taken when there is one. For example, "A B C"
                                // gives "B"; a name without a space leaves productNames empty.
                                if (valuesK.Length > 1) productNames = productName = valuesK[1];

                                // Each registry subkey name that contains VALROZA_PRODUCT is split
                                // on that text, and the first remaining piece must parse as an
                                // integer of at least 18. For example, the prefix followed by 19
                                // splits to "19", so that installation's ProductName is read.
                                string[] subkeys = null;
                                string[] delstr = { VALROZA_PRODUCT };
                                if (fCommonLib.GetSubKeyNames(ref subkeys) > 0)
                                {
                                    foreach (string ss in subkeys)
                                    {
                                        if (ss.IndexOf(VALROZA_PRODUCT) > -1)
                                        {
                                            string[] keyvals = ss.Split(delstr, System.StringSplitOptions.RemoveEmptyEntries);
                                            int val = 0;
                                            if (int.TryParse(keyvals[0], out val))
                                            {
                                                if (val >= 18)
                                                {
                                                    string productKName = "";
                                                    fCommonLib.InstalledInfo(ss, "ProductName", ref productKName);
                                                    if (productKName.Length > 0)
                                                    {
                                                        valuesK = productKName.Split(' ');
                                                        // productName now holds only the second word of the
                                                        // current product when it had one. An installed
                                                        // product whose second word is the same is skipped,
                                                        // so the current name is not listed twice.
                                                        if (valuesK.Length > 1 && valuesK[1] != productName)
                                                        {
                                                            productNames += "$LV$" + valuesK[1];
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                                // ver and verk are raw strings, so they pass through
                                // EscapeJsonString. msg is a bare number and needs no quotes.
                                outdata = "[ { \"type\": " + EXTENTION_TRANSLATE_SELECT_ENGINEPAIR.ToString() + ", \"msg\":" + GetSelectedEnginePair().ToString() + ", \"ver\":\"" + EscapeJsonString(ver.ProductVersion) + "\", \"verk\":\"" + EscapeJsonString(productNames) + "\" }";
                                for (int i = 0; i < fCommonLib.EnginePairCount; i++)
                                {
                                    str = fCommonLib.GetEnginePairName(i);
                                    // Every row whose column 1 equals the engine's name adds an
                                    // entry. A name found in several rows gives several entries,
                                    // and a name found in none is left out. msg carries column 0,
                                    // name is column 1 URI-encoded, and path is column 2 as
                                    // written.
                                    for (int j = 0; j < ExtentionConfig.TRANSRATE_ENGINE_PAIRS.GetLength(0); j++)
                                    {
                                        if (ExtentionConfig.TRANSRATE_ENGINE_PAIRS[j, 1].Equals(str))
                                        {
                                            outdata += ", ";
                                            outdata += "{" + string.Format(" \"type\": {0}, \"msg\": \"{1}\", \"name\": \"{2}\", \"path\": \"{3}\" ",
                                                EXTENTION_TRANSLATE_ENGINEPAIR, ExtentionConfig.TRANSRATE_ENGINE_PAIRS[j, 0],
                                                GlobalObject.encodeURIComponent(ExtentionConfig.TRANSRATE_ENGINE_PAIRS[j, 1]), ExtentionConfig.TRANSRATE_ENGINE_PAIRS[j, 2]) + "}";
                                        }
                                    }
                                }
                                // The array is closed even when no engine matches, which leaves
                                // just the selection entry.
                                outdata += " ]";

                                if (SHOW_MESSAGE) AddTexttoTextbox(string.Format("EXTENTION_TRANSLATE_ENGINEPAIR _out: {0}\r\n", outdata));
                                break;

                            // Styles are rebuilt before they are listed, so the count and names
                            // follow the current engine pair. The reply is a type-7 entry with the
                            // selected style index, followed by one type-1 entry per style with
                            // its URI-encoded name.
                            case EXTENTION_TRANSLATE_STYLE:
                                fCommonLib.InitializeStyles();
                                outdata = "[ { \"type\": " + EXTENTION_TRANSLATE_SELECT_STYLE.ToString() + ", \"msg\":" + GetSelectedEngineStyle().ToString() + " }";
                                for (int i = 0; i < fCommonLib.EngineStyleCount; i++)
                                {
                                    outdata += ", ";
                                    outdata += "{" + string.Format(" \"type\": {0}, \"msg\": \"{1}\" ",
                                        EXTENTION_TRANSLATE_STYLE, GlobalObject.encodeURIComponent(fCommonLib.GetEngineStyleName(i))) + "}";
                                }
                                outdata += " ]";

                                if (SHOW_MESSAGE) AddTexttoTextbox(string.Format("EXTENTION_TRANSLATE_STYLE _out: {0}\r\n", outdata));
                                break;

                            // Escaped quotes are unescaped before translation and escaped again in
                            // the result. The whole result is then URI-encoded, so each quote
                            // reaches the extension as %5C%22. Setting resulttype to this type ends
                            // the loop after this reply.
                            case EXTENTION_TRANSLATE_TRANS:
                                resulttype = EXTENTION_TRANSLATE_TRANS;
                                lvjson_in.msg = lvjson_in.msg.Replace("\\\"", "\"");
                                string transt = fCommonLib.SyncTranslate(lvjson_in.msg);
                                transt = transt.Replace("\"", "\\\"");
                                if (SHOW_MESSAGE) AddTexttoTextbox(string.Format("SyncTranslate transt: {0}\r\n", transt));

                                lvjson_in.msg = GlobalObject.encodeURIComponent(transt);
                                // msg is already URI-encoded, so only key is JSON-escaped. A
                                // missing key becomes an empty string through EscapeJsonString.
                                outdata = "{" + string.Format(" \"type\": {0}, \"msg\": \"{1}\", \"key\": \"{2}\" ",
                                    lvjson_in.type, lvjson_in.msg, EscapeJsonString(lvjson_in.key)) + "}";
                                break;

                            // Invoke blocks the reader thread until ShowDialog has run on the UI
                            // thread, so the form exists before the first list translation starts.
                            case EXTENTION_TRANSLATE_TRANSLIST:
                                if (m_TranslationForm == null)
                                {
                                    ShowDialogDelegate showdlg = new ShowDialogDelegate(this.ShowDialog);
                                    this.Invoke(showdlg, new object[] { 0 });
                                }

                                resulttype = EXTENTION_TRANSLATE_TRANSLIST;

                                //Unihex文字列をunicode文字列に変換
                                string msgt = Regex.Replace(lvjson_in.msg, @"\\u(?<code>[0-9a-fA-F]{4})", new MatchEvaluator(ReplacetoStr));

                                // With logging on, each STOP message box holds the reader thread
                                // until it is dismissed, so the translation waits for the user.
                                if (SHOW_MESSAGE)
                                {
                                    AddTexttoTextbox(string.Format("SyncTranslate before msg:{0}\r\n", msgt));
                                    System.Windows.Forms.MessageBox.Show("STOP", "STOP");
                                }
                                msgt = fCommonLib.SyncTranslate(msgt, 1);
                                if (SHOW_MESSAGE)
                                {
                                    AddTexttoTextbox(string.Format("SyncTranslate before msg:{0}\r\n", msgt));
                                    System.Windows.Forms.MessageBox.Show("STOP", "STOP");
                                }

                                //unicode文字列をUnihex文字列に変換
                                lvjson_in.msg = ReplacetoUnihex(msgt);
                                outdata = "{" + string.Format(" \"type\": {0}, \"msg\": \"{1}\", \"key\": \"{2}\" ",
                                    lvjson_in.type, lvjson_in.msg, EscapeJsonString(lvjson_in.key)) + "}";

                                break;

                            // msg arrives URI-encoded and is decoded first. A key or msg that is
                            // missing, or a value that is not a number for SET_PAIR or SET_STYLE,
                            // throws. The outer catch then shows an error box, no reply is sent,
                            // and the loop ends.
                            case EXTENTION_TRANSLATE_RAGISTRY:
                                lvjson_in.msg = GlobalObject.decodeURIComponent(lvjson_in.msg);
                                if (lvjson_in.key.Equals("SET_PAIR"))
                                {
                                    // SET_PAIR saves status and rebuilds styles before it answers
                                    // with the same array as the style request, so the extension
                                    // gets the style list that belongs to the new pair.
                                    SetEnginePairIndex(int.Parse(lvjson_in.msg));
                                    fCommonLib.SaveEngineStatus(fRegistrySubkey);
                                    fCommonLib.InitializeStyles();
                                    outdata = "[ { \"type\": " + EXTENTION_TRANSLATE_SELECT_STYLE.ToString() + ", \"msg\":" + GetSelectedEngineStyle().ToString() + " }";
                                    for (int i = 0; i < fCommonLib.EngineStyleCount; i++)
                                    {
                                        outdata += ", ";
                                        outdata += "{" + string.Format(" \"type\": {0}, \"msg\": \"{1}\" ",
                                            EXTENTION_TRANSLATE_STYLE, GlobalObject.encodeURIComponent(fCommonLib.GetEngineStyleName(i))) + "}";
                                    }
                                    outdata += " ]";
                                    if (SHOW_MESSAGE) AddTexttoTextbox(string.Format("EXTENTION_TRANSLATE_STYLE _out: {0}\r\n", outdata));
                                }
                                else
                                {
                                    if (lvjson_in.key.Equals("SET_STYLE"))
                                    {
                                        SetEngineStyleIndex(int.Parse(lvjson_in.msg));
                                    }
                                    else if (lvjson_in.key.Equals("SET_CONFIG"))
                                    {
                                        // The message must have exactly one $LV$ between a name
                                        // and a value. For example, "name$LV$x" sets name to x.
                                        // With no separator or with several, the config is left
                                        // alone, but the echo reply is still sent.
                                        string[] sdelim = { "$LV$" };
                                        string[] values = lvjson_in.msg.Split(sdelim, System.StringSplitOptions.None);
                                        if (values.Length == 2)
                                        {
                                            fCommonLib.SetConfig(values[0], values[1]);
                                        }
                                    }
                                    else if (lvjson_in.key.Equals("GET_CONFIG"))
                                    {
                                        // values[1] is passed by ref and replaced with the stored
                                        // value. For example, "name$LV$" can come back as
                                        // "name$LV$x", with the whole string JSON-escaped in the
                                        // reply.
                                        string[] sdelim = { "$LV$" };
                                        string[] values = lvjson_in.msg.Split(sdelim, System.StringSplitOptions.None);
                                        if (values.Length == 2)
                                        {
                                            fCommonLib.GetConfig(values[0], ref values[1]);
                                            lvjson_in.msg = values[0] + sdelim[0] + values[1];
                                        }
                                    }
                                    outdata = "{" + string.Format(" \"type\": {0}, \"msg\": \"{1}\", \"key\": \"{2}\" ",
                                        lvjson_in.type, EscapeJsonString(lvjson_in.msg), EscapeJsonString(lvjson_in.key)) + "}";
                                    // Status is saved after every key other than SET_PAIR,
                                    // including the read-only GET_CONFIG.
                                    fCommonLib.SaveEngineStatus(fRegistrySubkey);
                                }
                                break;

                            // Each known key does its action and answers with msg OK. An unknown
                            // key leaves outdata empty, and StdOuttoChrome writes nothing for an
                            // empty string, so the extension gets no reply.
                            case EXTENTION_TRANSLATE_LAUNCH:
                                switch (lvjson_in.key)
                                {
                                    case "stylemanager":
                                        LaunchStyleManager();
                                        outdata = "{" + string.Format(" \"type\": {0}, \"msg\": \"OK\", \"key\": \"\" ",
                                            lvjson_in.type) + "}";
                                        break;
                                    case "selecttranslationassistant":
                                        fCommonLib.SendToTA(Regex.Replace(lvjson_in.msg, @"\\u(?<code>[0-9a-fA-F]{4})",
                                            new MatchEvaluator(ReplacetoStr)).Replace("\\", ""));
                                        outdata = "{" + string.Format(" \"type\": {0}, \"msg\": \"OK\", \"key\": \"\" ",
                                            lvjson_in.type) + "}";
                                        break;
                                    case "selectsearchdictionary":
                                        fCommonLib.LaunchDictionaryViewer(Regex.Replace(lvjson_in.msg, @"\\u(?<code>[0-9a-fA-F]{4})",
                                            new MatchEvaluator(ReplacetoStr)).Replace("\\", ""));
                                        outdata = "{" + string.Format(" \"type\": {0}, \"msg\": \"OK\", \"key\": \"\" ",
                                            lvjson_in.type) + "}";
                                        break;
                                    case "selectspeech":
                                        fCommonLib.LaunchAddinSpeech(Regex.Replace(lvjson_in.msg, @"\\u(?<code>[0-9a-fA-F]{4})",
                                            new MatchEvaluator(ReplacetoStr)).Replace("\\", ""));
                                        outdata = "{" + string.Format(" \"type\": {0}, \"msg\": \"OK\", \"key\": \"\" ",
                                            lvjson_in.type) + "}";
                                        break;
                                    // SetCallDotJSON throws when the message is too short, is not
                                    // a number after its first two characters, or points to a
                                    // missing template. In those cases the outer catch replaces
                                    // the OK reply with an error box.
                                    case "changekoryaera":
                                        SetCallDotJSON(lvjson_in.msg);
                                        outdata = "{" + string.Format(" \"type\": {0}, \"msg\": \"OK\", \"key\": \"\" ",
                                           lvjson_in.type) + "}";
                                        break;
                                    // The OK reply is written after the close thread starts. That
                                    // thread only sets up the timer, which closes the form on the
                                    // UI thread later.
                                    case "closeapp":
                                        fCloseThread = new Thread(new ThreadStart(CloseThreadProc));
                                        fCloseThread.IsBackground = true;
                                        fCloseThread.Start();
                                        outdata = "{" + string.Format(" \"type\": {0}, \"msg\": \"OK\", \"key\": \"{1}\" ",
                                           lvjson_in.type, lvjson_in.key) + "}";
                                        break;
                                }
                                break;
                            // Types 6 and 7 appear only at the head of reply arrays. Received as
                            // requests, they get no reply.
                            case EXTENTION_TRANSLATE_SELECT_ENGINEPAIR:
                                break;
                            case EXTENTION_TRANSLATE_SELECT_STYLE:
                                break;
                        }

                        // Skipped once StopTranlation has cleared the flag, because it has already
                        // sent its own stop message.
                        if (fbThreading)
                        {
                            StdOuttoChrome(outdata);
                        }
                    }
                }
                catch (System.Exception e)
                {
                    // An abort raised by StopTranlation lands here too. The cleared flag keeps it
                    // from showing an error box.
                    if (fbThreading)
                    {
                        System.Windows.Forms.MessageBox.Show("Native host ERROR:" + e.Message, lvxAppName);
                    }
                }
                // resulttype is reset to 0 at the top of every pass. A list-translation request
                // keeps the loop going even if it throws after setting resulttype. Every other
                // request, or a parse failure, ends the thread here.
                if (resulttype != EXTENTION_TRANSLATE_TRANSLIST) break;
            }//while
        }

        private static string EscapeJsonString(string s)
        {
            if (string.IsNullOrEmpty(s)) return s ?? "";
            StringBuilder sb = new StringBuilder(s.Length);
            foreach (char c in s)
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    default:
                        if (c < ' ') sb.AppendFormat("\\u{0:X4}", (int)c);
                        else sb.Append(c);
                        break;
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// The timer callback runs once, 7000 ms later, after the reply has gone out. The field
        /// keeps the timer from being collected before then.
        /// </summary>
        private void CloseThreadProc()
        {
            TimerCallback callback = new TimerCallback(CloseApp);
            fCloseTimer = new System.Threading.Timer(callback, null, 7000, Timeout.Infinite);
        }

        private string ReplacetoUnihex(string str)
        {
            string s = "";
            UnicodeEncoding ue = new UnicodeEncoding();
            byte[] bytes = ue.GetBytes(str);
            for (int i = 0; i < bytes.Length; i += 2)
            {
                s += string.Format("\\u{0:X2}{1:X2}", bytes[i + 1], bytes[i]);
            }
            return s;
        }

        private string ReplacetoStr(Match m)
        {
            string hexNumber = m.Groups["code"].Value;
            int num = System.Convert.ToInt32(hexNumber, 16); // 数値型変換
            return ((char)num).ToString();
        } // functionReplacetoStr


        /// <summary>
        /// 確認用Textエリアへ文字の追加
        /// </summary>
        /// <param name="s">追加するデータ</param>
        private void AddTexttoTextbox(string s)
        {
            // The reader thread logs as well; the text box is changed on the UI thread only.
            if (InvokeRequired) { Invoke(new Action<string>(AddTexttoTextbox), s); return; }
            textBox1.Text += s;
            textBox1.SelectionStart = textBox1.Text.Length;
            // Moving focus and the caret to the end keeps the newest log line in view.
            textBox1.Focus();
            textBox1.ScrollToCaret();
        }

        private void CloseApp(Object o)
        {
            // The timer thread hands the close to the UI thread.
            if (InvokeRequired) { BeginInvoke(new Action<Object>(CloseApp), o); return; }
            this.Close();
        }

        /// <summary>
        /// System.Thread(翻訳処理)の中止実施
        /// </summary>
        public void StopTranlation()
        {
            // Acts only while the reader thread is alive. The flag is cleared before Abort so the
            // unwinding thread shows no box and sends no reply. The $LVSTOPLV$ message with the
            // list type is then written from the caller's thread in its place.
            if ((fTranslationThread != null) && (fTranslationThread.IsAlive))
            {
                fbThreading = false;
                fTranslationThread.Abort();
                fTranslationThread = null;
                StdOuttoChrome("{" + string.Format(" \"type\": {0}, \"msg\": \"$LVSTOPLV$\", \"key\": \"\" ",
                    EXTENTION_TRANSLATE_TRANSLIST) + "}");
            }
        }


        /// <summary>
        /// 呼び出しJSONファイルの変更
        /// 
        /// インストール先は、レジストリから抽出のため製品名が必須
        /// </summary>
        private void CallDotJSON()
        {
            // Without an InstallFolder for the installed product, nothing is written or
            // registered. The written manifest takes its name, description, type and origins from
            // fixed text; only its path comes from the install folder, pointing at
            // DotNetModules\ExtentionHelper.exe.
            string path = "";
            fCommonLib.GetProductName("InstallFolder", ref path);
            if (!string.IsNullOrEmpty(path))
            {
                string corpPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData) + @"\DalleTia_Corp\Valroza_Chrome";
                string fullPath = corpPath + @"\call.json";
                string loadPath = path + @"\Chrome\call.json";
                StreamReader sr = null;
                StreamWriter sw = null;
                // This runs outside the try, so a failure here goes to the constructor's catch and
                // not to this method's error box.
                if (!Directory.Exists(corpPath)) Directory.CreateDirectory(corpPath);
                try
                {
                    if (File.Exists(loadPath))
                    {
                        sr = new StreamReader(loadPath, Encoding.GetEncoding("UTF-8"));
                        CALLJson calljson = null;
                        if (CreateCALLJSONObj(sr.ReadToEnd(), out calljson))
                        {
                            calljson.path = path + @"\DotNetModules\ExtentionHelper.exe";
                            // Backslashes are doubled because the path is pasted straight into
                            // JSON text. For example, C:\App becomes C:\\App in the file.
                            calljson.path = calljson.path.Replace("\\", "\\\\");
                            sw = new StreamWriter(new FileStream(fullPath, FileMode.Create, FileAccess.Write));
                            sw.Write("{ \"name\": \"jp.co.dalletia.trans.valroza\", \"description\": " +
                                                       "\"コリャ英和！翻訳 拡張機能\", \"path\": \"" + calljson.path + "\", \"type\": \"stdio\", " +
                                                       "\"allowed_origins\": " + CHROME_EXTENTION_VALROZA_ID +
                                                       "}");
                            sw.Flush();
                            sw.Close();
                        }
                        sr.Close();
                    }
                    // Registration runs whenever nothing above threw, even when the template was
                    // missing and no manifest was written in this run.
                    fCommonLib.SetChromeNativeMessage(fullPath);
                }
                catch (System.Exception e)
                {
                    MessageBox.Show("CALL_DOT_JSON ERROR:" + e.Message, lvxAppName);
                }
                finally
                {
                    // The normal path has already closed these streams. Closing a StreamReader or
                    // StreamWriter a second time has no further effect.
                    if (sw != null) sw.Close();
                    if (sr != null) sr.Close();
                }
            }
        }
        /// <summary>
        /// The era string loses its first two characters, and the number left plus one picks the
        /// product subkey. For example, "ab18" gives VALROZA_PRODUCT followed by 19, and that
        /// installation's InstallFolder decides where the template is read from.
        /// </summary>
        private void SetCallDotJSON(string era)
        {
            string version = (int.Parse(era.Substring(2)) + 1).ToString();
            string productnames = VALROZA_PRODUCT + version;
            string path = "";//インストール情報の取得
            fCommonLib.InstalledInfo(productnames, "InstallFolder", ref path);

            if (!string.IsNullOrEmpty(path))
            {
                string corpPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData) + @"\DalleTia_Corp\Valroza_Chrome";
                string fullPath = corpPath + @"\call.json";
                string loadPath = path + @"\Chrome\call.json";
                // Unlike CallDotJSON, a missing template throws out of this method, and this
                // method never calls SetChromeNativeMessage.
                if (!File.Exists(loadPath))
                {
                    throw new FileNotFoundException();
                }
                StreamReader sr = null;
                StreamWriter sw = null;
                if (!Directory.Exists(corpPath)) Directory.CreateDirectory(corpPath);
                try
                {
                    sr = new StreamReader(loadPath, Encoding.GetEncoding("UTF-8"));
                    CALLJson calljson = null;
                    if (CreateCALLJSONObj(sr.ReadToEnd(), out calljson))
                    {
                        calljson.path = path + @"\DotNetModules\ExtentionHelper.exe";
                        calljson.path = calljson.path.Replace("\\", "\\\\");
                        sw = new StreamWriter(new FileStream(fullPath, FileMode.Create, FileAccess.Write));
                        sw.Write("{ \"name\": \"jp.co.dalletia.trans.valroza\", \"description\": " +
                                                   "\"コリャ英和！翻訳 拡張機能\", \"path\": \"" + calljson.path + "\", \"type\": \"stdio\", " +
                                                   "\"allowed_origins\": " + CHROME_EXTENTION_VALROZA_ID +
                                                   "}");
                        sw.Flush();
                        sw.Close();
                    }
                    sr.Close();
                }
                catch (System.Exception e)
                {
                    MessageBox.Show("CALL_DOT_JSON ERROR:" + e.Message, lvxAppName);
                }
                finally
                {
                    if (sw != null) sw.Close();
                    if (sr != null) sr.Close();
                }
            }
        }
        /// <summary>
        /// The string is turned back into UTF-16 bytes, which DataContractJsonSerializer accepts as
        /// input. On failure, an error box is shown from the calling thread, and lvjson is null
        /// with a false result.
        /// </summary>
        private bool CreateJSONObj(string JSON, out LVJson lvjson)
        {
            try
            {
                DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(LVJson));
                byte[] bytes = Encoding.Unicode.GetBytes(JSON);
                MemoryStream mem = new MemoryStream(bytes);
                lvjson = (LVJson)serializer.ReadObject(mem);
                if (SHOW_MESSAGE) AddTexttoTextbox(string.Format("CreateJSONObj type:{0}, msg:{1}, key:{2}\r\n", lvjson.type, lvjson.msg, lvjson.key));
                return true;
            }
            catch (System.Exception e)
            {
                lvjson = null;
                MessageBox.Show("CreateJSONObj ERROR:" + e.Message);
                return false;
            }
        }
        /// <summary>
        /// Used only to check that the template manifest parses. On failure, an error box is shown
        /// and the manifest is not rewritten.
        /// </summary>
        private bool CreateCALLJSONObj(string JSON, out CALLJson lvjson)
        {
            try
            {
                DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(CALLJson));
                byte[] bytes = Encoding.Unicode.GetBytes(JSON);
                MemoryStream mem = new MemoryStream(bytes);
                lvjson = (CALLJson)serializer.ReadObject(mem);
                return true;
            }
            catch (System.Exception e)
            {
                lvjson = null;
                MessageBox.Show(e.Message, "CreateCALLJSONObj ERROR");
                return false;
            }
        }
        /// <summary>
        /// This is the native-messaging framing: a 4-byte length in machine byte order, then the
        /// UTF-8 body. The length counts bytes, not characters, so "é" adds 2. An empty string
        /// writes nothing, not even a prefix.
        /// </summary>
        private void StdOuttoChrome(string outjson)
        {
            if (!string.IsNullOrEmpty(outjson))
            {
                if (SHOW_MESSAGE) AddTexttoTextbox(string.Format("encodeURIComponent outjson:{0} END\r\n", outjson));

                byte[] bytes = System.Text.Encoding.UTF8.GetBytes(outjson);

                Stream stdout = Console.OpenStandardOutput();
                stdout.Write(BitConverter.GetBytes(bytes.Length), 0, 4);
                stdout.Write(bytes, 0, bytes.Length);
            }
        }

        #endregion

        #region -- dispose, attributes, et al --
        /// <summary>
        /// Releases resources used by the Form.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Designer layout: a 590 by 374 multiline log box in a 614 by 539 client area, with no
        /// taskbar button and no minimise or maximise boxes.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ExtentionForm));
            this.textBox1 = new System.Windows.Forms.TextBox();
            this.SuspendLayout();
            // textBox1
            this.textBox1.Location = new System.Drawing.Point(12, 12);
            this.textBox1.Multiline = true;
            this.textBox1.Name = "textBox1";
            this.textBox1.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.textBox1.Size = new System.Drawing.Size(590, 374);
            this.textBox1.TabIndex = 0;
            // ExtentionForm
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CausesValidation = false;
            this.ClientSize = new System.Drawing.Size(614, 539);
            this.Controls.Add(this.textBox1);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "ExtentionForm";
            this.ShowInTaskbar = false;
            this.Text = "ExtentionForm";
            this.Activated += new System.EventHandler(this.ExtentionForm_Activated);
            this.Shown += new System.EventHandler(this.ExtentionForm_Shown);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion

        private System.ComponentModel.IContainer components;
        private TextBox textBox1;

        /// <summary>
        /// Control-character codes that AdjustTextString maps or drops.
        /// </summary>
        const int lvxCodeInlineShape = 0x01;
        const int lvxCodeFootnote = 0x02;
        const int lvxCodeComment = 0x05;
        const int lvxCodeTAB = 0x09;
        const int lvxCodeCR = 0x0b;
        const int lvxCodeCRLF = 0x0d;
        /// <summary>
        /// Message type codes shared with the extension. Types 0 to 5 select a request case, and 6
        /// and 7 head the engine-pair and style reply arrays.
        /// </summary>
        const int EXTENTION_TRANSLATE_ENGINEPAIR = 0;//KEY_ENGINEPAIR_DIALOG_DLL
        const int EXTENTION_TRANSLATE_STYLE = 1;//KEY_STYLE_DIALOG_DLL
        const int EXTENTION_TRANSLATE_TRANS = 2;//KEY_TRANSLATE_DEFAULT
        const int EXTENTION_TRANSLATE_TRANSLIST = 3;//KEY_TRANSLATE_LIST
        const int EXTENTION_TRANSLATE_RAGISTRY = 4;//KEY_REGISTORY_EDITOR
        const int EXTENTION_TRANSLATE_LAUNCH = 5;//KEY_LAUNCH_DEFAULT
        const int EXTENTION_TRANSLATE_SELECT_ENGINEPAIR = 6;//KEY_ENGINEPAIR_SELECT
        const int EXTENTION_TRANSLATE_SELECT_STYLE = 7;//KEY_STYLE_SELECT
        const string lvxAppName = "コリャ英和！ 翻訳拡張機能";

        /// <summary>
        /// Shape of every request: type selects the case, msg carries the payload, and key holds
        /// the sub-command or a value echoed in the reply. Members missing from the JSON keep their
        /// defaults, 0 or null.
        /// </summary>
        [DataContract]
        internal class LVJson
        {
            [DataMember(Name = "type")]
            internal int type { get; set; }
            [DataMember(Name = "msg")]
            internal string msg { get; set; }
            [DataMember(Name = "key")]
            internal string key { get; set; }
        }
        /// <summary>
        /// Only parsed to check the template. path is overwritten before the manifest is written.
        /// </summary>
        [DataContract]
        internal class CALLJson
        {
            [DataMember(Name = "name")]
            internal string name { get; set; }
            [DataMember(Name = "description")]
            internal string description { get; set; }
            [DataMember(Name = "path")]
            internal string path { get; set; }
            [DataMember(Name = "type")]
            internal string type { get; set; }
            [DataMember(Name = "allowed_origins")]
            internal string[] allowed_origins { get; set; }
        }
        /// <summary>
        /// Static switch read by CreateParams and every logging call. When true, the window shows
        /// its log box, and the list path pauses on message boxes.
        /// </summary>
        public static bool SHOW_MESSAGE = false;
        /// <summary>
        /// Read once, in the constructor, to decide whether CallDotJSON runs.
        /// </summary>
        public static bool CALL_DOT_JSON = false;
        /// <summary>
        /// Inserted as written as the allowed_origins JSON array in the written manifest.
        /// </summary>
        private const string CHROME_EXTENTION_VALROZA_ID = "[ \"chrome-extension://EXTENSION_ID_PLACEHOLDER/\" ]";
        /// <summary>
        /// Registry subkey used for loading and saving engine status.
        /// </summary>
        const string fRegistrySubkey = "Trans";
        /// <summary>
        /// Prefix of registry subkey names that are followed by a version number. It is used both
        /// to scan installed versions and to build the subkey name in SetCallDotJSON.
        /// </summary>
        const string VALROZA_PRODUCT = "ValrozaV";
        /// <summary>
        /// Created once in InitCommonLibrary and then used from both the UI thread and the reader
        /// thread.
        /// </summary>
        CommonLibrary.CommonLib fCommonLib;
        /// <summary>
        /// Set when the form is shown and cleared by StopTranlation after it aborts the thread.
        /// </summary>
        Thread fTranslationThread;
        Thread fCloseThread;
        /// <summary>
        /// Held so the one-shot close timer stays reachable until it fires.
        /// </summary>
        System.Threading.Timer fCloseTimer;
        bool IsEngineEnable = false;
        long fGlobalErrorId = 0;
        #endregion
    }
    #endregion PUBLIC CLASS ExtentionForm : Form ----
}
#pragma warning restore 1591
