/*
 * Runs as a Chrome native-messaging host behind a hidden WinForms window. Once the form is shown,
 * a background thread reads length-prefixed JSON requests from standard input, dispatches each one
 * by its numeric type to the translation library held in fCommonLib, and writes the reply to
 * standard output with the same 4-byte length prefix. Requests can list engine pairs and styles,
 * translate text, read or change stored settings, and launch helper tools. The loop keeps reading
 * only after a list-translation request and otherwise stops after one request. Work on the UI,
 * such as the debug text box, the translation window and closing, is passed to the form's thread
 * with Invoke or BeginInvoke. CallDotJSON and SetCallDotJSON rewrite the host manifest that names
 * this executable.
 */
using System;
using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using System.Security.Permissions;
using System.IO;
using System.Runtime.Serialization;
using Microsoft.JScript;

namespace ExtentionHelper
{
    /// <summary>
    /// The form stays out of sight unless SHOW_MESSAGE is set. It still supplies a window thread
    /// for the Invoke calls and a Shown event that starts the reader thread. ComVisible(true) makes
    /// the public getters, setters and launch methods visible to COM, and the FullTrust demand
    /// requires every caller to be fully trusted.
    /// </summary>
    [System.Runtime.InteropServices.ComVisible(true)]
    [PermissionSetAttribute(System.Security.Permissions.SecurityAction.Demand, Name = "FullTrust")]
    public class ExtentionForm : Form
    {
        /// <summary>
        /// This JSON array text is inserted verbatim as the allowed_origins value of the written
        /// manifest, so it must remain a valid JSON array of extension origins.
        /// </summary>
        private const string CHROME_EXTENTION_KORYA_ID = "[ \"chrome-extension://<CHROME_EXTENSION_ID>/\" ]";
        /// <summary>
        /// Key name passed to both LoadEngineStatus and SaveEngineStatus, so every load and save
        /// uses the same stored location.
        /// </summary>
        private const string fRegistrySubkey = "Trans";

        private const string KORYA_PRODUCT = "KoryaV";


        private const int lvxCodeInlineShape = 1; // Control character in the engine (cannot be translated)
        private const int lvxCodeFootnote = 2; // Footnote in the engine (cannot be translated)
        private const int lvxCodeComment = 5; // Comment in the engine (cannot be translated)
        /// <summary>
        /// AdjustTextString tests tab and carriage return as character literals and maps code 11 to
        /// a newline, so these two constants are listed for reference beside the engine codes.
        /// </summary>
        private const int lvxCodeTAB = 9;
        private const int lvxCodeCR = 11; // Old Mac type (Shift + LineFeed) line feed code (translate to newline code string))
        private const int lvxCodeCRLF = 13; // Windows type line feed code

        /// <summary>
        /// Values of the JSON "type" field. Requests use 0 to 5, and TranslatorThreadProc switches
        /// on them. Values 6 and 7 appear only in the leading object of a reply, where they mark
        /// the currently selected pair or style index.
        /// </summary>
        private const int EXTENTION_TRANSLATE_ENGINEPAIR = 0;
        private const int EXTENTION_TRANSLATE_STYLE = 1;
        private const int EXTENTION_TRANSLATE_TRANS = 2;
        private const int EXTENTION_TRANSLATE_TRANSLIST = 3;
        private const int EXTENTION_TRANSLATE_RAGISTRY = 4;
        private const int EXTENTION_TRANSLATE_LAUNCH = 5;
        private const int EXTENTION_TRANSLATE_SELECT_ENGINEPAIR = 6;       
        private const int EXTENTION_TRANSLATE_SELECT_STYLE = 7;       

        /// <summary>
        /// Edition codes that GetProductNameUseChromeEx sets and ShowOtherProduct tests. TYPE_NON
        /// is the caller's starting value and stays when no known edition text is found.
        /// </summary>
        private const int TYPE_NON = 100;
        private const int TYPE_900 = 101;
        private const int TYPE_10 = 102;
        private const int TYPE_900_10 = 103;
        private const int TYPE_1000V2 = 104;
        private const int TYPE_10V2 = 105;
        private const int TYPE_900_10V2 = 106;
        private const int TYPE_1000V2_10 = 107;
        private const int TYPE_1000V2_10V2 = 108;

        /// <summary>
        /// Caption used by most of the message boxes this form shows.
        /// </summary>
        private const string lvxAppName = "一発翻訳！拡張機能";

        /// <summary>
        /// When true, the window is created normally (see CreateParams) and each stage of request
        /// handling is logged to textBox1. The list-translation branch also pauses on a modal
        /// "STOP" box before and after translating.
        /// </summary>
        public static bool SHOW_MESSAGE = false;
        /// <summary>
        /// When true, the constructor rewrites and registers the host manifest through CallDotJSON
        /// right after the library is set up.
        /// </summary>
        public static bool CALL_DOT_JSON = false;

        /// <summary>
        /// Library wrapper created once in InitCommonLibrary. Every getter, setter and request
        /// branch uses it, so none of them may run before construction has finished.
        /// </summary>
        private CommonLibrary.CommonLib fCommonLib;
        /// <summary>
        /// Created on the UI thread for the first list-translation request. Once set it is
        /// non-null, so later requests reuse the same window.
        /// </summary>
        private TranslatiionForm m_TranslationForm = null;

        /// <summary>
        /// Reader thread started from the Shown handler. StopTranlation aborts it and sets this
        /// field back to null.
        /// </summary>
        private System.Threading.Thread fTranslationThread;
        private System.Threading.Thread fCloseThread;
        /// <summary>
        /// Kept in a field so the one-shot close timer stays referenced until its callback has
        /// fired.
        /// </summary>
        private System.Threading.Timer fCloseTimer;
        /// <summary>
        /// Only StopTranlation clears this flag. While it is false, the reader thread sends no
        /// replies and shows no error boxes.
        /// </summary>
        private bool fbThreading = true;

        private bool IsEngineEnable;
        private long fGlobalErrorId;

        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.TextBox textBox1;


