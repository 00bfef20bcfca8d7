using System;

namespace CommonLibExample
{
    /// <summary>
    /// Uses CommonLib as a caller would: translates the text given on the command line with the
    /// pair whose index is given second (the saved one when left out), and prints what it used.
    /// </summary>
    static class Program
    {
        const string fRegistrySubkey = "Example";

        static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: CommonLibExample.exe <text> [pair index]");
                return 1;
            }
            var lib = new CommonLibrary.CommonLib();
            lib.LoadEngineStatus(fRegistrySubkey);
            lib.InitializeEngines(false);
            lib.InitializeStyles();
            lib.InitializeLookupDictionary();

            Console.WriteLine("pairs:");
            for (int i = 0; i < lib.EnginePairCount; i++)
            {
                Console.WriteLine("  {0}: {1}", i, lib.GetEnginePairName(i));
            }
            if (args.Length > 1)
            {
                lib.SetEnginePairIndex(int.Parse(args[1]));
                lib.InitializeStyles();
            }
            Console.WriteLine("pair: {0}", lib.CurrentEnginePair);
            Console.WriteLine("styles:");
            for (int i = 0; i < lib.EngineStyleCount; i++)
            {
                Console.WriteLine("  {0}: {1}", i, lib.GetEngineStyleName(i));
            }
            Console.WriteLine("translation: {0}", lib.SyncTranslate(args[0]));
            Console.WriteLine("dictionary menu: {0}", lib.GetLookupDynamicMenuString());
            lib.SaveEngineStatus(fRegistrySubkey);
            return 0;
        }
    }
}
