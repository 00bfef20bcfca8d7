/*
 * Decides from the command-line arguments whether to run a window or a single background step,
 * then hands control to ExtentionForm. Before any form exists, Main sets two static flags on
 * ExtentionForm. Either Application.Run drives a message loop, or the form is only constructed and
 * the process ends once the constructor returns. ExtentionConfig holds a fixed table of
 * translation language pairs, each with a Japanese label and an image path.
 */
using System.Resources;

namespace ExtentionHelper
{
	/// <summary>
	/// Entry point only; it keeps no state of its own besides the two flags it sets on
	/// ExtentionForm.
	/// </summary>
	static class Program
	{
		/// <summary>
		/// SHOW_MESSAGE shows the window and its log; CALL_DOT_JSON only writes and registers the
		/// manifest. Other arguments, such as the extension's origin, are ignored.
		/// </summary>
		[System.STAThread]
		static void Main(string[] args)
		{
			// Array.IndexOf compares whole elements with string equality, so the flag matches only
			// as an exact, case-sensitive argument at any position; "show_message" or
			// "SHOW_MESSAGE=1" leave it false.
			ExtentionForm.SHOW_MESSAGE = System.Array.IndexOf(args, "SHOW_MESSAGE") >= 0;
			// Parsed the same way as the flag above; both are assigned before any ExtentionForm is
			// constructed, so construction already sees their final values.
			ExtentionForm.CALL_DOT_JSON = System.Array.IndexOf(args, "CALL_DOT_JSON") >= 0;
			// CALL_DOT_JSON takes precedence. With both flags present, SHOW_MESSAGE is still set
			// to true, but Application.Run is never called, so no message loop runs. Main returns
			// right after the constructor, and the process exits.
			if (ExtentionForm.CALL_DOT_JSON) new ExtentionForm();
			else System.Windows.Forms.Application.Run(new ExtentionForm());
		}
	}

