/*
 * Builds a text store in the folder named by the first argument, or under the temp path, then
 * reads it back through a second builder. rewritten starts as a copy of the line and goes to
 * Process by reference. The reader takes each 32-hex-digit ID from it and looks that ID up under
 * en-US and page Program.cs.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using GarreLix.Code.Globalization;
using GarreLix.Resources.Shared;

// Creates a lite store, rewrites one line of source into lookup macros, commits, reopens the
// store read-only and prints the rewritten line and the texts that the store finds.
class Program
{
    static void Main(string[] args)
    {
        string dir = args.Length > 0 ? args[0] : Path.Combine(Path.GetTempPath(), "lite-store-example");
        Directory.CreateDirectory(dir);
        string path = Path.Combine(dir, "texts");

        UniStrResBuilder builder = new UniStrResBuilder(dir, "en-US");
        builder.SetCultures(new[] { new ACulture { Code = "en-US" } });
        builder.SetWriter(ResStorageType.UniResLite);
        builder.CreateDatabase(path, true);

        string line = "MessageBox.Show(\"Hello\", \"Greeting\");";
        // Each repeat of the group captures one quoted literal, quotes included, into str; here
        // one match at index 0 holds "Hello" and "Greeting".
        Match m = new Regex("(?:[^\"]*(?<str>\"[^\"]*\"))+").Match(line);
        string rewritten = line;
        bool refresh = false;
        builder.Process("Program.cs", null, m, m.Index, null, line, ref rewritten, ref refresh);
        builder.FinalCommit(path);

        UniStrResBuilder reader = new UniStrResBuilder(dir, "en-US");
        reader.SetWriter(ResStorageType.UniResLite);
        reader.ReadDatabase(path);
        Console.WriteLine(rewritten);
        // Thirty-two hex digits is how Utils.HexEncode writes a 16-byte ID.
        foreach (Match id in Regex.Matches(rewritten, "Get_UNI_STR_RES\\(_T\\(\"(?<id>[0-9a-f]{32})\"\\)"))
        {
            string key = id.Groups["id"].Value;
            Console.WriteLine(key + " = " + reader.FindText("en-US", "Program.cs", key).Text);
        }
        reader.Shutdown();
    }
}
