/*
 * Wraps a set of COM translation helpers and the registry so that add-in code can pick a language
 * pair, translation style and lookup dictionary, translate text, and open companion applications.
 * LoadEngineStatus restores the saved pair, style name, style number and dictionary index from the
 * current-user registry. InitializeEngines then builds the pair, source and target lists with
 * their display names and control ids, and InitializeStyles and InitializeLookupDictionary load
 * the styles of the chosen pair and the dictionary list. The selection lives in fields shared by
 * every member: the Set...Index methods change it, SyncTranslate and the launch methods pass the
 * current pair and style to the helper, and SaveEngineStatus writes it back. Most methods catch
 * every exception and report failure through a bool or int result, an empty string, or a ref value
 * left unchanged; the properties and simple getters do not catch.
 */
using System;
using Microsoft.Win32;
using System.Windows.Forms;
using System.Text;

namespace CommonLibrary {
    public class CommonLib
    {
        // Product ID
        const string PRODUCTID = "XProV16";
        const string PRODUCTKEY = "X16";

        // ProgID
        const string fProgID_TranslationAssistantLight = "X16TranslatorAssistantLight.Application";
        const string fProgID_DictionaryBrowserLight = "X16DictionaryBrowserLight.Application";
        const string fProgID_SearchTranslator = "X16SearchTranslator.Application";
        const string fProgID_TranslationStyleManager = "X16TranslationStyleManager.Application";
        const string fProgID_Agent = "X16Agent.LVSpeech";
        const string fProgID_EDXBrowser = "X16EDXBrowser.Application";
        const string fProgID_TranslationAssistant = "X16TranslationAssistant.Application";
        
        // Regisrty
        const string fStatusRegistryKey = @"Software\DalleTia_Corp\XProV16\Chrome";
        const string fCurrentEnginePairName = "CurrentEnginePair";
        const string fCurrentEngineSourceName = "CurrentEngineSource";
        const string fCurrentEngineTargetName = "CurrentEngineTarget";
        const string fCurrentEngineStyleName = "CurrentEngineStyle";
        const string fCurrentEngineStyleNo = "CurrentEngineStyleNo";
        const string fCurrentLookupDictionaryName = "CurrentLookupDictionary";

        const string CurrentProduct = @"Software\DalleTia_Corp\Common";
        const string CurrentProductName = "CurrentMark";

        const string fExtentionPopupName = "PopupSearch";
        /// <summary>
        /// Per-user native-messaging host registration: SetChromeNativeMessage creates this key's
        /// host subkey and stores the manifest path in its default value.
        /// </summary>
        const string CHROME_NATIVEMESSAGINGHOSTS = @"Software\Google\Chrome\NativeMessagingHosts";
        const string CHROME_NATIVEKEY = "jp.co.dalletia.trans.pro";

        /// <summary>
        /// Local-machine key read by LaunchHtmlHelp; its InstallFolder value is the base directory
        /// of the help files.
        /// </summary>
        const string fHelpInfoKey = @"SOFTWARE\DalleTia_Corp\XProV16";
        const string fHelpInfoName = "InstallFolder";
        /// <summary>
        /// Parent key enumerated by GetSubKeyNames and prefixed to product keys by InstalledInfo.
        /// </summary>
        const string fDalleTiaCorpKey = @"SOFTWARE\DalleTia_Corp";
        const string c_execTranslatorAssistantLight = @"\X16TranslatorAssistantLightApp.exe";

        // Object
        LVXHELPERLib.XlateHelper fXlateHelper;
        LVXHELPERLib.VBAHelper fVBAHelper;
        LOOKUPHELPERLib.HelperCom fLookupHelper;
        TAROHELPERLib.HelperCom fTaroHelper;
        /// <summary>
        /// Created lazily by SendToTA on its first non-empty call and then kept for the life of
        /// this object.
        /// </summary>
        TranslatorAssistantLib.TranslationAssistantApplication fTranslatorAssistant;

        DalleTia.Interfaces.ModuleInfo m_moduleInfo;

        // Constructor
        public CommonLib()
        {
            // The helpers are created in order, and g_TranslationOK becomes true only when all
            // four succeed. If one throws, the message goes to the console and the remaining
            // helper fields stay null. Later calls through a null helper then fail inside their
            // try blocks or, for members without one such as EngineAvailable, throw to the caller.
            try{
                fXlateHelper = new LVXHELPERLib.XlateHelper();
                fVBAHelper = new LVXHELPERLib.VBAHelper();
                fLookupHelper = new LOOKUPHELPERLib.HelperCom();
                fTaroHelper = new TAROHELPERLib.HelperCom();
                g_TranslationOK = true;
            }
            catch( Exception e  )
            {
                Console.WriteLine( e.Message );
            }
        }

        // Engine-Pair values
        // fEnginePair : "English to Japanese" etc.
        bool g_TranslationOK;
        /// <summary>
        /// Internal pair name in the form "&lt;source&gt; to &lt;target&gt;", e.g. "English to
        /// Japanese"; fSourceLanguage and fTargetLanguage are derived from it, and
        /// SourceTargetToEnginePair rebuilds it from them.
        /// </summary>
        string fEnginePair; 
        string fSourceLanguage;
        string fTargetLanguage;
        string fEngineStyle;
        /// <summary>
        /// Parallel lists filled by InitializeEngines and InitializeStyles: the plain arrays hold
        /// engine names, the UI arrays the display names at the same index, and the Key arrays
        /// below the control ids at the same index, so an index taken from one list selects the
        /// matching entry in the others.
        /// </summary>
        Array fEnginePairs;
        Array fSourceLanguages;
        Array fTargetLanguages;
        Array fEngineStyles;
        Array fEnginePairsUI;
        Array fSourceLanguagesUI;
        Array fTargetLanguagesUI;
        Array fEngineStylesUI;
        /// <summary>
        /// Indices of the current entries in the lists above; fCurrentEngineStyle is also persisted
        /// and, when in range, decides which style InitializeStyles selects.
        /// </summary>
        int fCurrentEnginePair = 0;
        int fCurrentEngineSource = 0;
        int fCurrentEngineTarget = 0;
        int fCurrentEngineStyle = 0;

