/*
 * Checks the rules CommonLib keeps by calling it in-process against the helper classes under
 * stubs. Each test starts from reset product keys and builds a library through Loaded, in the
 * order a caller uses. It then asserts on pairs, styles, saved status, the dictionary menu,
 * translation flags and the calls written to standard error. The expected names and indexes follow
 * the fixed lists in XlateHelper and HelperCom: four pairs, up to three styles and three
 * dictionaries.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using CommonLibrary;
using Microsoft.Win32;
using Xunit;

namespace ExtentionHelper.Tests
{
    /// <summary>The rules CommonLib's calls rest on, called directly on the stand-ins.</summary>
    public class CommonLibTests
    {
        /// <summary>
        /// Every load and save in these tests uses this one subkey, so a second Loaded reads what
        /// an earlier SaveEngineStatus wrote.
        /// </summary>
        const string Subkey = "CommonLibTests";

        public CommonLibTests()
        {
            // xUnit makes a new instance for each test, so this reset runs before every test and
            // clears the product's registry keys and folders.
            HelperProcess.Reset();
        }

        /// <summary>
        /// Status is loaded first, then the engines, then the styles of the loaded pair, then the
        /// dictionaries, as the example program does.
        /// </summary>
        static CommonLib Loaded()
        {
            var lib = new CommonLib();
            lib.LoadEngineStatus(Subkey);
            lib.InitializeEngines(false);
            lib.InitializeStyles();
            lib.InitializeLookupDictionary();
            return lib;
        }

        /// <summary>What the stand-ins wrote to standard error while the action ran.</summary>
        static string Captured(Action action)
        {
            // Standard error is swapped for a StringWriter and restored in finally, so a failing
            // assertion inside the action still leaves later output where it was.
            TextWriter error = Console.Error;
            var captured = new StringWriter();
            Console.SetError(captured);
            try { action(); } finally { Console.SetError(error); }
            return captured.ToString();
        }

        [Fact]
        public void PairIsRebuiltFromSourceAndTarget()
        {
            CommonLib lib = Loaded();
            // The distinct sources are English, Japanese and French, so index 1 gives Japanese
            // while the target stays Japanese; no engine has Japanese to Japanese.
            lib.SetEngineSourceIndex(1);
            Assert.Equal("Japanese to Japanese", lib.CurrentEnginePair);
            Assert.False(lib.EngineAvailable);
            Assert.False(lib.ShowCancelDialog());

            // The distinct targets are Japanese, English and French, so index 1 gives Japanese to
            // English. That is installed pair 1, which offers General and Business.
            lib.SetEngineTargetIndex(1);
            Assert.Equal("Japanese to English", lib.CurrentEnginePair);
            Assert.Equal(1, lib.SelectedEnginePair);
            Assert.True(lib.ShowCancelDialog());
            Assert.Equal("ビジネス", lib.GetEngineStyleName(1));
        }

        [Fact]
        public void StyleFallsBackToTheFirstWhenThePairChanges()
        {
            CommonLib lib = Loaded();
            // Technical, style 2, exists only for English to Japanese. English to French offers
            // General and Business, so InitializeStyles falls back to General.
            lib.SetEngineStyleIndex(2);
            Assert.Equal("Technical", lib.CurrentEngineStyle);
            lib.SetEnginePairIndex(2);
            lib.InitializeStyles();
            Assert.Equal("General", lib.CurrentEngineStyle);

            lib.SetEngineStyleIndex(1);
            // Business exists for English to Japanese too, so it is kept when the pair changes
            // through the Outlook setter.
            lib.SetEnginePairIndexOutlook(0);
            lib.InitializeStyles();
            Assert.Equal("English to Japanese", lib.CurrentEnginePair);
            Assert.Equal("Business", lib.CurrentEngineStyle);
        }

        [Fact]
        public void StatusIsSavedAndLoadedWithDefaultsOnAFirstRun()
        {
            // With nothing saved, the defaults are the first pair, the first style and the first
            // dictionary.
            CommonLib lib = Loaded();
            Assert.Equal("English to Japanese", lib.CurrentEnginePair);
            Assert.Equal("General", lib.CurrentEngineStyle);
            Assert.Equal(0, lib.GetCurrentLookupDictionaryIndex());
            lib.SetEnginePairIndex(2);
            lib.InitializeStyles();
            lib.SetEngineStyleIndex(1);
            // Sub command 2 picks the third dictionary, 英仏辞典, which the second Loaded must read
            // back.
            lib.OnLookupDictionarySubCommand(2);
            lib.SaveEngineStatus(Subkey);

            lib = Loaded();
            Assert.Equal("English to French", lib.CurrentEnginePair);
            Assert.Equal("Business", lib.CurrentEngineStyle);
            Assert.Equal("英仏辞典", lib.GetCurrentLookupDictionaryName());
        }

        [Fact]
        public void MenuListsDictionariesAndTogglesSelectOne()
        {
            CommonLib lib = Loaded();
            Assert.Equal(3, lib.GetLookupDictionaryInfo());
            // The menu string is XML. Each dictionary is one child element whose id is
            // X16_LookupDictionary_ plus a two-digit index and whose label is the dictionary name.
            XElement menu = XElement.Parse(lib.GetLookupDynamicMenuString());
            Assert.Equal(new[] { "X16_LookupDictionary_00", "X16_LookupDictionary_01", "X16_LookupDictionary_02" },
                menu.Elements().Select(e => (string)e.Attribute("id")));
            Assert.Equal("和英辞典", (string)menu.Elements().ElementAt(1).Attribute("label"));
            Assert.True(lib.GetLookupDictionaryToggleButtonPressed("X16_LookupDictionary_00"));

            lib.OnLookupDictionaryToggleButtonClicked("X16_LookupDictionary_02");
            // An id that names no dictionary leaves the selection at 2.
            lib.OnLookupDictionaryToggleButtonClicked("unknown");
            Assert.Equal(2, lib.GetCurrentLookupDictionaryIndex());
            Assert.True(lib.GetLookupDictionaryToggleButtonPressed("X16_LookupDictionary_02"));
            Assert.False(lib.GetLookupDictionaryToggleButtonPressed("X16_LookupDictionary_00"));

            // Index 7 is past the three dictionaries; after InitializeLookupDictionary the current
            // one is the first again.
            lib.OnLookupDictionarySubCommand(7);
            lib.InitializeLookupDictionary();
            Assert.Equal("英和辞典", lib.GetCurrentLookupDictionaryName());
        }

        [Fact]
        public void TwoPairBranchTakesTheFirstAvailablePair()
        {
            var lib = new CommonLib();
            lib.LoadEngineStatus(Subkey);
            // An unknown pair set before InitializeEngines(true) is replaced by the first
            // available pair. Only two pairs are listed here: English to Japanese and Japanese to
            // English.
            lib.CurrentEnginePair = "Korean to English";
            Assert.True(lib.InitializeEngines(true));
            Assert.Equal(2, lib.EnginePairCount);
            Assert.Equal("English to Japanese", lib.CurrentEnginePair);
            Assert.Equal("Japanese", lib.CurrentEngineTarget);
            Assert.Equal("日本語から英語へ", lib.GetEnginePairName(1));
            Assert.Equal("日本語", lib.GetEngineSourceName(1));
        }

        [Fact]
        public void TranslationFlagsAndHtmlModeLastOneCall()
        {
            CommonLib lib = Loaded();
            // The second argument 1 turns HTML mode on for that call only, so the following plain
            // call has no /HTML mark.
            Assert.Equal("[English to Japanese/General/HTML] <b>x</b>", lib.SyncTranslate("<b>x</b>", 1));
            Assert.Equal("[English to Japanese/General] x", lib.SyncTranslate("x"));
            // The flags are read in this order: IsTranslationOK is false, IsCancel is true, and
            // IsTranslationOK is then true.
            Assert.False(lib.IsTranslationOK());
            Assert.True(lib.IsCancel());
            Assert.True(lib.IsTranslationOK());
        }

        [Fact]
        public void CompanionCallsCarryTheTextPairAndStyle()
        {
            CommonLib lib = Loaded();
            // An empty text writes nothing to standard error, yet SendToTA still answers true.
            Assert.Equal("", Captured(() => Assert.True(lib.SendToTA(""))));
            Assert.Contains("LaunchKoryaAppletEx(X16TranslationAssistant.Application, 0, text, English to Japanese, General)",
                Captured(() => Assert.True(lib.SendToTA("text"))));
            // Mode 0 goes to the dictionary viewer's Command, and mode 1 to DoDictionaryLookup
            // with the current pair and style.
            Assert.Contains("CLVDictionaryViewer.Command(0, word)", Captured(() => lib.OnDictionaryLookup("word", 0)));
            Assert.Contains("DoDictionaryLookup(1, word, English to Japanese, General)", Captured(() => lib.OnDictionaryLookup("word", 1)));
        }
    }
}
