/*
 * Translates interface text, keyed by its Russian wording, into English or Simplified Chinese, and
 * picks a font that can draw it. The chosen language is read from player preferences on first
 * access, cached in a static field, and written back by Set. T loads a tab-separated table from
 * streaming assets on the first non-Russian lookup and keeps it for the process lifetime. F and
 * FirmwareMessage build on T, for format templates and for messages that start with a known prefix
 * followed by variable text.
 */
using System;
using System.IO;
using System.Text;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace CalroNia
{
    internal static class Loc
    {
        const string Preference = "CalroNia.UiLanguage";
        static Dictionary<string, string[]> phrases;
        static Font chineseFont;

        /// <summary>
        /// The order must match the language numbering, because Current clamps the stored integer
        /// to this array's index range.
        /// </summary>
        static readonly string[] Names =
        {
            "Русский", "English", "简体中文"
        };
        static readonly string[] FirmwareMessagePrefixes =
        {
            "Команда diff требует ручного импорта в SITL: ",
            "Betaflight отклонил настройки. ",
            "SITL запущен. Журналы: "
        };
        /// <summary>
        /// Null until Current first reads preferences; Set overwrites it.
        /// </summary>
        static UiLanguage? language;

        /// <summary>
        /// A stored 7 with three names clamps to 2; the result is cached, so preferences are read
        /// only once.
        /// </summary>
        internal static UiLanguage Current
            => language ?? (language = (UiLanguage)Mathf.Clamp(
                PlayerPrefs.GetInt(Preference, 0), 0, Names.Length - 1)).Value;
        internal static IReadOnlyList<string> LanguageNames => Names;

        internal static void Set(UiLanguage value)
        {
            // An unchanged value returns early and skips the preferences write.
            if (value == Current) return;
            language = value;
            PlayerPrefs.SetInt(Preference, (int)value);
            PlayerPrefs.Save();
        }

        /// <summary>
        /// The Russian text is both the key and the Russian output, so Russian mode returns it
        /// unchanged and never loads the table. Rows hold English at index 0 and Chinese at 1, so
        /// the language number minus one picks the column. Keys missing from the table fall back to
        /// the Russian text.
        /// </summary>
        internal static string T(string russian)
        {
            if (Current == UiLanguage.Russian || string.IsNullOrEmpty(russian)) return russian;
            if (phrases == null) phrases = Load();
            string[] value;
            return phrases.TryGetValue(russian, out value) ? value[(int)Current - 1] : russian;
        }

        /// <summary>
        /// The template with its placeholders such as {0} is translated before the arguments are
        /// filled in, so table keys contain placeholders rather than values.
        /// </summary>
        internal static string F(FormattableString russian)
            => string.Format(CultureInfo.CurrentCulture, T(russian.Format), russian.GetArguments());

        /// <summary>
        /// A whole-message match wins. Otherwise only the first matching prefix is translated, and
        /// the tail, such as a path, is kept verbatim.
        /// </summary>
        internal static string FirmwareMessage(string message)
        {
            string translated = T(message);
            if (Current == UiLanguage.Russian || string.IsNullOrEmpty(message) || translated != message)
                return translated;
            foreach (string prefix in FirmwareMessagePrefixes)
                if (message.StartsWith(prefix, StringComparison.Ordinal))
                    return T(prefix) + message.Substring(prefix.Length);
            return message;
        }

        internal static Font UiFont
            => Current == UiLanguage.SimplifiedChinese
                ? ChineseFont
                : Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");

        internal static Font ChineseFont
        {
            get
            {
                // Unity's object truth test treats a destroyed font as absent, so it gets rebuilt.
                if (chineseFont) return chineseFont;
                string path = Path.Combine(Application.streamingAssetsPath, "Localization", "NotoSansSC-Regular.otf");
                if (File.Exists(path)) chineseFont = new Font(path);
                // A file that loaded but lacks a sample CJK glyph is discarded for an OS font
                // built from a list of family names at size 16.
                if (!chineseFont || !chineseFont.HasCharacter('中'))
                {
                    if (chineseFont) UnityEngine.Object.Destroy(chineseFont);
                    chineseFont = Font.CreateDynamicFontFromOSFont(
                        new[] { "PingFang SC", "Microsoft YaHei", "Noto Sans CJK SC", "Arial Unicode MS" }, 16);
                }
                return chineseFont;
            }
        }

        static Dictionary<string, string[]> Load()
        {
            Dictionary<string, string[]> table =
                new Dictionary<string, string[]>(StringComparer.Ordinal);
            string path = Path.Combine(Application.streamingAssetsPath, "Localization", "interface.tsv");
            try
            {
                foreach (string line in File.ReadLines(path, Encoding.UTF8))
                {
                    // Blank lines and lines starting with # are skipped.
                    if (line.Length == 0 || line[0] == '#') continue;
                    string[] cells = line.Split('\t');
                    if (cells.Length != 3 || cells[0].Length == 0 || cells[1].Length == 0
                        || cells[2].Length == 0)
                        throw new InvalidDataException("Expected three language columns.");
                    // A duplicate Russian key makes Add throw ArgumentException; the catch below
                    // logs it and keeps the rows read before it.
                    table.Add(Unescape(cells[0]), new[] { Unescape(cells[1]), Unescape(cells[2]) });
                }
            }
            catch (Exception error) when (error is IOException || error is InvalidDataException
                || error is UnauthorizedAccessException || error is ArgumentException)
            {
                // With a missing or unreadable file, or a malformed row, the table stays empty or
                // partial, and lookups fall back to Russian.
                Debug.LogWarning($"CalroNia translation table: {error.Message}");
            }
            return table;
        }

        /// <summary>
        /// A backslash before t, r or n becomes tab, CR or LF. Any other escaped character is kept
        /// without its backslash, so \\ gives \. A lone trailing backslash is kept.
        /// </summary>
        static string Unescape(string cell)
        {
            if (cell.IndexOf('\\') < 0) return cell;
            StringBuilder value = new StringBuilder(cell.Length);
            for (int i = 0; i < cell.Length; i++)
            {
                if (cell[i] != '\\' || i + 1 == cell.Length) { value.Append(cell[i]); continue; }
                i++;
                value.Append(cell[i] == 't' ? '\t' : cell[i] == 'r' ? '\r'
                    : cell[i] == 'n' ? '\n' : cell[i]);
            }
            return value.ToString();
        }
    }
}