        /// <summary>
        /// Key bases combined with a two-digit index, e.g. entry 3 becomes "X16_EnginePair_03"; an
        /// index of 100 or more gives three digits.
        /// </summary>
        private static string fEnginePairsKeyBase = "X16_EnginePair_";
        private static string fEngineSourcesKeyBase = "X16_EngineSource_";
        private static string fEngineTargetsKeyBase = "X16_EngineTarget_";
        private static string fEngineStylesKeyBase = "X16_EngineStyle_";
        Array fEnginePairsKey;
        Array fEngineSourcesKey;
        Array fEngineTargetsKey;
        Array fEngineStylesKey;

        // Lookup-Dictionary values
        int fCurrentLookupDictionary = 0;
        int fLookupDictionaryCount = 0;
        Array fLookupDictionaryKey;
        private static string fLookupDictionaryKeyBase = "X16_LookupDictionary_";
        Array fLookupDictionaryName;

        // EnginePair String <=> Source Language + Target Language
        private void EnginePairToSourceTarget(){
            // Splits at the first and last space, so "English to Japanese" gives source "English"
            // and target "Japanese". A pair without a space makes IndexOf return -1 and Substring
            // throw, and a null pair throws NullReferenceException.
            int p = fEnginePair.IndexOf(' ');
            fSourceLanguage = fEnginePair.Substring(0, p);
            p = fEnginePair.LastIndexOf(' ');
            fTargetLanguage = fEnginePair.Substring(p+1);
        }
        
        /// <summary>
        /// Composes "&lt;source&gt; to &lt;target&gt;" and, when the helper reports that pair
        /// available, records its index, reloads the styles for it and selects the first style; an
        /// unavailable pair leaves the index and styles as they were. The loop bound uses
        /// fEnginePairsKey, which every branch of InitializeEngines creates with the same length as
        /// fEnginePairs.
        /// </summary>
        private void SourceTargetToEnginePair(){
            fEnginePair = fSourceLanguage + " to " + fTargetLanguage;
            if(EngineAvailable){
                for(int i = 0; i < fEnginePairsKey.Length; i++){
                    string l = (string)fEnginePairs.GetValue(i);
                    if(l==fEnginePair){
                        fCurrentEnginePair = i;
                        break;
                    }
                }
                InitializeStyles();
                SetEngineStyleIndex(0);
            }
        }

