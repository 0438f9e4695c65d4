/*
 * Keeps the best five times for each mission id, with one entry per pilot, and saves them to a
 * JSON file. Read sends every stored entry back through Add, so loaded data is checked, normalized
 * and capped by the same rules as new times. Write flattens all the boards into one list.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace CalroNia
{
    [Serializable]
    public sealed class MissionRecord
    {
        [SerializeField] string missionId, pilot, medal;
        [SerializeField] float totalSeconds;
        [SerializeField] float[] splits;
        internal MissionRecord(string missionId, string pilot, string medal, float totalSeconds, float[] splits)
            => (this.missionId, this.pilot, this.medal, this.totalSeconds, this.splits) = (missionId, pilot, medal, totalSeconds, splits);
        public string Pilot => pilot;
        public float TotalSeconds => totalSeconds;
        public string Medal => medal;
        internal string MissionId => missionId;
        internal float[] Splits => splits;
    }

    public sealed class MissionLeaderboard
    {
        readonly Dictionary<string, List<MissionRecord>> boards = new();
        internal void Read(string path)
        {
            if (!File.Exists(path)) return;
            var file = JsonUtility.FromJson<RecordFile>(File.ReadAllText(path));
            if (file?.entries == null) return;
            foreach (var entry in file.entries)
                if (entry != null)
                    Add(entry.MissionId, entry.Pilot, entry.TotalSeconds, entry.Medal, entry.Splits);
        }
        internal void Write(string path)
        {
            var file = new RecordFile();
            foreach (var board in boards.Values) file.entries.AddRange(board);
            var temp = path + ".tmp";
            // The file is written to a temporary path first and then replaces or is moved onto the
            // real path, so a failed write leaves the previous file in place.
            File.WriteAllText(temp, JsonUtility.ToJson(file, true));
            if (File.Exists(path)) File.Replace(temp, path, null);
            else File.Move(temp, path);
        }
        public IReadOnlyList<MissionRecord> Get(string missionId)
            => boards.TryGetValue(missionId, out var list) ? list.AsReadOnly() : Array.Empty<MissionRecord>();
        public bool Add(string missionId, string pilot, float totalSeconds, string medal, float[] adjustedSplits)
        {
            // Rejects missing ids and any time that is not finite or not positive, so zero or NaN
            // never reaches a board.
            if (string.IsNullOrEmpty(missionId) || !float.IsFinite(totalSeconds) || totalSeconds <= 0) return false;
            pilot = NormalizePilot(pilot);
            if (!boards.TryGetValue(missionId, out var list))
                boards.Add(missionId, list = new List<MissionRecord>());
            // Pilots match without regard to case, so "ann" and "Ann" share one entry. A pilot's
            // slower retry is refused. A newcomer is refused when the board is full and the fifth
            // time is equal or faster: if the fifth is 58 s, 60 s is rejected.
            int existing = list.FindIndex(record => string.Equals(record.Pilot, pilot, StringComparison.OrdinalIgnoreCase));
            if (existing >= 0 && list[existing].TotalSeconds <= totalSeconds) return false;
            if (existing < 0 && list.Count == 5 && list[4].TotalSeconds <= totalSeconds) return false;
            if (existing >= 0) list.RemoveAt(existing);
            list.Add(new MissionRecord(missionId, pilot, medal, totalSeconds,
                adjustedSplits == null ? Array.Empty<float>() : (float[])adjustedSplits.Clone()));
            list.Sort((left, right) => left.TotalSeconds.CompareTo(right.TotalSeconds));
            // After sorting fastest first, a sixth entry can only appear when a newcomer beat the
            // fifth, so removing index 5 keeps the board at five.
            if (list.Count > 5) list.RemoveAt(5);
            return true;
        }
        public static string NormalizePilot(string name)
        {
            // Splitting with a null separator breaks on any whitespace and drops empty pieces, so
            // "  Ann   Lee " becomes "Ann Lee". The result is cut to 32 characters and trimmed
            // again in case the cut ends on a space. Blank input falls back to a fixed default
            // name.
            string text = string.Join(" ", (name ?? "").Split((char[])null, StringSplitOptions.RemoveEmptyEntries));
            return text.Length == 0 ? "Пилот" : text.Substring(0, Math.Min(text.Length, 32)).TrimEnd();
        }
        [Serializable] sealed class RecordFile { public List<MissionRecord> entries = new(); }
    }
}
