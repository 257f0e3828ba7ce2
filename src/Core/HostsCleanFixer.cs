using System;
using System.Collections.Generic;
using System.Linq;

namespace PCSolver.Core
{
    /// <summary>
    /// hosts 파일에서 점검 때 찾은 줄을 끈다.
    /// 줄은 지우지 않고 '주석'으로만 꺼 둔다. 고친 뒤 파일 전체의 해시를
    /// 기록해 두었다가, 되돌리기 때에 그 해시가 그대로일 때에만 되쓴다(다른 프로그램이 또 바꿨으면 손대지 않는다).
    /// </summary>
    public sealed class HostsCleanFixer : IFixer
    {
        public string Kind { get { return "hosts-clean"; } }

        /// <summary>손대는 hosts 파일 크기의 위쪽 값(바이트).</summary>
        public const int MaxBytes = 40960;

        /// <summary>
        /// Comments out the lines found at check time, then stores the full original bytes and a
        /// hash of the rewritten file for undo.
        /// </summary>
        public FixResult Apply(Finding f, ISystemOps ops, out UndoRecord undo)
        {
            undo = null;

            // Empty and duplicate lines are dropped before matching, so one finding line is
            // counted at most once.
            var wanted = FixHelp.Get(f, "lines").Split('\n')
                .Where(l => l.Trim().Length > 0).Distinct(StringComparer.Ordinal).ToList();
            if (wanted.Count == 0) return FixHelp.Fail("끌 줄을 알아보지 못해 손대지 않았습니다.");

            var orig = ops.ReadHostsFile();
            if (orig == null) return FixHelp.Fail("hosts 파일을 읽지 못해 손대지 않았습니다.");
            // The same MaxBytes limit is checked again in Undo, so an oversized original could
            // never be restored anyway.
            if (orig.Length > MaxBytes)
                return FixHelp.Fail("hosts 파일이 너무 커서 손대지 않았습니다. 직접 확인해 주세요.");

            int changed;
            var updated = HostsFile.CommentOut(orig, wanted, out changed);
            if (changed == 0)
                // 점검한 뒤에 다른 프로그램이 이 줄들을 고쳐 놓았다면 손대지 않는다.
                return FixHelp.Fail("점검한 뒤에 설정이 바뀌어 손대지 않았습니다. 다시 점검해 주세요.");

            // The original bytes are passed along with the new ones, so the write can
            // refuse if the file changed after the read.
            if (!ops.WriteHostsFile(orig, updated))
                return FixHelp.Fail("hosts 파일을 바꾸지 못했습니다. 백신이 막았거나 점검 뒤에 파일이 바뀌었을 수 있습니다.");

            undo = new UndoRecord
            {
                Before = new Dictionary<string, string>
                {
                    { "old", Convert.ToBase64String(orig) },
                    { "new", HostsFile.Hash(updated) }
                }
            };
            return FixHelp.Ok("hosts 파일에서 " + changed + "줄을 꺼 두었습니다(지우지 않고 주석으로).");
        }

        /// <summary>
        /// Writes the original back only if the file still hashes to exactly what Apply wrote.
        /// </summary>
        public FixResult Undo(UndoRecord r, ISystemOps ops)
        {
            byte[] oldBytes;
            try { oldBytes = Convert.FromBase64String(FixHelp.Get(r, "old")); }
            catch (FormatException) { return FixHelp.Fail("이 기록이 올바르지 않아 되돌리지 않았습니다."); }
            string mine = FixHelp.Get(r, "new");
            // A usable record has non-empty original bytes within MaxBytes and a 64-character hash
            // string.
            if (oldBytes.Length == 0 || oldBytes.Length > MaxBytes || mine.Length != 64)
                return FixHelp.Fail("이 기록이 올바르지 않아 되돌리지 않았습니다.");

            var cur = ops.ReadHostsFile();
            if (cur == null) return FixHelp.Fail("hosts 파일을 읽지 못해 되돌리지 않았습니다.");
            // Checked before the hash test, so a file already equal to the original counts as done
            // rather than as a conflict.
            if (FixHelp.SameBytes(cur, oldBytes)) return FixHelp.Ok("이미 원래 hosts 파일입니다.");

            // 우리가 쓴 그 내용이 아니면 지금 파일을 덮어쓰지 않는다.
            if (!string.Equals(HostsFile.Hash(cur), mine, StringComparison.Ordinal))
                return FixHelp.Fail("그 사이 hosts 파일이 또 바뀌어 되돌리지 않았습니다.");
            if (!ops.WriteHostsFile(cur, oldBytes))
                return FixHelp.Fail("hosts 파일을 되돌리지 못했습니다. 백신이 막았을 수 있습니다.");
            return FixHelp.Ok("hosts 파일을 원래대로 되돌렸습니다.");
        }
    }
}