        // Engine のセットアップ
        public bool InitializeEngines(bool isExJonly){
            // Expects fEnginePair to hold a pair name already, normally from LoadEngineStatus,
            // because the split below runs before any list is built. isExJonly uses a fixed
            // two-pair list instead of asking the helper, which then goes through the two-pair
            // branch. Returns false when anything throws; fields set before that point keep their
            // new values.
            try{
                if(isExJonly){
                    fEnginePairs = Array.CreateInstance(typeof(string), 2);
                    fSourceLanguages = Array.CreateInstance(typeof(string), 2);
                    fTargetLanguages = Array.CreateInstance(typeof(string), 2);
                    fEnginePairs.SetValue("English to Japanese", 0);
                    fEnginePairs.SetValue("Japanese to English", 1);
                    fSourceLanguages.SetValue("English", 0);
                    fSourceLanguages.SetValue("Japanese", 1);
                    fTargetLanguages.SetValue("English", 0);
                    fTargetLanguages.SetValue("Japanese", 1);
                }
                else{
                    // With cross-engine pairs allowed, the helper returns the pair, source and
                    // target lists as COM arrays.
                    fEnginePairs = (Array)(fXlateHelper.GetAllLanguagePairs(LVXHELPERLib.ALLOWCROSSENGINE.XLATE_CROSS_ENGINE));
                    fSourceLanguages = (Array)(fXlateHelper.GetAllSourceLanguages(LVXHELPERLib.ALLOWCROSSENGINE.XLATE_CROSS_ENGINE));
                    fTargetLanguages = (Array)(fXlateHelper.GetAllTargetLanguages(LVXHELPERLib.ALLOWCROSSENGINE.XLATE_CROSS_ENGINE));
                }
                // Derives source and target from the restored pair so the loops below can find
                // their indices.
                EnginePairToSourceTarget();
                // More than two pairs: the source and target lists get display names, ids and
                // current indices, and the pair list gets display names and ids.
                if(fEnginePairs.Length>2){
                    int j;
                    int k;
                    int l;
                    j = 0;
                    k = 0;
                    l = 0;
                    // SOURCE
                    fSourceLanguagesUI = Array.CreateInstance(typeof(string), fSourceLanguages.Length);
                    fEngineSourcesKey = Array.CreateInstance(typeof(string), fSourceLanguages.Length);
                    foreach(string s in fSourceLanguages){
                        fEngineSourcesKey.SetValue(fEngineSourcesKeyBase + j.ToString("d2"), j);
                        fSourceLanguagesUI.SetValue(fXlateHelper.GetUILanguageName(s,LVXHELPERLib.UILANGUAGETYPE.XUI_Language,LVXHELPERLib.UILANGUAGESHORTCUT.use_shortname), j);
                        if(fSourceLanguage==s){
                            fCurrentEngineSource = j;
                        }
                        j++;
                    }
                    // TARGET
                    fTargetLanguagesUI = Array.CreateInstance(typeof(string), fTargetLanguages.Length);
                    fEngineTargetsKey = Array.CreateInstance(typeof(string), fTargetLanguages.Length);
                    foreach(string t in fTargetLanguages){
                        fEngineTargetsKey.SetValue(fEngineTargetsKeyBase + k.ToString("d2"), k);
                        fTargetLanguagesUI.SetValue(fXlateHelper.GetUILanguageName(t,LVXHELPERLib.UILANGUAGETYPE.XUI_Language,LVXHELPERLib.UILANGUAGESHORTCUT.use_shortname), k);
                        if(fTargetLanguage==t){
                            fCurrentEngineTarget = k;
                        }
                        k++;
                    }
                    // PAIR
                    fEnginePairsUI = Array.CreateInstance(typeof(string), fEnginePairs.Length);
                    fEnginePairsKey = Array.CreateInstance(typeof(string), fEnginePairs.Length);
                    foreach(string s in fEnginePairs){
                        fEnginePairsKey.SetValue(fEnginePairsKeyBase + l.ToString("d2"), l);
                        fEnginePairsUI.SetValue(fXlateHelper.GetUILanguagePair(s,LVXHELPERLib.UILANGUAGESHORTCUT.use_shortname), l);
                        l++;
                    }
                    // When the restored pair is not available, every source and target combination
                    // is tried in list order and the first one the helper accepts becomes the
                    // current pair; e.g. sources [English, French] and targets [Japanese, English]
                    // try "English to Japanese", then "English to English", then "French to
                    // Japanese".
                    if(fXlateHelper.IsEngineAvailable(fEnginePair)==0){
                        bool found = false;
                        foreach(string s in fSourceLanguages){
                            foreach(string t in fTargetLanguages){
                                fEnginePair = s + " to " + t;
                                if(fXlateHelper.IsEngineAvailable(fEnginePair)!=0){
                                    fSourceLanguage = s;
                                    fTargetLanguage = t;
                                    found = true;
                                    break;
                                }
                            }
                            if(found){
                                break;
                            }
                        }
                    }
                }
                else if(fEnginePairs.Length==2){
                    int j;
                    int k;
                    j = 0;
                    k = 0;
                    // SOURCE
                    fSourceLanguagesUI = Array.CreateInstance(typeof(string), fSourceLanguages.Length);
                    fEngineSourcesKey = Array.CreateInstance(typeof(string), fSourceLanguages.Length);
                    foreach(string s in fSourceLanguages){
                        fEngineSourcesKey.SetValue(fEngineSourcesKeyBase + j.ToString("d2"), j);
                        fSourceLanguagesUI.SetValue(fXlateHelper.GetUILanguageName(s,LVXHELPERLib.UILANGUAGETYPE.XUI_Language,LVXHELPERLib.UILANGUAGESHORTCUT.use_shortname), j);
                        j++;
                    }
                    // TARGET
                    fTargetLanguagesUI = Array.CreateInstance(typeof(string), fTargetLanguages.Length);
                    fEngineTargetsKey = Array.CreateInstance(typeof(string), fTargetLanguages.Length);
                    foreach(string s in fTargetLanguages){
                        fEngineTargetsKey.SetValue(fEngineTargetsKeyBase + k.ToString("d2"), k);
                        fTargetLanguagesUI.SetValue(fXlateHelper.GetUILanguageName(s,LVXHELPERLib.UILANGUAGETYPE.XUI_Language,LVXHELPERLib.UILANGUAGESHORTCUT.use_shortname), k);
                        k++;
                    }
                    // PAIR
                    fEnginePairsUI = Array.CreateInstance(typeof(string), 2);
                    fEnginePairsUI.SetValue(fXlateHelper.GetUILanguagePair((string)fEnginePairs.GetValue(0),LVXHELPERLib.UILANGUAGESHORTCUT.use_shortname), 0);
                    fEnginePairsUI.SetValue(fXlateHelper.GetUILanguagePair((string)fEnginePairs.GetValue(1),LVXHELPERLib.UILANGUAGESHORTCUT.use_shortname), 1);
                    fEnginePairsKey = Array.CreateInstance(typeof(string), 2);
                    fEnginePairsKey.SetValue(fEnginePairsKeyBase + "00", 0);
                    fEnginePairsKey.SetValue(fEnginePairsKeyBase + "01", 1);
                    if(fXlateHelper.IsEngineAvailable(fEnginePair)==0){
                        foreach(string s in fEnginePairs){
                            if(fXlateHelper.IsEngineAvailable(s)!=0){
                                fEnginePair = s;
                                EnginePairToSourceTarget();
                                break;
                            }
                        }
                    }
                }
                else if(fEnginePairs.Length==1){
                    fEnginePairsUI = Array.CreateInstance(typeof(string), 1);
                    fEnginePairsUI.SetValue(fXlateHelper.GetUILanguagePair((string)fEnginePairs.GetValue(0),LVXHELPERLib.UILANGUAGESHORTCUT.use_shortname), 0);
                    fEnginePair = (string)fEnginePairs.GetValue(0);
                    fEnginePairsKey = Array.CreateInstance(typeof(string), 1);
                    fEnginePairsKey.SetValue(fEnginePairsKeyBase + "00", 0);
                    fEngineSourcesKey = Array.CreateInstance(typeof(string), 1);
                    fEngineSourcesKey.SetValue(fEngineSourcesKeyBase + "00", 0);
                    fEngineTargetsKey = Array.CreateInstance(typeof(string), 1);
                    fEngineTargetsKey.SetValue(fEngineTargetsKeyBase + "00", 0);
                    EnginePairToSourceTarget();
                }
                else{
                    fEnginePairsUI = Array.CreateInstance(typeof(string), 0);
                    fEnginePairsKey = Array.CreateInstance(typeof(string), 0);
                    fEngineSourcesKey = Array.CreateInstance(typeof(string), 0);
                    fEngineTargetsKey = Array.CreateInstance(typeof(string), 0);
                    fEnginePair = "";
                    fSourceLanguage = "";
                    fTargetLanguage = "";
                }
            }
            catch{
                return false;
            }
            return true;
        }