        /// <summary>
        /// When SHOW_MESSAGE is off, the window gets zero width and height and replaced style bits.
        /// It is not seen, but it still gets a handle and the Shown event that starts request
        /// handling.
        /// </summary>
        protected override CreateParams CreateParams
        {
            [SecurityPermission(System.Security.Permissions.SecurityAction.Demand, Flags = SecurityPermissionFlag.UnmanagedCode)]
            get
            {
                 CreateParams cp = base.CreateParams;
                 if (ExtentionForm.SHOW_MESSAGE != true)
                 {
                     cp.ExStyle = 0x80;
                     cp.Style = unchecked((int)0x90090000);
                     cp.Width = 0;
                     cp.Height = 0;
                 }
                return cp;
            }
        }

        /// <summary>
        /// InitializeComponent runs first because AddTexttoTextbox writes to textBox1. A failure in
        /// library setup or in the manifest rewrite is reported in a box and the form still opens,
        /// so fCommonLib may be null or only partly set up afterwards.
        /// </summary>
        public ExtentionForm()
        {
            InitializeComponent();

            try
            {
                this.InitCommonLibrary();

                if (ExtentionForm.CALL_DOT_JSON == true)
                {
                    CallDotJSON();
                }
            }
            catch (Exception e)
            {
                MessageBox.Show("Extention ERROR:" + e.Message, ExtentionForm.lvxAppName);
            }
        }

        /// <summary>
        /// The null check means a second call does nothing once the library object exists, even
        /// when one of the steps below threw on the first call.
        /// </summary>
        public void InitCommonLibrary()
        {
            try
            {
                if (fCommonLib == null)
                {
                    fCommonLib = new CommonLibrary.CommonLib();

                    // Order of setup: the stored status is loaded, engines and then styles are
                    // initialised, availability is cached in IsEngineEnable, and finally the
                    // status is saved back under the same key.
                    LoadSettings();
                    InitializeEngines();
                    InitializeStyles();

                    IsEngineEnable = IsEngineAvailable();

                    fCommonLib.SaveEngineStatus(ExtentionForm.fRegistrySubkey);
                }
            }
            catch (Exception e)
            {
                MessageBox.Show("Extention ERROR:" + e.Message, ExtentionForm.lvxAppName);
            }
        }

