/*
 * Drives the built helper as the browser would and checks what comes back. Each test starts from
 * reset registry and config state and sends length-framed JSON requests through HelperProcess. It
 * parses each JSON reply into XML to read its type, msg, key and other fields. State changes are
 * checked by starting a fresh process, since Request uses a new process per message. Window, click
 * and pixel checks go through the X tools xwininfo, xdotool and xwd.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Linq;
using Microsoft.Win32;
using Xunit;

namespace ExtentionHelper.Tests
{
    /// <summary>Each request as the browser sends it to the started helper.</summary>
    public class HelperRequestTests
    {
        public HelperRequestTests()
        {
            // Tests run one at a time, as the assembly turns off parallel runs, so this reset
            // cannot race another test's registry writes.
            HelperProcess.Reset();
        }

        static XElement[] Items(string reply)
        {
            // List replies parse to an array. The first element carries the reply type and the
            // selected index, and each later element is one entry.
            Assert.NotNull(reply);
            return HelperProcess.Parse(reply).Elements().ToArray();
        }

        static string Value(XElement item, string name)
        {
            // A missing field ends the test with a NullReferenceException.
            return item.Element(name).Value;
        }

        static string[] StyleNames(XElement[] items)
        {
            // Skips the header element and decodes the URI-encoded UI style names.
            return items.Skip(1).Select(i => Uri.UnescapeDataString(Value(i, "msg"))).ToArray();
        }

        [Fact]
        public void StyleListStartsWithTheSelectedStyle()
        {
            // Type 1 asks for styles. Reply type 7 with msg 0 means the first style is selected,
            // and English to Japanese offers three styles.
            XElement[] items = Items(HelperProcess.Request("{\"type\":1,\"msg\":\"\",\"key\":\"\"}"));
            Assert.Equal("7", Value(items[0], "type"));
            Assert.Equal("0", Value(items[0], "msg"));
            Assert.Equal(new[] { "一般", "ビジネス", "技術" }, StyleNames(items));
        }

        [Fact]
        public void EnginePairsCarryVersionProductNamesAndListedPairs()
        {
            // Four products are installed. verk is expected to hold only Pro and Light, joined by
            // $LV$, so not every product adds a word.
            HelperProcess.Install("XProV16", "DalleTia Pro 16");
            HelperProcess.Install("ValrozaV17", "Valroza Old 17");
            HelperProcess.Install("ValrozaV19", "Valroza Light 19");
            HelperProcess.Install("ValrozaV20", "Valroza Pro 20");
            XElement[] items = Items(HelperProcess.Request("{\"type\":0,\"msg\":\"\",\"key\":\"\"}"));
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ExtentionHelper.exe");
            Assert.Equal("6", Value(items[0], "type"));
            Assert.Equal("0", Value(items[0], "msg"));
            // ver must equal the ProductVersion of the very exe that answered.
            Assert.Equal(FileVersionInfo.GetVersionInfo(exe).ProductVersion, Value(items[0], "ver"));
            Assert.Equal("Pro$LV$Light", Value(items[0], "verk"));
            // Every installed pair is listed in the stub's order with type 0. The name is
            // URI-encoded, and English to Japanese gets img/E_J.png.
            Assert.Equal(new[] { "English to Japanese", "Japanese to English", "English to French", "French to English" },
                items.Skip(1).Select(i => Value(i, "msg")));
            Assert.All(items.Skip(1), i => Assert.Equal("0", Value(i, "type")));
            Assert.Equal("英語から日本語へ", Uri.UnescapeDataString(Value(items[1], "name")));
            Assert.Equal("img/E_J.png", Value(items[1], "path"));
        }

        [Fact]
        public void EnginePairsAnswerWhenProductNamesHaveNoSecondWord()
        {
            // Product names without a space give an empty verk. The reply still holds the header
            // plus the four pairs, five elements in all.
            HelperProcess.Install("XProV16", "DalleTiaPro");
            HelperProcess.Install("ValrozaV19", "Valroza19");
            XElement[] items = Items(HelperProcess.Request("{\"type\":0,\"msg\":\"\",\"key\":\"\"}"));
            Assert.Equal("", Value(items[0], "verk"));
            Assert.Equal(5, items.Length);
        }

        [Fact]
        public void TranslateAnswersTheEncodedResultWithTheKey()
        {
            // Type 2 replies with one object rather than a list. It repeats the key and carries
            // the URI-encoded translation.
            XElement reply = HelperProcess.Parse(HelperProcess.Request("{\"type\":2,\"msg\":\"hello\",\"key\":\"k1\"}"));
            Assert.Equal("2", Value(reply, "type"));
            Assert.Equal("k1", Value(reply, "key"));
            Assert.Equal("[English to Japanese/General] hello", Uri.UnescapeDataString(Value(reply, "msg")));
        }

        [Fact]
        public void ListTranslationKeepsReadingUntilTheStopButton()
        {
            using (var helper = new HelperProcess())
            {
                helper.Send("{\"type\":3,\"msg\":\"\\\\u0068\\\\u0069\",\"key\":\"p1\"}");
                string reply = helper.Receive();
                Assert.Contains("\"msg\": \"\\u005B", reply);
                XElement first = HelperProcess.Parse(reply);
                Assert.Equal("[English to Japanese/General/HTML] hi", Value(first, "msg"));
                Assert.Equal("p1", Value(first, "key"));

                // A second request to the same process is also answered, so reading continues
                // while the stop dialog is open.
                helper.Send("{\"type\":3,\"msg\":\"\\\\u0041\",\"key\":\"p2\"}");
                Assert.Equal("p2", Value(HelperProcess.Parse(helper.Receive()), "key"));

                // Waits until the stop button's window is viewable, then clicks 10 pixels inside
                // its upper-left corner.
                string button = HelperProcess.Window("翻訳を中止");
                int x = int.Parse(Regex.Match(button, @"Absolute upper-left X:\s+(\d+)").Groups[1].Value);
                int y = int.Parse(Regex.Match(button, @"Absolute upper-left Y:\s+(\d+)").Groups[1].Value);
                HelperProcess.X("xdotool", string.Format("mousemove {0} {1} click 1", x + 10, y + 10));
                // The click alone, with no request sent, makes the helper send a type 3 reply
                // whose msg is $LVSTOPLV$.
                XElement stop = HelperProcess.Parse(helper.Receive());
                Assert.Equal("3", Value(stop, "type"));
                Assert.Equal("$LVSTOPLV$", Value(stop, "msg"));

                helper.Send("{\"type\":3,\"msg\":\"\\\\u0041\",\"key\":\"p3\"}");
                // After the stop, a further list request gets no reply within five seconds.
                Assert.Null(helper.Receive(5000));
            }
        }

        [Fact]
        public void SavedPairAndStyleAreSeenByTheNextProcess()
        {
            // SET_PAIR with msg 1 selects Japanese to English and answers with its two styles. A
            // new process then reports pair 1 in the header.
            XElement[] styles = Items(HelperProcess.Request("{\"type\":4,\"msg\":\"1\",\"key\":\"SET_PAIR\"}"));
            Assert.Equal("7", Value(styles[0], "type"));
            Assert.Equal(new[] { "一般", "ビジネス" }, StyleNames(styles));
            Assert.Equal("1", Value(Items(HelperProcess.Request("{\"type\":0,\"msg\":\"\",\"key\":\"\"}"))[0], "msg"));

            // SET_STYLE echoes its key, and the next process reports style 1 as selected.
            XElement echo = HelperProcess.Parse(HelperProcess.Request("{\"type\":4,\"msg\":\"1\",\"key\":\"SET_STYLE\"}"));
            Assert.Equal("SET_STYLE", Value(echo, "key"));
            Assert.Equal("1", Value(Items(HelperProcess.Request("{\"type\":1,\"msg\":\"\",\"key\":\"\"}"))[0], "msg"));
        }

        [Fact]
        public void ConfigIsStoredOnlyFromNameAndValue()
        {
            // A setting is sent as name$LV$value. GET_CONFIG with an empty value part answers with
            // the stored value.
            XElement set = HelperProcess.Parse(HelperProcess.Request("{\"type\":4,\"msg\":\"color$LV$blue\",\"key\":\"SET_CONFIG\"}"));
            Assert.Equal("color$LV$blue", Value(set, "msg"));
            XElement get = HelperProcess.Parse(HelperProcess.Request("{\"type\":4,\"msg\":\"color$LV$\",\"key\":\"GET_CONFIG\"}"));
            Assert.Equal("color$LV$blue", Value(get, "msg"));

            // A msg with more than one separator is echoed back but not stored, so reading size
            // gives an empty value.
            XElement odd = HelperProcess.Parse(HelperProcess.Request("{\"type\":4,\"msg\":\"size$LV$1$LV$2\",\"key\":\"SET_CONFIG\"}"));
            Assert.Equal("size$LV$1$LV$2", Value(odd, "msg"));
            get = HelperProcess.Parse(HelperProcess.Request("{\"type\":4,\"msg\":\"size$LV$\",\"key\":\"GET_CONFIG\"}"));
            Assert.Equal("size$LV$", Value(get, "msg"));
        }

        [Theory]
        [InlineData("stylemanager", "ShowTranslationStyleManager(0, 0, English to Japanese, General)")]
        [InlineData("selecttranslationassistant", "LaunchKoryaAppletEx(X16TranslationAssistant.Application, 0, ABC, English to Japanese, General)")]
        [InlineData("selectsearchdictionary", "LaunchKoryaAppletEx(X16DictionaryBrowserLight.Application, 0, ABC, English to Japanese, General)")]
        [InlineData("selectspeech", "LVSpeechWithSelectLanguage(ABC)")]
        public void LaunchRequestsHandTheTextToTheCompanion(string key, string call)
        {
            using (var helper = new HelperProcess())
            {
                helper.Send("{\"type\":5,\"msg\":\"\\\\u0041BC\",\"key\":\"" + key + "\"}");
                Assert.Equal("OK", Value(HelperProcess.Parse(helper.Receive()), "msg"));
                for (int i = 0; i < 50 && !helper.Error.Contains(call); i++) Thread.Sleep(100);
                Assert.Contains(call, helper.Error);
            }
        }

        [Fact]
        public void ChangeEraRewritesTheManifestForTheNextInstall()
        {
            string folder = HelperProcess.Install("ValrozaV19", "Valroza Light 19");
            // XX30 leaves no manifest. XX18 writes one naming ExtentionHelper.exe in the product's
            // DotNetModules folder, with JSON-escaped backslashes.
            Assert.Equal("OK", Value(HelperProcess.Parse(HelperProcess.Request("{\"type\":5,\"msg\":\"XX30\",\"key\":\"changekoryaera\"}")), "msg"));
            Assert.False(File.Exists(HelperProcess.Manifest));

            Assert.Equal("OK", Value(HelperProcess.Parse(HelperProcess.Request("{\"type\":5,\"msg\":\"XX18\",\"key\":\"changekoryaera\"}")), "msg"));
            Assert.Contains("\"path\": \"" + folder + @"\\DotNetModules\\ExtentionHelper.exe" + "\"", File.ReadAllText(HelperProcess.Manifest));
        }

        [Fact]
        public void CloseAppAnswersAndEndsTheHelper()
        {
            using (var helper = new HelperProcess())
            {
                // closeapp is answered with OK and its own key, and the process must then end by
                // itself within 15 seconds.
                helper.Send("{\"type\":5,\"msg\":\"\",\"key\":\"closeapp\"}");
                XElement reply = HelperProcess.Parse(helper.Receive());
                Assert.Equal("OK", Value(reply, "msg"));
                Assert.Equal("closeapp", Value(reply, "key"));
                Assert.True(helper.WaitForExit(15000));
            }
        }

        [Fact]
        public void CallDotJsonWritesAndRegistersTheManifest()
        {
            string folder = HelperProcess.Install("XProV16", "DalleTia Pro 16");
            // With CALL_DOT_JSON and no request, the helper writes the manifest, registers it and
            // exits. The key's default value is the manifest path, joined with backslashes.
            using (var helper = new HelperProcess("CALL_DOT_JSON"))
            {
                Assert.True(helper.WaitForExit(20000));
            }
            Assert.Contains("\"path\": \"" + folder + @"\\DotNetModules\\ExtentionHelper.exe" + "\"", File.ReadAllText(HelperProcess.Manifest));
            using (RegistryKey rKey = Registry.CurrentUser.OpenSubKey(@"Software\Google\Chrome\NativeMessagingHosts\jp.co.dalletia.trans.pro"))
            {
                Assert.Equal(HelperProcess.ConfigHome + @"\DalleTia_Corp\Valroza_Chrome\call.json", rKey.GetValue(""));
            }
        }

        [Fact]
        public void ShowMessageShowsTheWindowAndLogsTheRequest()
        {
            using (var helper = new HelperProcess("SHOW_MESSAGE"))
            {
                // A width over 100 shows the form has laid out. The dark pixel count must then
                // grow by more than 500 once a request is handled.
                Match width = Regex.Match(HelperProcess.Window("ExtentionForm"), @"Width: (\d+)");
                Assert.True(int.Parse(width.Groups[1].Value) > 100);
                int before = HelperProcess.DarkPixels("ExtentionForm");
                helper.Send("{\"type\":1,\"msg\":\"\",\"key\":\"\"}");
                Assert.NotNull(helper.Receive());
                // Gives the form a second to repaint before the pixels are counted again.
                Thread.Sleep(1000);
                Assert.True(HelperProcess.DarkPixels("ExtentionForm") > before + 500);
            }
        }

        [Fact]
        public void MalformedRequestGetsNoReply()
        {
            using (var helper = new HelperProcess())
            {
                // A truncated JSON body gets no reply within five seconds.
                helper.Send("{\"type\":");
                Assert.Null(helper.Receive(5000));
            }
        }
    }
}