        // Engine-Style のセットアップ
        public bool InitializeStyles(){
            // Loads the style lists for the current fEnginePair, so it runs after the pair is set;
            // an unavailable pair yields empty style lists. Returns false if any helper call or
            // lookup throws.
            try{
                if(fXlateHelper.IsEngineAvailable(fEnginePair)==0){
                    fEngineStyles = Array.CreateInstance(typeof(string), 0);
                    fEngineStylesUI = Array.CreateInstance(typeof(string), 0);
                    fEngineStylesKey = Array.CreateInstance(typeof(string), 0);
                }
                else{
                    fEngineStyles = (Array)(fXlateHelper.GetPrefsNames(fEnginePair));
                    fEngineStylesUI = (Array)(fXlateHelper.GetUIPrefsNames2(fEnginePair,fEngineStyles));
                    // An empty style name falls back to the first style; when the style list is
                    // empty this GetValue throws and the method returns false.
                    if(fEngineStyle==""){
                        fEngineStyle = (string)fEngineStyles.GetValue(0);
                    }
                    int i = fEngineStyles.Length;
                    fEngineStylesKey = Array.CreateInstance(typeof(string), i);
                    for(int j = 0; j < i; j++){
                        fEngineStylesKey.SetValue(fEngineStylesKeyBase + j.ToString("d2"), j);
                    }
                    // A stored style number in range wins over the stored name: with styles [A, B,
                    // C] and fCurrentEngineStyle 2 the style becomes C even if the saved name was
                    // A; a number of 3 or more leaves the name as chosen above.
                    if(fCurrentEngineStyle<fEngineStyles.Length){
                        fEngineStyle = (string)fEngineStyles.GetValue(fCurrentEngineStyle);
                    }
                }
            }
            catch( Exception ){
                return false;
            }
            return true;
        }

        // Lookup Dictionaly のセットアップ
        public bool InitializeLookupDictionary(){
            // The count is cleared first so that, if the helper throws before returning a count,
            // GetLookupDynamicMenuString builds an empty menu and the click handler finds no ids.
            fLookupDictionaryCount = 0;
            try{
                fLookupDictionaryCount = fLookupHelper.GetDictionaryInfo();
                // Each dictionary gets an id such as "X16_LookupDictionary_00" and its
                // helper-supplied name at the same index; a negative count makes CreateInstance
                // throw, giving false.
                fLookupDictionaryKey = Array.CreateInstance(typeof(string), fLookupDictionaryCount);
                fLookupDictionaryName = Array.CreateInstance(typeof(string), fLookupDictionaryCount);
                for(int i = 0; i < fLookupDictionaryCount; i++){
                    fLookupDictionaryKey.SetValue(fLookupDictionaryKeyBase + i.ToString("d2"), i);
                    fLookupDictionaryName.SetValue(fLookupHelper.GetDictionaryName(i), i);
                }
                // A restored index beyond the list falls back to the first dictionary; with a
                // count of 0 the index becomes 0 although no name exists for it.
                if(fCurrentLookupDictionary>=fLookupDictionaryCount){
                    fCurrentLookupDictionary = 0;
                }
            }
            catch{
                return false;
            }
            return true;
        }

        // 言語ペア、スタイル、辞書などの永続
        public void LoadEngineStatus(string subkey){
            // Defaults applied before reading, so a missing key or value, or a failed read, leaves
            // English to Japanese with the first style and dictionary.
            fEnginePair = "English to Japanese";
            fSourceLanguage = "English";
            fTargetLanguage = "Japanese";
            fEngineStyle = "";
            fCurrentEnginePair = 0;
            fCurrentEngineSource = 0;
            fCurrentEngineTarget = 0;
            fCurrentEngineStyle = 0;
            fCurrentLookupDictionary = 0;
            try{
                string name = fStatusRegistryKey + @"\" + subkey;
                // CreateSubKey opens the key or creates it when absent, so loading also leaves an
                // empty key behind on first use. The subkey keeps separate settings per caller,
                // e.g. subkey "X" reads from the X subkey of the status key.
                RegistryKey rKey = Registry.CurrentUser.CreateSubKey(name,RegistryKeyPermissionCheck.ReadWriteSubTree);
                fEnginePair = (string)rKey.GetValue(fCurrentEnginePairName,fEnginePair);
                fEngineStyle = (string)rKey.GetValue(fCurrentEngineStyleName,fEngineStyle);
                // The (int) casts need DWORD values as written by SaveEngineStatus; a value of
                // another type throws, the catch swallows it, and values read before the failure
                // keep what was read. Source and target are not stored; InitializeEngines derives
                // them from the pair.
                fCurrentEngineStyle = (int)rKey.GetValue(fCurrentEngineStyleNo,fCurrentEngineStyle);
                fCurrentLookupDictionary = (int)rKey.GetValue(fCurrentLookupDictionaryName,fCurrentLookupDictionary);
                rKey.Close();
            }
            catch{}
        }

