using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace PCSolver.Core
{
    /// <summary>
    /// '고친 내역' 전용 폴더(관리자 전용 'undo' 폴더)에 기록을 한 파일씩 남긴다.
    /// 호출자가 임시 폴더 같은 곳을 넘겨 '되돌리기' 파일을 심어 두지 못하게 하려고
    /// 기본 위치는 OpenAdminOnly 뿐이다.
    /// </summary>
    public class UndoStore
    {
        /// <summary>
        /// Shared by write and read. A record that serializes beyond this size is refused at save
        /// time, so every saved file can be read back.
        /// </summary>
        public const int MaxFileBytes = 64 * 1024;     // 이보다 큰 파일은 읽지 않는다.

        private readonly string _dir;
        private readonly object _gate = new object();

        /// <summary>관리자 전용 'undo' 폴더를 쓰는 기본 보관함.</summary>
        public static UndoStore OpenAdminOnly()
        {
            return new UndoStore(DataDir.EnsureAdminOnly("undo"));
        }

        /// <remarks>
        /// 아무 폴더나 보관함으로 받아들이면 '고친 내역' 위치를 지정한 폴더(임시 폴더 등)에서
        /// 걸어 어디든 쓸 수 있다. 내부 생성자로 막고, 기본 위치는 OpenAdminOnly 뿐이다.
        /// </remarks>
        internal UndoStore(string dir)
        {
            if (String.IsNullOrWhiteSpace(dir)) throw new ArgumentException("기록 폴더가 없습니다.", "dir");
            _dir = dir;
        }

        /// <summary>
        /// 기록 번호는 파일 이름에 쓰인다. '..'·'\'가 섞인 값이면 폴더 밖에 쓰이거나
        /// 폴더 밖 파일을 지우는 길이 열린다.
        /// </summary>
        public static bool IsValidId(string id)
        {
            return id != null && IdShape.IsMatch(id);
        }

        /// <summary>
        /// Validates id, kind and values before writing, so a record that TryRead would reject is
        /// never stored.
        /// </summary>
        public void Save(UndoRecord record)
        {
            if (record == null) throw new ArgumentNullException("record");
            if (!IsValidId(record.Id)) throw new ArgumentException("기록 번호가 올바르지 않습니다.", "record");
            if (record.FixKind == null || !KnownKinds.Contains(record.FixKind))
                throw new ArgumentException("알 수 없는 고치기 종류입니다.", "record");
            if (record.FindingTitle == null) record.FindingTitle = "";
            if (record.Before == null) record.Before = new Dictionary<string, string>();
            if (record.Before.Values.Any(v => v == null))
                throw new ArgumentException("되돌리기 값에 빈 칸이 있습니다.", "record");

            lock (_gate) Write(record);     // 여러 곳에서 올 수 있으므로 기록 파일 읽기/쓰기는 잠가 쓴다.
        }

        public List<UndoRecord> List()
        {
            var list = new List<UndoRecord>();
            try
            {
                if (!Directory.Exists(_dir)) return list;
                lock (_gate)
                {
                    // A "*.json" pattern can also match longer extensions on Windows, so the
                    // suffix is checked again.
                    foreach (string file in Directory.GetFiles(_dir, "*.json"))
                    {
                        if (!file.EndsWith(".json", StringComparison.OrdinalIgnoreCase)) continue;
                        var r = TryRead(file);          // 한 파일이 깨져도 목록 전체가 멈추지 않는다
                        if (r != null) list.Add(r);
                    }
                }
            }
            catch (Exception e)
            {
                Log.Write("되돌리기 기록 읽기", "목록을 다 읽지 못했습니다(" + e.GetType().Name + ")");
            }
            // Newest first. Records with equal times are ordered by id, so the order is stable.
            return list.OrderByDescending(r => r.AtKst).ThenByDescending(r => r.Id, StringComparer.Ordinal).ToList();
        }

        /// <summary>
        /// Read and write happen under one lock, so a concurrent Save cannot slip in between them.
        /// </summary>
        public void MarkUndone(string id)
        {
            if (!IsValidId(id)) throw new ArgumentException("기록 번호가 올바르지 않습니다.", "id");
            lock (_gate)
            {
                var record = TryRead(PathOf(id));
                if (record == null) throw new FileNotFoundException("되돌리기 기록을 찾지 못했습니다.");
                record.Undone = true;
                Write(record);
            }
        }

        // ---------- 저장소 ----------

        private string PathOf(string id) { return Path.Combine(_dir, id + ".json"); }

        private void Write(UndoRecord record)
        {
            string json = Json.Serialize(record);
            if (Encoding.UTF8.GetByteCount(json) > MaxFileBytes)
                throw new InvalidOperationException("되돌리기 기록이 너무 큽니다.");   // 읽을 수 없을 만큼 큰 파일은 쓰지 않는다
            if (!Directory.Exists(_dir))
                throw new DirectoryNotFoundException("되돌리기 기록 폴더가 없습니다.");
            string path = PathOf(record.Id);
            string tmp = path + ".tmp";                                   // 임시 파일에 먼저 쓰고 바꿔 넣는다

            // The temp file has no ".json" ending, so List never picks up a half-written record.
            File.WriteAllText(tmp, json, new UTF8Encoding(false));
            try
            {
                if (File.Exists(path)) File.Replace(tmp, path, null);     // 반쯤 쓴 파일을 남기지 않는다
                else File.Move(tmp, path);
            }
            catch
            {
                try { File.Delete(tmp); } catch (Exception) { /* 남은 임시 파일은 읽히지 않는다 */ }
                throw;
            }
        }

        private static UndoRecord TryRead(string path)
        {
            try
            {
                // 한도보다 1바이트 더 읽어, 한도를 넘는 파일은 목록에 담지 않는다.
                byte[] bytes;
                using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    // The buffer is one byte over the limit. Filling it completely shows the file
                    // is too large without reading the whole thing.
                    bytes = new byte[MaxFileBytes + 1];
                    int got = 0, n;
                    while (got < bytes.Length && (n = fs.Read(bytes, got, bytes.Length - got)) > 0) got += n;
                    if (got > MaxFileBytes) return null;
                    Array.Resize(ref bytes, got);
                }

                // A leading BOM is stripped, so files saved with one still parse.
                var r = Json.Deserialize<UndoRecord>(new UTF8Encoding(false).GetString(bytes).TrimStart('\uFEFF'));
                // 파일 이름이 곧 기록 번호다. 안에 적힌 번호가 파일 이름과 다르면 쓰지 않는다.
                return IsUsable(r, path) ? r : null;
            }
            catch (Exception)
            {
                return null;                                              // 깨진 기록은 건너뛴다
            }
        }

        private static bool IsUsable(UndoRecord r, string path)
        {
            if (r == null) return false;
            if (!IsValidId(r.Id)) return false;
            // Ordinal comparison: the id inside the file must match the file name exactly,
            // including case.
            if (!String.Equals(r.Id, Path.GetFileNameWithoutExtension(path), StringComparison.Ordinal)) return false;
            if (r.FixKind == null || !KnownKinds.Contains(r.FixKind)) return false;
            if (r.FindingTitle == null) return false;
            if (r.Before == null || r.Before.Values.Any(v => v == null)) return false;
            return true;                                                  // Undone 은 bool 이라 null 이 될 수 없다
        }

        private static readonly Regex IdShape = new Regex("^[A-Za-z0-9_-]{1,64}$", RegexOptions.Compiled);

        // '고치기 종류'는 우리가 아는 값이어야 한다. 모르는 종류의 기록은 이곳에서 걸러져
        // 되돌리기 가능으로 보이지 않는다. 되돌리는 루틴이 없는데 가능으로 보이면
        // 되돌리기를 눌러도 되지 않고 '실패했습니다'만 돌아온다.
        private static readonly HashSet<string> KnownKinds = new HashSet<string>(
            typeof(FixKinds).GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static)
                .Where(f => f.IsLiteral && f.FieldType == typeof(string))
                .Select(f => (string)f.GetRawConstantValue()),
            StringComparer.Ordinal);
    }
}
