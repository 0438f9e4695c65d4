// Tests of the translation table StreamingAssets/Localization/interface.tsv and of the language
// switch on the licence screen.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using CalroNia;
using Xunit;

namespace CalroNia.Tests
{
    public class LocalizationTests
    {
        /// <summary>
        /// Matches one brace pair with no braces inside, such as "{0:F1}", so nested braces never
        /// count as a hole; used both to number source templates and to compare placeholders
        /// between columns.
        /// </summary>
        static readonly Regex Hole = new Regex(@"\{[^{}]*\}");

        /// <summary>
        /// The keys of the Loc.T("...") and Loc.F($"...") literals in src/, with the holes of an
        /// interpolated string numbered and their format kept as FormattableString.Format gives them,
        /// and the messages of the SITL helper.
        /// </summary>
        static IEnumerable<string> SourceKeys()
        {
            // Directory.GetFiles without a SearchOption reads only the top level of src, not its
            // subfolders.
            foreach (var file in Directory.GetFiles(Path.Combine(AppHost.Repo, "src"), "*.cs"))
            {
                string code = File.ReadAllText(file);
                // The capture allows backslash escapes, so an escaped quote does not end the key
                // early; Regex.Unescape then turns escapes such as \n into the characters the key
                // holds at run time.
                foreach (Match literal in Regex.Matches(code, @"Loc\.T\(""((?:[^""\\]|\\.)*)"""))
                    yield return Regex.Unescape(literal.Groups[1].Value);
                foreach (Match template in Regex.Matches(code, @"Loc\.F\(\$""((?:[^""{}]|\{[^{}]*\})*)"""))
                {
                    // The counter restarts for each template, so holes are numbered 0, 1, 2 in the
                    // order they appear.
                    int index = 0;
                    yield return Regex.Unescape(Hole.Replace(template.Groups[1].Value, hole =>
                    {
                        // Only a trailing format part is kept: for a hole "{speed:F1}" the match
                        // is ":F1}" and the key gets "{0:F1}", while "{name}" becomes "{0}".
                        Match format = Regex.Match(hole.Value, @":[^:""()?]*\}$");
                        return "{" + index++ + (format.Success ? format.Value : "}");
                    }));
                }
            }
            // The SITL helper's messages, which the firmware session shows through Loc.FirmwareMessage.
            string helper = File.ReadAllText(Path.Combine(AppHost.Repo, "StreamingAssets", "CalroNiaSupport", "Scripts", "Sitl", "run.py"));
            // Multiline lets ^ match at each line start, so every top-level M_ assignment in
            // run.py gives its quoted text, taken as written with no unescaping.
            foreach (Match message in Regex.Matches(helper, @"^M_\w+ = ""([^""]*)""", RegexOptions.Multiline))
                yield return message.Groups[1].Value;
        }

        /// <summary>
        /// The values 1 and 2 are cast to UiLanguage and each run is checked separately.
        /// </summary>
        [Theory]
        [InlineData(1)]
        [InlineData(2)]
        public void EveryLiteralOfTheCodeHasATranslation(int language)
        {
            using var host = new AppHost(start: false);
            Loc.Set((UiLanguage)language);
            var keys = SourceKeys().Distinct().ToList();
            // If the paths were wrong, no keys would be read and the empty check below would pass
            // on nothing; more than 200 distinct keys proves the sources were scanned.
            Assert.True(keys.Count > 200, "sources not read");
            // A key counts as untranslated when Loc.T returns it unchanged, so a translation
            // identical to its key is reported too.
            var untranslated = keys.Where(key => Loc.T(key) == key).ToList();
            Assert.Empty(untranslated);
        }

        [Fact]
        public void EveryRowHasThreeColumnsAUniqueKeyAndTheKeysPlaceholders()
        {
            var rows = File.ReadLines(Path.Combine(AppHost.Repo, "StreamingAssets", "Localization", "interface.tsv"))
                .Where(line => line.Length > 0 && line[0] != '#').Select(line => line.Split('\t')).ToList();
            Assert.All(rows, cells =>
            {
                Assert.True(cells.Length == 3 && cells.All(cell => cell.Length > 0), string.Join(" | ", cells));
                // Sorting lets word order differ between languages: "{0} из {1}" and "{1} of {0}"
                // both give "{0} {1}", but a dropped or extra hole does not match.
                string holes(string cell) => string.Join(" ", Hole.Matches(cell).Select(m => m.Value).OrderBy(m => m));
                Assert.Equal(holes(cells[0]), holes(cells[1]));
                Assert.Equal(holes(cells[0]), holes(cells[2]));
            });
            // Any key appearing in more than one row is reported.
            Assert.Empty(rows.GroupBy(cells => cells[0]).Where(key => key.Count() > 1).Select(key => key.Key));
        }

        [Fact]
        public void ARowWithAnEmptyColumnKeepsTheRowsBeforeItAndTheRestFallsBackToRussian()
        {
            using var host = new AppHost(start: false);
            string assets = Path.Combine(host.Data, "StreamingAssets");
            Directory.CreateDirectory(Path.Combine(assets, "Localization"));
            // The second row has an empty English cell, so loading should keep the first row and
            // stop there.
            File.WriteAllText(Path.Combine(assets, "Localization", "interface.tsv"),
                "Активировать онлайн\tActivate online\t在线激活\nВернуться в демо\t\t返回演示\n");
            UnityEngine.EngineLoop.Boot(host.Data, assets, Path.Combine(host.Data, "CalroNia_Data"), true, false);
            Loc.Set(UiLanguage.English);
            Assert.Equal("Activate online", Loc.T("Активировать онлайн"));
            // The row with the empty cell is not loaded, so its key comes back unchanged.
            Assert.Equal("Вернуться в демо", Loc.T("Вернуться в демо"));
        }

        [Fact]
        public void ChoosingEnglishOnTheLicenceScreenTranslatesIt()
        {
            using var host = new AppHost();
            host.App.OpenActivation();
            // A frame has to run before host.Screen shows the newly opened licence screen.
            host.Frame();
            Assert.Contains("Активировать онлайн", host.Screen);
            host.Click("English");
            Assert.Contains("Activate online", host.Screen);
            // Checking that the Russian text is gone shows the screen is redrawn in place rather
            // than English being added beside it.
            Assert.DoesNotContain("Активировать онлайн", host.Screen);
        }
    }
}