        public void SaveEngineStatus(string subkey){
            try{
                string name = fStatusRegistryKey + @"\" + subkey;
                RegistryKey rKey = Registry.CurrentUser.CreateSubKey(name,RegistryKeyPermissionCheck.ReadWriteSubTree);
                // Writes the same four values LoadEngineStatus reads; the two ints are stored as
                // DWORD because RegistryKey.SetValue infers the kind from the int type. Any
                // failure, such as a null pair or style, is swallowed and nothing is reported.
                rKey.SetValue(fCurrentEnginePairName,fEnginePair);
                rKey.SetValue(fCurrentEngineStyleName,fEngineStyle);
                rKey.SetValue(fCurrentEngineStyleNo,fCurrentEngineStyle);
                rKey.SetValue(fCurrentLookupDictionaryName,fCurrentLookupDictionary);
                rKey.Close();
            }
            catch{}
        }

        // GetConfig
        public void GetConfig(string valuename, ref string value){
            // value is both the default and the result: it is replaced only when the Config value
            // exists and is a string; otherwise, including on any exception, the caller's value
            // stays.
            try{
                string name = fStatusRegistryKey + @"\Config";
                RegistryKey rKey = Registry.CurrentUser.CreateSubKey(name,RegistryKeyPermissionCheck.ReadWriteSubTree);
                value = (string)rKey.GetValue(valuename,value);
                rKey.Close();
            }
            catch{}
        }

        // SetConfig
        public void SetConfig(string valuename, string value){
            // Stores value as a string under the Config subkey, creating the subkey if needed;
            // failures are silent.
            try{
                string name = fStatusRegistryKey + @"\Config";
                RegistryKey rKey = Registry.CurrentUser.CreateSubKey(name,RegistryKeyPermissionCheck.ReadWriteSubTree);
                rKey.SetValue(valuename,value);
                rKey.Close();
            }
            catch{}
        }

        // GetProductName
        public void GetProductName(string valuename, ref string value){
            // Reads the local-machine product info key without creating it; if the key is absent
            // OpenSubKey returns null, the next line throws, and value keeps the caller's default.
            try{
                string name = @"SOFTWARE\DalleTia_Corp\XProV16\ProductInfo";
                RegistryKey rKey = Registry.LocalMachine.OpenSubKey(name);
                value = (string)rKey.GetValue(valuename,value);
                rKey.Close();
            }
            catch{}
        }

        // SetChromeNativeMessage
        public void SetChromeNativeMessage(string calljsonpath){
            try{
                // The default (empty-named) value of the host key is set to the manifest JSON
                // path, which is how the browser locates a native-messaging host registered per
                // user.
                string name = CHROME_NATIVEMESSAGINGHOSTS + @"\" + CHROME_NATIVEKEY;
                RegistryKey rKey = Registry.CurrentUser.CreateSubKey(name,RegistryKeyPermissionCheck.ReadWriteSubTree);
                rKey.SetValue("",calljsonpath);
                rKey.Close();
            }
            catch{}
        }

        /// <summary>
        /// Returns true only when the helper exists and accepts the mode; the mode then stays set
        /// on the shared helper for later translations until changed again, unlike the per-call
        /// mode of the two-argument SyncTranslate.
        /// </summary>
        public bool SetModeHTML(int nMode){
            try { 
                if( fXlateHelper != null){
                    fXlateHelper.SetModeHTML(nMode);
                    return true;
                }
            }
            catch{}
            return false;
        }
        
        public int GetSubKeyNames(ref string[] arySubKeyNames) {
            // Returns 1 and replaces arySubKeyNames with the subkeys of the local-machine parent
            // key when it opens; otherwise returns 0 and leaves the array as passed.
            int rc = 0;
            try { 
                RegistryKey rKey = Registry.LocalMachine.OpenSubKey(fDalleTiaCorpKey);
                if(rKey!=null){
                    arySubKeyNames = rKey.GetSubKeyNames();
                    rKey.Close();
                    rc = 1;
                }
            }
            catch{}
            return rc;
        }

        public int InstalledInfo(string productkey, string valuename, ref string value) {
            int rc = 0;
            try {
                // Looks up, for example, SOFTWARE\DalleTia_Corp\<productkey>\ProductInfo. It
                // returns 0 and leaves value untouched when that key is absent.
                string name = fDalleTiaCorpKey + @"\" + productkey + @"\ProductInfo";
                RegistryKey rKey = Registry.LocalMachine.OpenSubKey(name);
                if(rKey!=null){
                    value = (string)rKey.GetValue(valuename,value);
                    rKey.Close();
                    // rc is 1 whenever the key opens, even if valuename is missing there and value
                    // keeps its input.
                    rc = 1;
                }
            }
            catch{}
            return rc;
        }

        // Engine情報、Pair情報
        public string TranslationAssistantProgID {
            get {
                return (fProgID_TranslationAssistant);
            }
        }

        public bool EngineAvailable {
            get {
                bool rc = true;
                // The helper answers 0 for an unavailable pair and anything else for an available
                // one; there is no try, so a null helper throws to the caller.
                if(fXlateHelper.IsEngineAvailable(fEnginePair)==0){
                    rc = false;
                }
                return rc;
            }
        }