        /// <summary>
        /// Always returns true. Any failure inside LoadEngineStatus reaches the caller as an
        /// exception instead.
        /// </summary>
        public bool LoadSettings()
        {
            fCommonLib.LoadEngineStatus(ExtentionForm.fRegistrySubkey);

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
        /// Shows the message selected by fGlobalErrorId in an information box. Ids outside 0 to 9
        /// and the switch's default case both give the same generic text.
        /// </summary>
        void ErrorMsgDisplay()
        {
            string strMsg = null;

            long errId = fGlobalErrorId;
            if (errId <= 9 && errId >= 0)
            {
                switch ((int)errId)
                {
                    case 0: strMsg = "ブックが開いていません"; break;
                    case 1: strMsg = "何も選択されていません"; break;
                    case 2: strMsg = "選択範囲内に翻訳対象がありません"; break;
                    case 3: strMsg = "文字だけ選択してください。"; break;
                    case 4: strMsg = "対象不明な選択。翻訳できません"; break;
                    case 5: strMsg = "翻訳エンジン初期化できません"; break;
                    case 6: strMsg = "翻訳中にエラーが発生しました"; break;
                    case 7: strMsg = "ユーザにより中断されました"; break;
                    case 8: strMsg = "選択範囲が複数存在しています"; break;
                    case 9: strMsg = "翻訳対象となる選択範囲が広すぎます"; break;
                    default: strMsg = "原因不明エラー"; break;
                }
            }
            else
            {
                strMsg = "原因不明エラー";
            }
            MessageBox.Show(strMsg, ExtentionForm.lvxAppName, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
        }

        bool Translation(bool bInsert)
        {
            return true;
        }

        /// <summary>
        /// The getters and setters from here on pass straight through to fCommonLib. Indexes are
        /// positions in the library's lists, and no range check is done at this level.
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
        /// Any exception thrown by Translation is turned into a false result here;
        /// TranslationInsert below does the same.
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
        /// Copies src while keeping printable characters (code 32 and above). It turns carriage
        /// return and code 11 into a newline, turns tab into a space, and drops every other control
        /// character, including newline itself. For example, "a", carriage return, tab, "b" becomes
        /// "a", newline, space, "b". A null src gives "". An exception part-way through returns
        /// what had been built so far.
        /// </summary>
        string AdjustTextString(string src)
        {
            string dest = "";

            try
            {
                if (src != null)
                {
                    int nLen = src.Length;
                    for (int i = 0; i < nLen; i++)
                    {
                        char myChar = src[i];
                        string myStr = "";

                        if (myChar >= ' ')
                        {
                            myStr = new string(myChar, 1);
                        }
                        else if (myChar == '\r')
                        {
                            myStr = "\n";
                        }
                        else if (myChar == '\t')
                        {
                            myStr = " ";
                        }
                        else if (myChar == lvxCodeCR)
                        {
                            myStr = "\n";
                        }
                        else if (myChar == lvxCodeInlineShape)
                        {
                            myStr = "";
                        }
                        else if (myChar == lvxCodeFootnote)
                        {
                            myStr = "";
                        }
                        else if (myChar == lvxCodeComment)
                        {
                            myStr = "";
                        }
                        else
                        {
                            myStr = "";
                        }

                        dest += myStr;
                    }
                }
            }
            catch
            {
            }

            return dest;
        }

        /// <summary>
        /// Each of these launchers passes the current selection from GetSelectedText to the
        /// matching library viewer and returns the library's result.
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

        /// <summary>
        /// Speech reads the selection through its own getter, separate from the one the other
        /// launchers use.
        /// </summary>
        public bool LaunchAddinSpeech()
        {
            string strsel = GetSelectedTextforSpeech();
            return fCommonLib.LaunchAddinSpeech(strsel);
        }

        public bool LaunchStyleManager()
        {
            // The style manager is opened with an empty argument instead of the selection.
            return fCommonLib.LaunchStyleManager("");
        }

        public bool LaunchFontPrefsEditor()
        {
            return fCommonLib.LaunchFontPrefsEditor();
        }

        private void InternalStartup()
        {
        }

        private bool IsDocumentOpen()
        {
            return true;
        }

        string GetSelectedText()
        {
            string text = "";

            if (IsDocumentOpen() ==  false)
            {
                return "";
            }

            return text;
        }

        string GetSelectedTextforSpeech()
        {
            string str = "";
            return str;
        }

        private void ExtentionForm_Activated(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// The reader thread starts only after the form is shown, so the window handle already
        /// exists when the thread makes its Invoke calls.
        /// </summary>
        private void ExtentionForm_Shown(object sender, System.EventArgs e)
        {
            HandleMessage();
        }

        /// <summary>
        /// Delegate with the same signature as ShowDialog, so the reader thread can run that method
        /// on the UI thread through Invoke.
        /// </summary>
        private delegate int ShowDialogDelegate(
                    int param
                );

        /// <summary>
        /// Creates and shows the translation window without blocking, passing this form to it. It
        /// must run on the UI thread, which is why the reader thread calls it through Invoke. The
        /// result is fixed at 1, and the caller ignores it.
        /// </summary>
        internal int ShowDialog(
            int param
            )
        {
            m_TranslationForm = new TranslatiionForm(this);
            m_TranslationForm.Show();

            return 1;
        }

        /// <summary>
        /// Shape of every request. The numeric type selects the branch in TranslatorThreadProc, msg
        /// carries the payload, and key names the sub-command for settings and launch requests and
        /// is echoed back in translation replies.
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
        /// Fields of the call.json manifest template. Callers only check that it parses, because
        /// the manifest they write is rebuilt from literals and the recomputed path.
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
        /// The thread is marked as a background thread, so it does not keep the process alive after
        /// the form closes.
        /// </summary>
        void HandleMessage()
        {
            fTranslationThread = new System.Threading.Thread(new System.Threading.ThreadStart(TranslatorThreadProc));
            fTranslationThread.IsBackground = true;
            fTranslationThread.Start();
        }

        /// <summary>
        /// Each pass of the loop handles one request: read a 4-byte length, read that many bytes,
        /// parse, dispatch on type, and write the reply. typeflg is reset at the start of each pass
        /// and set to the list-translation value only in that branch. The loop therefore repeats
        /// only when a pass reached that branch, and ends in every other case, including an empty
        /// read and a parse failure.
        /// </summary>
        void TranslatorThreadProc()
        {
            while (true)
            {
                string input = "";

                int typeflg = 0;

                try
                {
                    //Extention invoked input standard input stream var length.
                    System.IO.Stream stdin = System.Console.OpenStandardInput();

                    int length = 0;
                    var lengthBytes = new byte[4];
                    // Chrome prefixes each message with its length as a 32-bit integer in native
                    // byte order, and BitConverter reads it in the machine's order. At end of
                    // input nothing is read, the length stays 0, and the resulting empty input
                    // ends the loop.
                    stdin.Read(lengthBytes, 0, 4);
                    length = System.BitConverter.ToInt32(lengthBytes, 0);
                    if (ExtentionForm.SHOW_MESSAGE == true)
                    {
                        this.AddTexttoTextbox("native host: len:" + length.ToString() + " OpenStandardStreamIn1\r\n");
                    }
                    StringBuilder inputBuilder = new StringBuilder();
                    // Each byte becomes one char with the same code from 0 to 255, so multibyte
                    // UTF-8 sequences are not decoded into single characters. Reading stops early
                    // if the stream ends.
                    for (int i = 0; i < length; i++)
                    {
                        int b = stdin.ReadByte();
                        if (b < 0)
                        {
                            break;
                        }
                        inputBuilder.Append((char)b);
                    }
                    input = inputBuilder.ToString();

                    if (ExtentionForm.SHOW_MESSAGE == true)
                    {
                        this.AddTexttoTextbox("native host: "  + input + " OpenStandardStreamIn2\r\n");
                    }

                    // typeflg is still 0 at this point in every pass, so an empty input ends the
                    // loop.
                    if (typeflg == EXTENTION_TRANSLATE_TRANSLIST)
                    {
                        if (string.IsNullOrEmpty(input))
                            continue;
                    }
                    else
                    {
                        if (string.IsNullOrEmpty(input))
                            break;
                    }

                    if (ExtentionForm.SHOW_MESSAGE == true)
                    {
                        this.AddTexttoTextbox("input: " + input + " HandleMessage\r\n");
                    }

                    LVJson lvjson = null;

                    // If parsing fails, CreateJSONObj has already shown a box. No reply is sent
                    // and, with typeflg still 0, the loop ends.
                    if (CreateJSONObj(input, ref lvjson) == true)
                    {
                        // iCnt starts at 1, so every list item is prefixed with ", ". This is
                        // needed because a header object is always written first.
                        int iCnt = 1;
                        string outjson = "";
                        string str = "";
                        switch (lvjson.type)
                        {
                            case EXTENTION_TRANSLATE_ENGINEPAIR:
                            {
                                // Version of this executable, sent in the ver field of the header
                                // object.
                                FileVersionInfo ver = FileVersionInfo.GetVersionInfo(System.Reflection.Assembly.GetExecutingAssembly().Location);

                        
                                string nameTemp = "";
                                string set_names = "";
                                int num_editon = TYPE_NON;

                                // The current product name sets num_editon and the first label in
                                // set_names, which is sent as verk.
                                fCommonLib.GetProductName("ProductName", ref nameTemp);

                                this.GetProductNameUseChromeEx(nameTemp, ref num_editon, ref set_names);

                                string[] keyNames = null;
                                string otherProductName = "";
                                int num_editon_t = TYPE_NON;
                                // Other installed products are found among the library's subkey
                                // names. A name is looked up only if it lacks "PRO" (in any letter
                                // case) and contains "P" or "J". ShowOtherProduct drops the
                                // current edition's own key. Each accepted label is appended after
                                // a "$LV$" separator, so current "A" plus another "B" gives
                                // "A$LV$B". A name that matches no known edition leaves nameTemp
                                // empty and is skipped.
                                if (fCommonLib.GetSubKeyNames(ref keyNames) > 0)
                                {
                                    foreach (string keyName in keyNames)
                                    {
                                        if (keyName.ToUpper().IndexOf("PRO") < 0)
                                        {
                                            if (keyName.IndexOf("P") > -1 || keyName.IndexOf("J") > -1)
                                            {
                                                otherProductName = "";
                                                fCommonLib.InstalledInfo(keyName, "ProductName", ref otherProductName);

                                                if (this.ShowOtherProduct(num_editon, keyName) == true)
                                                {
                                                    nameTemp = "";
                                                    this.GetProductNameUseChromeEx(otherProductName, ref num_editon_t, ref nameTemp);
                                                    if (string.Empty != nameTemp)
                                                    {
                                                        set_names += string.Format("$LV${0}", nameTemp);
                                                    }
                                                }

                                            }
                                        }
                                    }
                                }

                                // Header object: type 6, with the selected pair index as msg, plus
                                // the version and the edition labels.
                                outjson = "[ { \"type\": " + EXTENTION_TRANSLATE_SELECT_ENGINEPAIR + ", \"msg\":" + this.GetSelectedEnginePair() + ", \"ver\":\"" + ver.ProductVersion + "\", \"verk\":\"" + set_names + "\" }";
                                // Each engine pair known to the library is looked up by its
                                // display name in column 1 of
                                // ExtentionConfig.TRANSRATE_ENGINE_PAIRS. A match emits column 0
                                // as msg, the URI-encoded name and column 2 as path. Pairs missing
                                // from the table are left out of the reply.
                                for (int i = 0; i < fCommonLib.EnginePairCount; i++)
                                {
                                    str = fCommonLib.GetEnginePairName(i);
                                    for (int j = 0; j < ExtentionConfig.TRANSRATE_ENGINE_PAIRS.GetLength(0); j++)
                                    {
                                        if (ExtentionConfig.TRANSRATE_ENGINE_PAIRS[j, 1].Equals(str))
                                        {
                                            if (iCnt > 0)
                                            {
                                                outjson += ", ";
                                            }
                                            outjson += "{" + string.Format(" \"type\": {0}, \"msg\": \"{1}\", \"name\": \"{2}\", \"path\": \"{3}\" ", EXTENTION_TRANSLATE_ENGINEPAIR, ExtentionConfig.TRANSRATE_ENGINE_PAIRS[j, 0], GlobalObject.encodeURIComponent(ExtentionConfig.TRANSRATE_ENGINE_PAIRS[j, 1]), ExtentionConfig.TRANSRATE_ENGINE_PAIRS[j, 2]) + "}";
                                            iCnt++;
                                        }
                                    }
                                }
                                outjson += " ]";

                                if (ExtentionForm.SHOW_MESSAGE == true)
                                {
                                    this.AddTexttoTextbox(string.Format("EXTENTION_TRANSLATE_ENGINEPAIR _out: {0}\r\n", outjson));
                                }
                                break;
                            }
                            // Styles are initialised again before listing. The reply is a type 7
                            // header with the selected style index, followed by one type 1 object
                            // per style holding its URI-encoded name.
                            case EXTENTION_TRANSLATE_STYLE:
                            {
                                fCommonLib.InitializeStyles();

                                outjson = "[ { \"type\": " + EXTENTION_TRANSLATE_SELECT_STYLE + ", \"msg\":" + this.GetSelectedEngineStyle() + " }";
                                for (int i = 0; i < fCommonLib.EngineStyleCount; i++)
                                {
                                    str = fCommonLib.GetEngineStyleName(i);
                                    if (iCnt > 0)
                                    {
                                        outjson += ", ";
                                    }
                                    outjson += "{" + string.Format(" \"type\": {0}, \"msg\": \"{1}\" ", EXTENTION_TRANSLATE_STYLE, GlobalObject.encodeURIComponent(fCommonLib.GetEngineStyleName(i))) + "}";
                                    iCnt++;
                                }
                                outjson += " ]";

                                if (ExtentionForm.SHOW_MESSAGE == true)
                                {
                                    this.AddTexttoTextbox(string.Format("EXTENTION_TRANSLATE_STYLE _out: {0}\r\n", outjson));
                                }
                                break;
                            }
                            case EXTENTION_TRANSLATE_TRANS:
                            {
                                typeflg = EXTENTION_TRANSLATE_TRANS;
                                // Escaped quotes in msg are unescaped before translating, and
                                // quotes in the result are escaped again. The whole result is then
                                // URI-encoded, so it can sit inside the JSON string literal, and
                                // type and key are echoed back unchanged.
                                lvjson.msg = lvjson.msg.Replace("\\\"", "\"");
                                string transt = fCommonLib.SyncTranslate(lvjson.msg);
                                transt = transt.Replace("\"", "\\\"");

                                if (ExtentionForm.SHOW_MESSAGE == true)
                                {
                                    this.AddTexttoTextbox(string.Format("SyncTranslate transt: {0}\r\n", transt));
                                }
                                lvjson.msg = GlobalObject.encodeURIComponent(transt);
                                outjson = "{" + string.Format(" \"type\": {0}, \"msg\": \"{1}\", \"key\": \"{2}\" ", lvjson.type, lvjson.msg, lvjson.key) + "}";
                                break;
                            }
                            case EXTENTION_TRANSLATE_TRANSLIST:
                            {
                                // The translation window is created once, on the UI thread. Invoke
                                // blocks this thread until ShowDialog has returned.
                                if (m_TranslationForm == null)
                                {
                                    ShowDialogDelegate showdlg = new ShowDialogDelegate(this.ShowDialog);
                                    this.Invoke(showdlg, new object[] { 0 });
                                }

                                typeflg = EXTENTION_TRANSLATE_TRANSLIST;

                                // Turns each backslash-u escape with four hex digits into its
                                // character, so 0041 becomes A. Any other text, including other
                                // backslash escapes, passes through unchanged.
                                string strvar = System.Text.RegularExpressions.Regex.Replace(lvjson.msg, @"\\u(?<code>[0-9a-fA-F]{4})", new MatchEvaluator(ReplacetoStr));

                                if (ExtentionForm.SHOW_MESSAGE == true)
                                {
                                    this.AddTexttoTextbox(string.Format("SyncTranslate before msg:{0}\r\n", strvar));
                                    System.Windows.Forms.MessageBox.Show("STOP", "STOP");
                                }

                                // Translated with an extra argument of 1, unlike the
                                // single-argument call in the plain translation branch.
                                strvar = fCommonLib.SyncTranslate(strvar, 1);

                                if (ExtentionForm.SHOW_MESSAGE == true)
                                {
                                    this.AddTexttoTextbox(string.Format("SyncTranslate before msg:{0}\r\n", strvar));
                                    System.Windows.Forms.MessageBox.Show("STOP", "STOP");
                                }

                                // Every UTF-16 unit of the result is re-escaped as backslash-u
                                // plus four hex digits. The reply msg is therefore pure ASCII and
                                // needs no other JSON escaping.
                                lvjson.msg = ReplacetoUnihex(strvar);
                                
                                outjson = "{" + string.Format(" \"type\": {0}, \"msg\": \"{1}\", \"key\": \"{2}\" ", lvjson.type, lvjson.msg, lvjson.key) + "}";
                                break;
                            }
                            case EXTENTION_TRANSLATE_RAGISTRY:
                            {
                                // msg is URI-decoded first, so every sub-command below sees plain
                                // text. int.Parse throws on text that is not a number; the outer
                                // catch then reports it and no reply is sent.
                                lvjson.msg = GlobalObject.decodeURIComponent(lvjson.msg);
                                if (lvjson.key.Equals("SET_PAIR"))
                                {
                                    // After the pair changes, the status is saved and styles are
                                    // set up again. The reply is the same style list that the
                                    // style request returns.
                                    SetEnginePairIndex(int.Parse(lvjson.msg));
                                    fCommonLib.SaveEngineStatus(fRegistrySubkey);
                                    fCommonLib.InitializeStyles();

                                    outjson = "[ { \"type\": " + EXTENTION_TRANSLATE_SELECT_STYLE + ", \"msg\":" + this.GetSelectedEngineStyle() + " }";
                                    for (int i = 0; i < fCommonLib.EngineStyleCount; i++)
                                    {
                                        str = fCommonLib.GetEngineStyleName(i);
                                        if (iCnt > 0)
                                        {
                                            outjson += ", ";
                                        }
                                        outjson += "{" + string.Format(" \"type\": {0}, \"msg\": \"{1}\" ", EXTENTION_TRANSLATE_STYLE, GlobalObject.encodeURIComponent(fCommonLib.GetEngineStyleName(i))) + "}";
                                        iCnt++;
                                    }
                                    outjson += " ]";

                                    if (ExtentionForm.SHOW_MESSAGE == true)
                                    {
                                        this.AddTexttoTextbox(string.Format("EXTENTION_TRANSLATE_STYLE _out: {0}\r\n", outjson));
                                    }
                                }
                                else
                                {
                                    if (lvjson.key.Equals("SET_STYLE"))
                                    {
                                        SetEngineStyleIndex(int.Parse(lvjson.msg));
                                    }
                                    else if (lvjson.key.Equals("SET_CONFIG"))
                                    {
                                        // SET_CONFIG expects exactly "name$LV$value". Any other
                                        // number of parts is ignored, but the request is still
                                        // answered with the echoed message.
                                        string[] Separator = { "$LV$" };
                                        string[] vals = lvjson.msg.Split(Separator, StringSplitOptions.None);
                                        if (vals.Length == 2)
                                        {
                                            fCommonLib.SetConfig(vals[0], vals[1]);                                     
                                        }
                                    }
                                    else if (lvjson.key.Equals("GET_CONFIG"))
                                    {
                                        // GET_CONFIG uses the same two-part form and replaces the
                                        // second part with the stored value. Backslashes and
                                        // quotes in that value are escaped for the JSON reply, so
                                        // a value with one backslash comes back with two.
                                        string[] Separator = { "$LV$" };
                                        string[] vals = lvjson.msg.Split(Separator, StringSplitOptions.None);
                                        if (vals.Length == 2)
                                        {
                                            fCommonLib.GetConfig(vals[0], ref vals[1]);
                                            lvjson.msg = vals[0] + Separator[0] + vals[1].Replace("\\", "\\\\").Replace("\"", "\\\"");
                                        }
                                    }

                                    outjson = "{" + string.Format(" \"type\": {0}, \"msg\": \"{1}\", \"key\": \"{2}\" ", lvjson.type, lvjson.msg, lvjson.key) + "}";

                                    // The status is saved after every sub-command except SET_PAIR,
                                    // which saves above. This includes unknown keys, which only
                                    // echo the message.
                                    fCommonLib.SaveEngineStatus(fRegistrySubkey);
                                }

                                break;
                            }
                            case EXTENTION_TRANSLATE_LAUNCH:
                            {
                                // A key not listed here leaves outjson empty. StdOuttoChrome
                                // writes nothing for an empty string, so no reply is sent.
                                switch (lvjson.key)
                                {
                                    case "stylemanager":
                                        {
                                            this.LaunchStyleManager();
                                            outjson = "{" + string.Format(" \"type\": {0}, \"msg\": \"OK\", \"key\": \"\" ", lvjson.type) + "}";
                                        }                                       
                                        break;
                                    case "selecttranslationassistant":
                                        {
                                            // Escapes are decoded first, and every backslash still
                                            // left is then removed before the text is sent.
                                            string strsend = System.Text.RegularExpressions.Regex.Replace(lvjson.msg, @"\\u(?<code>[0-9a-fA-F]{4})", new MatchEvaluator(ReplacetoStr)).Replace("\\", "");
                                            fCommonLib.SendToTA(strsend);

                                            outjson = "{" + string.Format(" \"type\": {0}, \"msg\": \"OK\", \"key\": \"\" ", lvjson.type) + "}";
                                        }                                       
                                        break;
                                    case "selectsearchdictionary":
                                        {
                                            string strsend = System.Text.RegularExpressions.Regex.Replace(lvjson.msg, @"\\u(?<code>[0-9a-fA-F]{4})", new MatchEvaluator(ReplacetoStr)).Replace("\\", "");
                                            fCommonLib.LaunchDictionaryViewer(strsend);
                                            outjson = "{" + string.Format(" \"type\": {0}, \"msg\": \"OK\", \"key\": \"\" ", lvjson.type) + "}";
                                        }                                      
                                        break;
                                    case "selectspeech":
                                        {
                                            string strsend = System.Text.RegularExpressions.Regex.Replace(lvjson.msg, @"\\u(?<code>[0-9a-fA-F]{4})", new MatchEvaluator(ReplacetoStr)).Replace("\\", "");
                                            fCommonLib.LaunchAddinSpeech(strsend);

                                            outjson = "{" + string.Format(" \"type\": {0}, \"msg\": \"OK\", \"key\": \"\" ", lvjson.type) + "}";
                                        }                                       
                                        break;
                                    case "changekoryaera":
                                        {
                                            // In this branch backslashes are kept. The decoded
                                            // text picks the edition whose manifest SetCallDotJSON
                                            // writes. A missing template there throws, so no reply
                                            // is sent.
                                            string strsend = System.Text.RegularExpressions.Regex.Replace(lvjson.msg, @"\\u(?<code>[0-9a-fA-F]{4})", new MatchEvaluator(ReplacetoStr));
                                            SetCallDotJSON(strsend);
                                            outjson = "{" + string.Format(" \"type\": {0}, \"msg\": \"OK\", \"key\": \"\" ", lvjson.type ) + "}";
                                        }
                                        break;
                                    case "closeapp":
                                        {
                                            // Closing is delayed: this thread only sets a one-shot
                                            // timer. The OK reply below is written first, and the
                                            // form closes about 7 seconds later.
                                            fCloseThread = new System.Threading.Thread(new System.Threading.ThreadStart(CloseThreadProc));
                                            fCloseThread.IsBackground = true;
                                            fCloseThread.Start();
                                            outjson = "{" + string.Format(" \"type\": {0}, \"msg\": \"OK\", \"key\": \"{1}\" ", lvjson.type, lvjson.key) + "}";
                                        }
                                        break;
                                }
                                break;
                            }
                        }

                        // No reply is written once StopTranlation has cleared fbThreading.
                        if (fbThreading == true)
                            StdOuttoChrome(outjson);
                    }
                }
                catch (Exception ex)
                {
                    if (fbThreading == true)
                    {
                        MessageBox.Show("Native host ERROR:" + ex.Message, ExtentionForm.lvxAppName);
                    }
                }

                // Only a pass that reached the list-translation branch goes on to read another
                // request.
                if (typeflg != EXTENTION_TRANSLATE_TRANSLIST)
                {
                    break;
                }
            }
        }
        /// <summary>
        /// Runs briefly on its own thread: it sets the 7000 ms timer and returns. The timer's
        /// callback, not this thread, closes the form.
        /// </summary>
        private void CloseThreadProc()
        {
            TimerCallback tcb = new TimerCallback(CloseApp);
            fCloseTimer = new System.Threading.Timer(tcb, null, 7000, Timeout.Infinite);
        }

        /// <summary>
        /// Maps a product name to an edition code and a short label by substring tests. The first
        /// match wins, so longer, more specific texts are tested before the shorter texts they
        /// contain. With no match, both ref values keep what the caller passed in.
        /// </summary>
        private void GetProductNameUseChromeEx(string productname, ref int num_editon, ref string setproductnames)
        {
            if (productname.IndexOf("900万語＆10カ国語 V2") > -1)
            {
                num_editon = TYPE_900_10V2;
                setproductnames = "900万＆10カ国V2";
            }
            else if (productname.IndexOf("1000万語 V2＆10カ国語 V2") > -1)
            {
                num_editon = TYPE_1000V2_10V2;
                setproductnames = "1000万V2＆10カ国V2";
            }
            else if (productname.IndexOf("1000万語 V2＆10カ国語") > -1)
            {
                num_editon = TYPE_1000V2_10;
                setproductnames = "1000万V2＆10カ国";
            }
            else if (productname.IndexOf("900万＆10カ国") > -1)
            {
                num_editon = TYPE_900_10;
                setproductnames = "900万＆10カ国";
            }
            else if (productname.IndexOf("1000万語 V2") > -1)
            {
                num_editon = TYPE_1000V2;
                setproductnames = "1000万V2";
            }
            else if (productname.IndexOf("10カ国語 V2") > -1)
            {
                num_editon = TYPE_10V2;
                setproductnames = "10カ国V2";
            }
            else if (productname.IndexOf("900万語") > -1)
            {
                num_editon = TYPE_900;
                setproductnames = "900万";
            }
            else if (productname.IndexOf("10カ国語") > -1)
            {
                num_editon = TYPE_10;
                setproductnames = "10カ国";
            }
        }
        /// <summary>
        /// Maps a short label of the kind GetProductNameUseChromeEx builds to the product ID used
        /// to look up an install folder. Combined labels are tested before single ones. An unknown
        /// label gives "", and SetCallDotJSON still passes that to InstalledInfo.
        /// </summary>
        private string GetProductIDUseChromeEx(string era)
        {
            if (era.IndexOf("900万＆10カ国V2") > -1 || era.IndexOf("1000万V2＆10カ国") > -1 || era.IndexOf("1000万V2＆10カ国V2") > -1)
            {
                return "KoryaV22J";
            }
            else if (era.IndexOf("900万＆10カ国") > -1 || (era.IndexOf("10カ国") > -1 && era.IndexOf("10カ国V2") < 0))
            {
                return "KoryaV20P";
            }
            else if (era.IndexOf("1000万V2") > -1)
            {
                return "KoryaV22P";
            }
            else if (era.IndexOf("10カ国V2") > -1)
            {
                return "KoryaV22J";
            }
            else if (era.IndexOf("900万") > -1)
            {
                return "KoryaV20P";
            }
            else
            {
                return "";
            }
        }
        /// <summary>
        /// Returns false only when keyName ends with the ID suffix that belongs to the current
        /// edition, so that product is not listed twice. All other cases return true, TYPE_NON
        /// included.
        /// </summary>
        private bool ShowOtherProduct(int num_editon, string keyName)
        {
            if (num_editon == TYPE_900 && keyName.EndsWith("19P"))
            {
                return false;
            }
            else if (num_editon == TYPE_10 || num_editon == TYPE_900_10)
            {
                if (keyName.EndsWith("20P"))
                {
                    return false;
                }
            }
            else if (num_editon == TYPE_1000V2 && keyName.EndsWith("22P"))
            {
                return false;
            }
            else if (num_editon == TYPE_10V2 || num_editon == TYPE_900_10V2 || num_editon == TYPE_1000V2_10 || num_editon == TYPE_1000V2_10V2)
            {
                if (keyName.EndsWith("22J"))
                {
                    return false;
                }
            }

            return true;
        }



        /// <summary>
        /// UnicodeEncoding is little-endian, so bytes[i + 1] is the high byte and is printed first:
        /// "A" gives backslash-u 0041. A character outside the Basic Multilingual Plane becomes two
        /// escapes, one for each surrogate.
        /// </summary>
        private string ReplacetoUnihex(string str)
        {
            System.Text.UnicodeEncoding ue = new System.Text.UnicodeEncoding();
            byte[] bytes = ue.GetBytes(str);
            string output = "";
            for (int i = 0; i < bytes.Length; i += 2)
            {
                output += string.Format(@"\u{0:X2}{1:X2}", bytes[i + 1], bytes[i]);
            }

            return output;
        }
        /// <summary>
        /// Regex callback: it parses the four captured hex digits and returns the single UTF-16
        /// unit they name.
        /// </summary>
        private string ReplacetoStr(System.Text.RegularExpressions.Match m)
        {
            int code = System.Convert.ToInt32(m.Groups["code"].Value, 16);
            return ((char)code).ToString();
        }
        /// <summary>
        /// Called from the reader thread, which goes through Invoke and waits while the UI thread
        /// appends the text and scrolls the box to its end.
        /// </summary>
        private void AddTexttoTextbox(string s)
        {
            if (InvokeRequired) { Invoke(new Action<string>(AddTexttoTextbox), s); return; }
            textBox1.Text += s;
            textBox1.SelectionStart = textBox1.Text.Length;
            textBox1.Focus();
            textBox1.ScrollToCaret();
        }
        /// <summary>
        /// Timer callbacks run on a thread-pool thread, so Close is posted to the UI thread with
        /// BeginInvoke and the callback returns at once.
        /// </summary>
        private void CloseApp(Object o)
        {
            if (InvokeRequired) { BeginInvoke(new Action<Object>(CloseApp), o); return; }
            this.Close();
        }
        /// <summary>
        /// fbThreading is cleared before the abort, so the reader thread neither writes a reply nor
        /// shows an error box if it gets that far. A type 3 reply carrying the $LVSTOPLV$ marker is
        /// then written from the calling thread.
        /// </summary>
        public void StopTranlation()
        {
            if (fTranslationThread != null && fTranslationThread.IsAlive == true)
            {
                fbThreading = false;
                fTranslationThread.Abort();
                fTranslationThread = null;

                StdOuttoChrome("{" + string.Format(" \"type\": {0}, \"msg\": \"$LVSTOPLV$\", \"key\": \"\" ", EXTENTION_TRANSLATE_TRANSLIST) + "}");
            }
        }
        /// <summary>
        /// Reads the call.json template from the install folder and checks that it parses. It then
        /// writes a manifest into a folder under the user's application data whose path points at
        /// ExtentionHelper.exe in the DotNetModules folder, and registers that output path through
        /// SetChromeNativeMessage. An empty install folder skips all of it.
        /// </summary>
        private void CallDotJSON()
        {
            string installFolder = "";
            fCommonLib.GetProductName("InstallFolder", ref installFolder);

            if (string.IsNullOrEmpty(installFolder) == false)
            {
                string path = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\DalleTia_Corp\\KoryaISP_Chrome";
                string outputpath = path + "\\call.json";
                string filepath = installFolder + "\\Chrome\\call.json";

                StreamReader streamReader = null;
                StreamWriter streamWriter = null;

                try
                {
                    if (Directory.Exists(path) == false)
                    {
                        Directory.CreateDirectory(path);
                    }

                    streamReader = new StreamReader(filepath, Encoding.GetEncoding("UTF-8"));

                    CALLJson callJson = null;

                    if (CreateCALLJSONObj(streamReader.ReadToEnd(), ref callJson) == true)
                    {                        
                        // Backslashes are doubled because the path is joined into the JSON text by
                        // string concatenation.
                        callJson.path = (installFolder + "\\DotNetModules\\ExtentionHelper.exe").Replace("\\", "\\\\");

                        streamWriter = new StreamWriter(new FileStream(outputpath, FileMode.Create, FileAccess.Write));
                        streamWriter.Write("{ \"name\": \"jp.co.dalletia.trans.koryaisp\", \"description\": \"一発翻訳！ 拡張機能\", \"path\": \"" + callJson.path + "\", \"type\": \"stdio\", \"allowed_origins\": " + CHROME_EXTENTION_KORYA_ID + "}");

                        streamWriter.Flush();
                        streamWriter.Close();
                    }
                    streamReader.Close();

                    // Reached whether or not the template parsed. If it did not, its own error box
                    // has already been shown.
                    fCommonLib.SetChromeNativeMessage(outputpath);
                }
                catch (Exception ex)
                {
                    MessageBox.Show("CALL_DOT_JSON ERROR:" + ex.Message, ExtentionForm.lvxAppName);
                }
                finally
                {
                    // Closing again in finally covers the cases where an exception skipped the
                    // Close calls above.
                    if (streamWriter != null) streamWriter.Close();
                    if (streamReader != null) streamReader.Close();
                }
            }
        }
        /// <summary>
        /// Performs the same manifest rewrite as CallDotJSON, but takes the install folder from the
        /// product ID that era maps to and does not register the result again. A missing template
        /// throws FileNotFoundException outside the try, so the exception goes to the caller.
        /// </summary>
        private void SetCallDotJSON(string era)
        {
            string productId = GetProductIDUseChromeEx(era);

            string installFolder = "";
            fCommonLib.InstalledInfo(productId, "InstallFolder", ref installFolder);

            if (string.IsNullOrEmpty(installFolder) == false)
            {
                string path = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\DalleTia_Corp\\KoryaISP_Chrome";
                string outputpath = path + "\\call.json";
 
                string filepath = installFolder + "\\Chrome\\call.json";

                if (File.Exists(filepath) == false)
                {
                    throw new FileNotFoundException();
                }

                StreamReader streamReader = null;
                StreamWriter streamWriter = null;

                try
                {
                    if (Directory.Exists(path) == false)
                    {
                        Directory.CreateDirectory(path);
                    }

                    streamReader = new StreamReader(filepath, Encoding.GetEncoding("UTF-8"));

                    CALLJson callJson = null;

                    if (CreateCALLJSONObj(streamReader.ReadToEnd(), ref callJson) == true)
                    {                        
                        callJson.path = (installFolder + "\\DotNetModules\\ExtentionHelper.exe").Replace("\\", "\\\\");

                        streamWriter = new StreamWriter(new FileStream(outputpath, FileMode.Create, FileAccess.Write));
                        streamWriter.Write("{ \"name\": \"jp.co.dalletia.trans.koryaisp\", \"description\": \"一発翻訳！ 拡張機能\", \"path\": \"" + callJson.path + "\", \"type\": \"stdio\", \"allowed_origins\": " + CHROME_EXTENTION_KORYA_ID + "}");

                        streamWriter.Flush();
                        streamWriter.Close();
                    }
                    streamReader.Close();
                }
                catch (Exception ex)
                {
                    MessageBox.Show("CALL_DOT_JSON ERROR:" + ex.Message, ExtentionForm.lvxAppName);
                }
                finally
                {
                    if (streamWriter != null) streamWriter.Close();
                    if (streamReader != null) streamReader.Close();
                }
            }
        }

        /// <summary>
        /// Parses one request with DataContractJsonSerializer. The string is first converted to
        /// UTF-16 bytes, an encoding the serializer detects. On failure a box is shown and false is
        /// returned, leaving lvjson unchanged.
        /// </summary>
        bool CreateJSONObj(string JSON, ref LVJson lvjson)
        {
            try
            {
                System.Runtime.Serialization.Json.DataContractJsonSerializer ser = new System.Runtime.Serialization.Json.DataContractJsonSerializer(typeof(LVJson));
                byte[] sJSON = System.Text.Encoding.Unicode.GetBytes(JSON);

                MemoryStream stream = new MemoryStream(sJSON);

                lvjson = (LVJson)ser.ReadObject(stream);

                if (ExtentionForm.SHOW_MESSAGE == true)
                {
                    this.AddTexttoTextbox(string.Format("CreateJSONObj type:{0}, msg:{1}, key:{2}\r\n", lvjson.type, lvjson.msg, lvjson.key));
                }

                return true;
            }
            catch (Exception ex)
            {
                MessageBox.Show("CreateJSONObj ERROR:" + ex.Message);
                return false;
            }
        }
        /// <summary>
        /// The same parse for the manifest template. Callers act only on whether it succeeds.
        /// </summary>
        bool CreateCALLJSONObj(string JSON, ref CALLJson lvjson)
        {
            try
            {
                System.Runtime.Serialization.Json.DataContractJsonSerializer ser = new System.Runtime.Serialization.Json.DataContractJsonSerializer(typeof(CALLJson));
                byte[] sJSON = System.Text.Encoding.Unicode.GetBytes(JSON);

                MemoryStream stream = new MemoryStream(sJSON);

                lvjson = (CALLJson)ser.ReadObject(stream);

                return true;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "CreateCALLJSONObj ERROR");
                return false;
            }
        }
        /// <summary>
        /// Writes one reply in the native-messaging frame: a 4-byte length in machine byte order,
        /// then the UTF-8 bytes. The length counts bytes, not characters, so non-ASCII text makes
        /// it larger than outjson.Length. An empty string writes nothing at all.
        /// </summary>
        private void StdOuttoChrome(string outjson)
        {
            if (string.IsNullOrEmpty(outjson) == false)
            {
                if (ExtentionForm.SHOW_MESSAGE == true)
                {
                    this.AddTexttoTextbox(string.Format("encodeURIComponent outjson:{0} END\r\n", outjson));
                }

                byte[] outputBytes = System.Text.Encoding.UTF8.GetBytes(outjson);
                Stream stdout = System.Console.OpenStandardOutput();

                stdout.Write(BitConverter.GetBytes(outputBytes.Length), 0, 4);
                stdout.Write(outputBytes, 0, outputBytes.Length);
            }
        }

        /// <summary>
        /// Disposes designer components when disposing is true, then lets the base form release the
        /// window.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer layout: textBox1 is the debug log, visible only when SHOW_MESSAGE is set. The
        /// Shown handler wired here is what starts request handling.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ExtentionForm));
            this.textBox1 = new System.Windows.Forms.TextBox();
            this.SuspendLayout();

            this.textBox1.Location = new System.Drawing.Point(12, 12);
            this.textBox1.Multiline = true;
            this.textBox1.Name = "textBox1";
            this.textBox1.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.textBox1.Size = new System.Drawing.Size(590, 374);
            this.textBox1.TabIndex = 0;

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
    }
}
