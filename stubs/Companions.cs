// Stand-ins for the COM helpers of the vendor's companion programs (lookup dictionaries, speech,
// translation assistant, dictionary viewer), which can't be had here. Calls that would open one
// of those programs write one line to standard error.
using LVXHELPERLib;

namespace LOOKUPHELPERLib
{
    public class HelperCom
    {
        static readonly string[] Dictionaries = { "英和辞典", "和英辞典", "英仏辞典" };

        public int GetDictionaryInfo()
        {
            return Dictionaries.Length;
        }

        public string GetDictionaryName(int index)
        {
            return Dictionaries[index];
        }

        public void DoDictionaryLookup(int mode, string text, string pair, string style)
        {
            XlateHelper.Launched("DoDictionaryLookup", mode, text, pair, style);
        }
    }
}

namespace TAROHELPERLib
{
    public class HelperCom
    {
        public void LVSpeechWithSelectLanguage(string text)
        {
            XlateHelper.Launched("LVSpeechWithSelectLanguage", text);
        }
    }
}

namespace TranslatorAssistantLib
{
    /// <summary>Only created by the caller; the text reaches the assistant through the applet launcher.</summary>
    public class TranslationAssistantApplication
    {
    }
}

namespace LVDictionaryViewerLib
{
    public class CLVDictionaryViewer
    {
        public void Show()
        {
            XlateHelper.Launched("CLVDictionaryViewer.Show");
        }

        public void Command(int command, string text)
        {
            XlateHelper.Launched("CLVDictionaryViewer.Command", command, text);
        }
    }
}

namespace DalleTia.Interfaces
{
    /// <summary>Only the type of a field that nothing uses.</summary>
    public class ModuleInfo
    {
    }
}