        public bool AgentSpeechEnabled {
            get {
                bool rc = true;
                // Type.GetTypeFromProgID returns null when the ProgID is not registered, so this
                // only reports whether the speech component is registered, without creating it.
                if(Type.GetTypeFromProgID(fProgID_Agent)==null){
                    rc = false;
                }
                return rc;
            }
        }

        // 指定された言語は２バイト文字かどうか
        public bool IsDoubleBytesLanguage(string strLang){
            // Exact, case-sensitive comparison with engine language names, e.g. "Korean" is true
            // but "korean" or "English" is false.
            if(strLang=="Japanese" || strLang=="Chinese" || strLang=="ChineseS" || strLang=="ChineseT" || strLang=="Korean"){
                return(true);
            }
            return(false);
        }

        // Translation OK/NG
        public bool IsTranslationOK(){
            return(g_TranslationOK);
        }
        
        public bool GetSharedFontName(out string SrcFont, out string DstFont){
            // Both outputs start empty so they are assigned on every path; the fonts come from the
            // helper for the current pair, and the result is false if that call throws.
            SrcFont = "";
            DstFont = "";
            try {
                fXlateHelper.GetDefaultFontName(fEnginePair, out SrcFont, out DstFont);
            }
            catch{
                return(false);
            }
            return(true);
        }

        public int EnginePairCount {
            get {
                // Throws until InitializeEngines has assigned fEnginePairs; the source and target
                // counts need that too, and the style count needs InitializeStyles.
                return(fEnginePairs.Length);
            }
        }

        public int SelectedEnginePair {
            // fEnginePair の配列中におけるindex値
            get {
                // IndexOf returns -1 when the current pair is not in the list, e.g. after an
                // unknown saved pair, and the getter then reports the first entry, 0; the other
                // Selected properties follow the same rule.
                int i = Array.IndexOf(fEnginePairs, fEnginePair);
                if(i==-1){
                    return(0);
                }
                return(i);
            }
        }

        public string CurrentEnginePair {
            get {
                return(fEnginePair);
            }
            set {
                // The setter only stores the name; source, target, indices and styles keep their
                // old values until another method derives them.
                fEnginePair = value;
            }
        }
        
        public int EngineSourceCount {
            get {
                return(fSourceLanguages.Length);
            }
        }

        public int SelectedEngineSource {
            // fSourceLanguage の配列中におけるindex値
            get {
                int i = Array.IndexOf(fSourceLanguages, fSourceLanguage);
                if(i==-1){
                    return(0);
                }
                return(i);
            }
        }

        public string CurrentEngineSource {
            get {
                return(fSourceLanguage);
            }
            set {
                // Stores only the source; unlike SetEngineSourceIndex it neither rebuilds the pair
                // name nor reloads styles.
                fSourceLanguage = value;
            }
        }

        public int EngineTargetCount {
            get {
                return(fTargetLanguages.Length);
            }
        }

        public int SelectedEngineTarget {
            // fTargetLanguage の配列中におけるindex値
            get {
                int i = Array.IndexOf(fTargetLanguages, fTargetLanguage);
                if(i==-1){
                    return(0);
                }
                return(i);
            }
        }

        public string CurrentEngineTarget {
            get {
                return(fTargetLanguage);
            }
            set {
                fTargetLanguage = value;
            }
        }

        public string GetEnginePairName(int index){
            // Returns the display name at index from the UI list; an index outside it makes
            // GetValue throw IndexOutOfRangeException.
            return((string)fEnginePairsUI.GetValue(index));
        }
        
        public void SetEnginePairIndex(int selectedIndex){
            // Selects by position in fEnginePairs, clears the style so the next InitializeStyles
            // selects the first one, and re-splits the pair into source and target. fEngineStyles
            // keeps the previous pair's styles until InitializeStyles runs.
            fEnginePair = (string)fEnginePairs.GetValue(selectedIndex);
            fCurrentEnginePair = selectedIndex;
            fEngineStyle = "";
            fCurrentEngineStyle = 0;
            EnginePairToSourceTarget();
        }
        
        public void SetEnginePairIndexOutlook(int selectedIndex){
            // Changes only the pair and its source and target; the pair index, style name and
            // style number stay as they were.
            fEnginePair = (string)fEnginePairs.GetValue(selectedIndex);
            EnginePairToSourceTarget();
        }
        
        public string GetEngineSourceName(int index){
            return((string)fSourceLanguagesUI.GetValue(index));
        }
        
        public void SetEngineSourceIndex(int selectedIndex){
            // Rebuilds the pair from the new source and the current target, e.g. source Japanese
            // with target English gives "Japanese to English". SourceTargetToEnginePair may select
            // style 0 of the new pair, but the next two lines clear the style name again, so a
            // later InitializeStyles picks the first style. The pair index becomes -1 when the
            // composed pair is not in fEnginePairs.
            fSourceLanguage = (string)fSourceLanguages.GetValue(selectedIndex);
            fCurrentEngineSource = selectedIndex;
            SourceTargetToEnginePair();
            fEngineStyle = "";
            fCurrentEngineStyle = 0;
            fCurrentEnginePair = Array.IndexOf(fEnginePairs, fEnginePair);
        }
        
        public string GetEngineTargetName(int index){
            return((string)fTargetLanguagesUI.GetValue(index));
        }
        
        public void SetEngineTargetIndex(int selectedIndex){
            // Same sequence as SetEngineSourceIndex, with the target changed and the current
            // source kept.
            fTargetLanguage = (string)fTargetLanguages.GetValue(selectedIndex);
            fCurrentEngineTarget = selectedIndex;
            SourceTargetToEnginePair();
            fEngineStyle = "";
            fCurrentEngineStyle = 0;
            fCurrentEnginePair = Array.IndexOf(fEnginePairs, fEnginePair);
        }
        