	/// <summary>
	/// The pair table holds 72 rows of three columns: column 0 is the "Source to Target" name,
	/// column 1 the Japanese label and column 2 a relative image path. Read it with GetLength(0)
	/// for rows and GetLength(1) for columns; for example [0,2] is "img/E_J.png". Image names join
	/// the source and target initials with an underscore, with Cs and Ct for the two Chinese
	/// scripts. Not every combination is present: the Chinese sources have only English, Japanese
	/// and Korean targets. The field is public, static and not readonly, so any code can change its
	/// entries.
	/// </summary>
	public class ExtentionConfig
	{
		/// <summary>
		/// 変換エンジンからみた言語ペアの表
		/// </summary>
		public static string[,] TRANSRATE_ENGINE_PAIRS = {
		// 英語から他言語へ
		{ "English to Japanese",   "英語から日本語へ",    "img/E_J.png", },
		{ "English to ChineseS",   "英語から中国語（簡体字）へ",     "img/E_Cs.png", },
		{ "English to ChineseT",   "英語から中国語（繁体字）へ",     "img/E_Ct.png", },
		{ "English to French",     "英語からフランス語へ", "img/E_F.png", },
		{ "English to German",     "英語からドイツ語へ",   "img/E_G.png", },
		{ "English to Italian",    "英語からイタリア語へ", "img/E_I.png", },
		{ "English to Korean",     "英語から韓国語へ",     "img/E_K.png", },
		{ "English to Portuguese", "英語からポルトガル語へ", "img/E_P.png", },
		{ "English to Russian",    "英語からロシア語へ",   "img/E_R.png", },
		{ "English to Spanish",    "英語からスペイン語へ", "img/E_S.png", },

		// 日本語から他言語へ
		{ "Japanese to English",   "日本語から英語へ",     "img/J_E.png", },
		{ "Japanese to ChineseS",  "日本語から中国語（簡体字）へ",   "img/J_Cs.png", },
		{ "Japanese to ChineseT",  "日本語から中国語（繁体字）へ",   "img/J_Ct.png", },
		{ "Japanese to French",    "日本語からフランス語へ", "img/J_F.png", },
		{ "Japanese to German",    "日本語からドイツ語へ",   "img/J_G.png", },
		{ "Japanese to Italian",   "日本語からイタリア語へ", "img/J_I.png", },
		{ "Japanese to Korean",    "日本語から韓国語へ",     "img/J_K.png", },
		{ "Japanese to Portuguese","日本語からポルトガル語へ","img/J_P.png", },
		{ "Japanese to Russian",   "日本語からロシア語へ",   "img/J_R.png", },
		{ "Japanese to Spanish",   "日本語からスペイン語へ", "img/J_S.png", },

		// 中国語（簡体字）から他言語へ
		{ "ChineseS to English",   "中国語（簡体字）から英語へ",    "img/Cs_E.png", },
		{ "ChineseS to Japanese",  "中国語（簡体字）から日本語へ",   "img/Cs_J.png", },
		{ "ChineseS to Korean",    "中国語（簡体字）から韓国語へ",   "img/Cs_K.png", },

		// 中国語（繁体字）から他言語へ
		{ "ChineseT to English",   "中国語（繁体字）から英語へ",     "img/Ct_E.png", },
		{ "ChineseT to Japanese",  "中国語（繁体字）から日本語へ",   "img/Ct_J.png", },
		{ "ChineseT to Korean",    "中国語（繁体字）から韓国語へ",   "img/Ct_K.png", },

		// フランス語から他言語へ
		{ "French to English",	 "フランス語から英語へ",     "img/F_E.png", },
		{ "French to Japanese",	"フランス語から日本語へ",   "img/F_J.png", },
		{ "French to German",	"フランス語からドイツ語へ", "img/F_G.png", },
		{ "French to Italian",	"フランス語からイタリア語へ","img/F_I.png", },
		{ "French to Portuguese","フランス語からポルトガル語へ","img/F_P.png", },
		{ "French to Russian",	"フランス語からロシア語へ",	"img/F_R.png", },
		{ "French to Spanish",	"フランス語からスペイン語へ","img/F_S.png", },

		// ドイツ語から他言語へ
		{ "German to English",	"ドイツ語から英語へ",		"img/G_E.png", },
		{ "German to Japanese",	"ドイツ語から日本語へ",   "img/G_J.png", },
		{ "German to French",	"ドイツ語からフランス語へ", "img/G_F.png", },
		{ "German to Italian",	"ドイツ語からイタリア語へ",	"img/G_I.png", },
		{ "German to Portuguese","ドイツ語からポルトガル語へ","img/G_P.png", },
		{ "German to Russian",	"ドイツ語からロシア語へ",	"img/G_R.png", },
		{ "German to Spanish",	"ドイツ語からスペイン語へ","img/G_S.png", },

		// イタリア語から他言語へ
		{ "Italian to English",	"イタリア語から英語へ",		"img/I_E.png", },
		{ "Italian to Japanese",	"イタリア語から日本語へ",	"img/I_J.png", },
		{ "Italian to French",	"イタリア語からフランス語へ","img/I_F.png", },
		{ "Italian to German",	"イタリア語からドイツ語へ",	"img/I_G.png", },
		{ "Italian to Portuguese","イタリア語からポルトガル語へ","img/I_P.png", },
		{ "Italian to Russian",	"イタリア語からロシア語へ",	"img/I_R.png", },
		{ "Italian to Spanish",	"イタリア語からスペイン語へ","img/I_S.png", },

		// 韓国語から他言語へ
		{ "Korean to English",   "韓国語から英語へ",     "img/K_E.png", },
		{ "Korean to Japanese",  "韓国語から日本語へ",   "img/K_J.png", },
		{ "Korean to ChineseS",  "韓国語から中国語（簡体字）へ",     "img/K_Cs.png", },
		{ "Korean to ChineseT",  "韓国語から中国語（繁体字）へ",     "img/K_Ct.png", },

		// ポルトガル語から他言語へ
		{ "Portuguese to English",	"ポルトガル語から英語へ",		"img/P_E.png", },
		{ "Portuguese to Japanese",	"ポルトガル語から日本語へ",	"img/P_J.png", },
		{ "Portuguese to French",	"ポルトガル語からフランス語へ","img/P_F.png", },
		{ "Portuguese to German",	"ポルトガル語からドイツ語へ",	"img/P_G.png", },
		{ "Portuguese to Italian",	"ポルトガル語からイタリア語へ","img/P_I.png", },
		{ "Portuguese to Russian",	"ポルトガル語からロシア語へ",	"img/P_R.png", },
		{ "Portuguese to Spanish",	"ポルトガル語からスペイン語へ","img/P_S.png", },

		// ロシア語から他言語へ
		{ "Russian to English",	"ロシア語から英語へ",		"img/R_E.png", },
		{ "Russian to Japanese",	"ロシア語から日本語へ",	"img/R_J.png", },
		{ "Russian to French",	"ロシア語からフランス語へ","img/R_F.png", },
		{ "Russian to German",	"ロシア語からドイツ語へ",	"img/R_G.png", },
		{ "Russian to Italian",	"ロシア語からイタリア語へ",	"img/R_I.png", },
		{ "Russian to Portuguese","ロシア語からポルトガル語へ","img/R_P.png", },
		{ "Russian to Spanish",	"ロシア語からスペイン語へ","img/R_S.png", },

		// スペイン語から他言語へ
		{ "Spanish to English",	"スペイン語から英語へ",		"img/S_E.png", },
		{ "Spanish to Japanese",	"スペイン語から日本語へ",	"img/S_J.png", },
		{ "Spanish to French",	"スペイン語からフランス語へ","img/S_F.png", },
		{ "Spanish to German",	"スペイン語からドイツ語へ",	"img/S_G.png", },
		{ "Spanish to Italian",	"スペイン語からイタリア語へ",	"img/S_I.png", },
		{ "Spanish to Portuguese","スペイン語からポルトガル語へ","img/S_P.png", },
		{ "Spanish to Russian",	"スペイン語からロシア語へ",	"img/S_R.png", },

	};
	}


}
