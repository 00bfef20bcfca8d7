// Stand-in for the COM helper LVXHELPERLib of the vendor's translation engine, which can't be had
// here. It holds a few installed pairs and styles and "translates" by marking the text with the
// pair and style in use. Calls that would open another program write one line to standard error.
using System;
using System.Collections.Generic;
using System.Linq;

namespace LVXHELPERLib
{
    public enum ALLOWCROSSENGINE { XLATE_CROSS_ENGINE = 1 }
    public enum UILANGUAGETYPE { XUI_Language = 0 }
    public enum UILANGUAGESHORTCUT { use_shortname = 1 }

    public class XlateHelper
    {
        static readonly string[] InstalledPairs = { "English to Japanese", "Japanese to English", "English to French", "French to English" };
        static readonly Dictionary<string, string> LanguageNames = new Dictionary<string, string>
        {
            { "English", "英語" }, { "Japanese", "日本語" }, { "French", "フランス語" },
        };
        static readonly Dictionary<string, string> StyleNames = new Dictionary<string, string>
        {
            { "General", "一般" }, { "Business", "ビジネス" }, { "Technical", "技術" },
        };

        string fPair = "";
        string fStyle = "";
        int fModeHTML;

        public object GetAllLanguagePairs(ALLOWCROSSENGINE allow)
        {
            return InstalledPairs.ToArray();
        }

        public object GetAllSourceLanguages(ALLOWCROSSENGINE allow)
        {
            return InstalledPairs.Select(p => Split(p)[0]).Distinct().ToArray();
        }

        public object GetAllTargetLanguages(ALLOWCROSSENGINE allow)
        {
            return InstalledPairs.Select(p => Split(p)[1]).Distinct().ToArray();
        }

        public int IsEngineAvailable(string pair)
        {
            return Array.IndexOf(InstalledPairs, pair) >= 0 ? 1 : 0;
        }

        public string GetUILanguageName(string language, UILANGUAGETYPE type, UILANGUAGESHORTCUT shortcut)
        {
            string name;
            return LanguageNames.TryGetValue(language, out name) ? name : language;
        }

        public string GetUILanguagePair(string pair, UILANGUAGESHORTCUT shortcut)
        {
            string[] st = Split(pair);
            return GetUILanguageName(st[0], UILANGUAGETYPE.XUI_Language, shortcut) + "から"
                + GetUILanguageName(st[1], UILANGUAGETYPE.XUI_Language, shortcut) + "へ";
        }

        public object GetPrefsNames(string pair)
        {
            return pair == "English to Japanese" ? new[] { "General", "Business", "Technical" } : new[] { "General", "Business" };
        }

        public object GetUIPrefsNames2(string pair, object names)
        {
            return ((Array)names).Cast<string>().Select(n => StyleNames.ContainsKey(n) ? StyleNames[n] : n).ToArray();
        }

        public void SetEnginePairAndPrefs(string pair, string style)
        {
            fPair = pair;
            fStyle = style;
        }

        public void SetModeHTML(int mode)
        {
            fModeHTML = mode;
        }

        public string SyncTranslate(string text)
        {
            if (IsEngineAvailable(fPair) == 0)
            {
                throw new InvalidOperationException("no engine for " + fPair);
            }
            return "[" + fPair + "/" + fStyle + (fModeHTML != 0 ? "/HTML" : "") + "] " + text;
        }

        public void GetDefaultFontName(string pair, out string source, out string target)
        {
            string[] st = Split(pair);
            source = FontOf(st[0]);
            target = FontOf(st[1]);
        }

        public void LaunchKoryaAppletEx(string progId, int mode, string text, string pair, string style)
        {
            Launched("LaunchKoryaAppletEx", progId, mode, text, pair, style);
        }

        public void LaunchKoryaApplet(string progId, int mode, string text, string pair)
        {
            Launched("LaunchKoryaApplet", progId, mode, text, pair);
        }

        public void ShowTranslationStyleManager(int parent, int mode, string pair, string style)
        {
            Launched("ShowTranslationStyleManager", parent, mode, pair, style);
        }

        public void EditProductPreferences()
        {
            Launched("EditProductPreferences");
        }

        static string[] Split(string pair)
        {
            return pair.Split(new[] { " to " }, StringSplitOptions.None);
        }

        static string FontOf(string language)
        {
            return language == "Japanese" ? "MS UI Gothic" : "Arial";
        }

        /// <summary>Names a call that would open another program on standard error, never on standard output.</summary>
        internal static void Launched(string call, params object[] args)
        {
            Console.Error.WriteLine(call + "(" + string.Join(", ", args) + ")");
        }
    }

    public class VBAHelper
    {
        public int bCancel;

        public void ShowCancelDialog(string title)
        {
            XlateHelper.Launched("ShowCancelDialog", title);
        }

        public void HideCancelDialog()
        {
            XlateHelper.Launched("HideCancelDialog");
        }
    }
}