        public int EngineStyleCount {
            get {
                return(fEngineStyles.Length);
            }
        }

        public int SelectedEngineStyle {
            // fEngineStyle の配列中におけるindex値
            get {
                int i = Array.IndexOf(fEngineStyles, fEngineStyle);
                if(i==-1){
                    return(0);
                }
                return(i);
            }
        }

        public string CurrentEngineStyle {
            get {
                return(fEngineStyle);
            }
            set {
                fEngineStyle = value;
            }
        }

        public string GetEngineStyleName(int index){
            return((string)fEngineStylesUI.GetValue(index));
        }
        
        public void SetEngineStyleIndex(int selectedIndex){
            // Sets name and index from the loaded style list, so it needs InitializeStyles to have
            // run for the current pair; an index beyond that list throws.
            fEngineStyle = (string)fEngineStyles.GetValue(selectedIndex);
            fCurrentEngineStyle = selectedIndex;
        }

        public string SyncTranslate(string strSrc){
            try{
                // The pair and style are applied to the shared helper on every call because the
                // helper keeps them between calls and the selection here may have changed since.
                // The flag is cleared before translating and set true only in the catch, where ""
                // is returned.
                g_TranslationOK = false;
                fXlateHelper.SetEnginePairAndPrefs(fEnginePair,fEngineStyle);
                return(fXlateHelper.SyncTranslate(strSrc));
            }
            catch{
                g_TranslationOK = true;
                return("");
            }
        }

        public string SyncTranslate(string strSrc, int nModeHTML){
            try{
                g_TranslationOK = false;
                fXlateHelper.SetEnginePairAndPrefs(fEnginePair,fEngineStyle);
				string rString = "";
                // A value of 0 leaves the helper's mode as it is, including a mode set earlier
                // through SetModeHTML.
                if(nModeHTML!=0){
                    // HTML mode applies only to this call and is set back to 0 afterwards, also
                    // when the translation throws.
                    fXlateHelper.SetModeHTML(nModeHTML);
                    try{
                        rString = fXlateHelper.SyncTranslate(strSrc);
                    }
                    finally{
                        fXlateHelper.SetModeHTML(0);
                    }
 				}
				else{
					rString = fXlateHelper.SyncTranslate(strSrc);
				}
				return rString;
            }
            catch{
                g_TranslationOK = true;
                return("");
            }
        }

        public bool ShowCancelDialog(){
            try{
                // Looks up the display name of the current pair to show in the dialog; when the
                // pair is not in the list, IndexOf gives -1, GetValue throws and the result is
                // false.
                int i = Array.IndexOf(fEnginePairs, fEnginePair);
                string s = (string)fEnginePairsUI.GetValue(i);
                fVBAHelper.ShowCancelDialog(s);
            }
            catch{
                return(false);
            }
            return(true);
        }

        public bool HideCancelDialog(){
            try{
                fVBAHelper.HideCancelDialog();
            }
            catch{
                return(false);
            }
            return(true);
        }

        public bool IsCancel(){
            bool rc;
            try{
                // Returns true when the helper's bCancel reads 0, and also when it cannot be read;
                // each true result also sets g_TranslationOK.
                rc = fVBAHelper.bCancel==0;
            }
            catch{
                rc = true;
            }
            if(rc==true){
                g_TranslationOK = true;
            }
            return(rc);
        }

        public bool LaunchTranslationAssistant(string s){
            try{
                // The Launch methods pass a companion's ProgID, a mode argument (0 here), the text
                // and the current pair and style to the helper, and report only whether that call
                // threw.
                fXlateHelper.LaunchKoryaAppletEx( fProgID_TranslationAssistant, 0, s, fEnginePair, fEngineStyle);
            }
            catch{
                return(false);
            }
            return(true);
        }

        public bool LaunchTranslationViewer(string s){
            try{
                fXlateHelper.LaunchKoryaAppletEx( fProgID_TranslationAssistantLight, 0, s, fEnginePair, fEngineStyle);
            }
            catch{
                return(false);
            }
            return(true);
        }

        public bool LaunchTranslationViewer2(string s, int both ){
            try{
                // Same as LaunchTranslationViewer but forwards both as the helper's mode argument
                // instead of 0.
                fXlateHelper.LaunchKoryaAppletEx( fProgID_TranslationAssistantLight, both, s, fEnginePair, fEngineStyle);
            }
            catch{
                return(false);
            }
            return(true);
        }

        public bool LaunchDictionaryViewer(string s){
            try{
                fXlateHelper.LaunchKoryaAppletEx( fProgID_DictionaryBrowserLight, 0, s, fEnginePair, fEngineStyle);
            }
            catch{
                return(false);
            }
            return(true);
        }

        public bool LaunchSearchTranslation(string s){
            try{
                fXlateHelper.LaunchKoryaAppletEx( fProgID_SearchTranslator, 0, s, fEnginePair, fEngineStyle);
            }
            catch{
                return(false);
            }
            return(true);
        }

        public bool LaunchEDXBrowser(string s){
            try{
                // This launcher uses the other helper call and passes the pair without a style.
                fXlateHelper.LaunchKoryaApplet( fProgID_EDXBrowser, 0, s, fEnginePair);
            }
            catch{
                return(false);
            }
            return(true);
        }

        public bool LaunchAddinSpeech(string s){
            try{
                // Null or empty text is a no-op that still reports success.
                if(s!=null && s.Length>0){
                    fTaroHelper.LVSpeechWithSelectLanguage(s);
                }
            }
            catch{
                return(false);
            }
            return(true);
        }

        public bool LaunchStyleManager(string s){
            try{
                // The style manager is opened for the current pair and style.
                fXlateHelper.ShowTranslationStyleManager(0, 0, fEnginePair, fEngineStyle);
            }
            catch{
                return(false);
            }
            return(true);
        }

        public bool LaunchFontPrefsEditor(){
            try{
                fXlateHelper.EditProductPreferences();
            }
            catch{
                return(false);
            }
            return(true);
        }
		
		// 新Helpへ行く固有のモジュールを用意しました。
		public bool LaunchHtmlHelp(string file, string contents){
			try{
				string myhelpfile;
				string installfolder;
				// The install folder comes from the local-machine key; when that key is absent
				// OpenSubKey returns null, the next line throws and the result is false.
				RegistryKey rKey = Registry.LocalMachine.OpenSubKey(fHelpInfoKey);
                installfolder = (string)rKey.GetValue(fHelpInfoName);
                rKey.Close();
				// file is appended directly, so it begins with a backslash: file @"\guide.chm"
				// with folder C:\App gives C:\App\AddinFiles\guide.chm, and Help.ShowHelp opens it
				// at the topic named by contents.
				myhelpfile = installfolder + @"\AddinFiles" + file ;
				Help.ShowHelp(null, myhelpfile, HelpNavigator.Topic ,contents);
			}
			catch{
                return(false);
            }
            return(true);
		}
		
        public long GetLookupDictionaryInfo(){
            // Asks the helper again rather than returning the count cached by
            // InitializeLookupDictionary, and does not update that cache.
            return(fLookupHelper.GetDictionaryInfo());
        }

        public long GetCurrentLookupDictionaryIndex(){
            return(fCurrentLookupDictionary);
        }

        public string GetCurrentLookupDictionaryName(){
            // Reads the name at the current index; this throws if InitializeLookupDictionary has
            // not filled the names or found none.
            return((string)fLookupDictionaryName.GetValue(fCurrentLookupDictionary));
        }

        // 辞書Indexに対応した辞書名称を得る
        public string GetIndexLookupDictionaryName(long lDct){
            // lDct is used directly as an index into the name list; an index outside it throws.
            return((string)fLookupDictionaryName.GetValue(lDct));
        }

        public string GetLookupDynamicMenuString(){
            // Builds the customUI dynamic menu XML with one toggle button per dictionary; with two
            // dictionaries the ids are X16_LookupDictionary_00 and X16_LookupDictionary_01. The
            // getPressed and onAction names written here match the two methods below, which
            // receive a button's id.
            StringBuilder sb = new StringBuilder("<menu xmlns=\"http://schemas.microsoft.com/office/2006/01/customui\" >");
            for(int i = 0; i < fLookupDictionaryCount; i++){
                sb.Append("<toggleButton id=\"");
                sb.Append((string)fLookupDictionaryKey.GetValue(i));
                sb.Append("\" label=\"");
                sb.Append((string)fLookupDictionaryName.GetValue(i));
                sb.Append("\" getPressed=\"GetLookupDictionaryToggleButtonPressed\" onAction=\"OnLookupDictionaryToggleButtonClicked\" />");
            }
            sb.Append("</menu>");
            return(sb.ToString());
        }

        public bool GetLookupDictionaryToggleButtonPressed(string id){
            // Only the button whose id belongs to the current dictionary reads as pressed, so the
            // toggle buttons act as a single choice.
            string n = (string)fLookupDictionaryKey.GetValue(fCurrentLookupDictionary);
            if(n==id){
                return(true);
            }
            return(false);
        }

        public void OnLookupDictionaryToggleButtonClicked(string id){
            // Finds the clicked id in the id list and makes that dictionary current; an unknown id
            // leaves the selection as it was.
            for(int i = 0; i < fLookupDictionaryCount; i++){
                string n = (string)fLookupDictionaryKey.GetValue(i);
                if(n==id){
                    fCurrentLookupDictionary = i;
                    break;
                }
            }
        }

        public void OnLookupDictionarySubCommand(long index){
            // Takes the index as given without checking it against the dictionary count;
            // InitializeLookupDictionary resets an index that is too large to 0.
            fCurrentLookupDictionary = (int)index;
        }

        public void OnDictionaryLookup(string s, int callbrowser){
            // callbrowser 0 opens a new dictionary viewer and sends it the text with command 0;
            // any other value asks the lookup helper, with mode 1 and the current pair and style.
            // Nothing here is caught, so failures reach the caller.
            if(callbrowser==0){
                LVDictionaryViewerLib.CLVDictionaryViewer oDicView = new LVDictionaryViewerLib.CLVDictionaryViewer();
                oDicView.Show();
                oDicView.Command(0, s);
            }
            else{
                fLookupHelper.DoDictionaryLookup(1, s, fEnginePair, fEngineStyle);
            }
        }

        public bool SendToTA(string src){
            try {
                // Empty or null text succeeds without launching anything.
                if(string.IsNullOrEmpty(src)){
                    return(true);
                }
                // The assistant object is created only once and kept in the field; the launch
                // itself goes through the helper with the same ProgID and current selection as
                // LaunchTranslationAssistant.
                if(fTranslatorAssistant==null) {
                    fTranslatorAssistant = new TranslatorAssistantLib.TranslationAssistantApplication();
                }
                fXlateHelper.LaunchKoryaAppletEx( TranslationAssistantProgID, 0, src, CurrentEnginePair, CurrentEngineStyle);
            }
            catch{
                return(false);
            }
            return(true);
        }
    }
}
