/*
 * Deletes one browser's policy values from the registry and can write them back later. Apply reads
 * each listed string and DWORD value under the policy root, and each string value under
 * RestoreOnStartupURLs. It then deletes them one at a time, storing each successful delete as
 * numbered v.N entries in the undo record with the total under count. Undo checks the whole record
 * first, then recreates only values that are now absent. For the current-user hive, both methods
 * tie the record to the account's SID.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PCSolver.Core
{
    /// <summary>
    /// 시작 화면 · 검색 탭 ― 브라우저 정책 값을 지워 푼다.
    /// TamperRules 가 정한 정책 값과 RestoreOnStartupURLs 아래 시작 주소를 하나씩 지우고,
    /// 지운 값은 되돌리기 기록에 남긴다.
    /// </summary>
    public sealed class PolicyRemoveFixer : IFixer
    {
        public string Kind { get { return "policy-remove"; } }

        /// <summary>손대는 시작 주소 값 개수의 위쪽 값.</summary>
        const int MaxValues = 200;

        public const string DoneMessage = "정책을 풀었습니다. 브라우저를 다시 열고 시작 화면 · 검색을 원하는 대로 정해 주세요";

        private readonly Func<string> _currentSid;
        /// <summary>
        /// The optional delegate is handed to TamperHelp.Sid to name the current account; Apply
        /// stores that SID and Undo compares against it.
        /// </summary>
        public PolicyRemoveFixer(Func<string> currentSid = null) { _currentSid = currentSid; }

        public FixResult Apply(Finding f, ISystemOps ops, out UndoRecord undo)
        {
            undo = null;
            string browser = FixHelp.Get(f, "browser");
            // The hive is upper-cased before the check and before it is saved, so the record
            // carries the normalized form, which Undo reads back without upper-casing.
            string hive = FixHelp.Get(f, "hive").ToUpperInvariant();
            string main = TamperRules.PolicyRoot(browser);
            // A null root means TamperRules does not know the browser name, so the fix stops
            // before any registry read.
            if (main == null || !FixHelp.IsHive(hive))
                return FixHelp.Fail("어느 브라우저 정책인지 알아볼 수 없어 손대지 않았습니다.");

            var before = new Dictionary<string, string> { { "browser", browser }, { "hive", hive } };
            if (FixHelp.IsHkcu(hive))
            {
                string sid = TamperHelp.Sid(_currentSid);                   // 이 HKCU 가 누구의 것인지
                // An empty SID stops the fix, so no current-user record is saved without an owner.
                if (sid.Length == 0)
                    return FixHelp.Fail("지금 사용 중인 계정을 알아내지 못해 손대지 않았습니다.");
                before["sid"] = sid;
            }
            string sub = main + "\\RestoreOnStartupURLs";

            // 지우기 전에 원래 값을 적어 둔다(되돌리기용). 한 개씩 푼다 ― 무엇이 풀렸는지 정확히 남기려고.
            var removed = new List<string[]>();   // [서브키("urls" 또는 ""), 값 이름, 종류, 값] - 지운 순서
            foreach (string name in TamperRules.PolicyStrings)
            {
                var kind = ops.GetRegistryKind(hive, main, name, false);
                // Only string and expandable-string values are captured; a value of another kind
                // under the same name is skipped and stays in place.
                if (kind != RegKind.String && kind != RegKind.ExpandString) continue;
                string v = ops.GetRegistryString(hive, main, name, false);
                if (v != null) removed.Add(new[] { "", name, kind == RegKind.ExpandString ? "ExpandString" : "String", v });
            }
            foreach (string name in TamperRules.PolicyDwords)
            {
                int? v = ops.GetRegistryDword(hive, main, name, false);
                // A null result leaves the name out of the list, so it is neither deleted nor
                // recorded.
                if (v != null) removed.Add(new[] { "", name, "Dword", v.Value.ToString() });
            }
            var children = ops.GetRegistryValueNames(hive, sub, false);
            // More than MaxValues start URLs (for example 201) aborts before anything is deleted;
            // Undo's limit on count relies on this cap.
            if (children.Count > MaxValues)
                return FixHelp.Fail("시작 주소가 너무 많아 손대지 않았습니다. 브라우저 정책을 직접 확인해 주세요.");
            foreach (string name in children)
            {
                var kind = ops.GetRegistryKind(hive, sub, name, false);
                if (kind != RegKind.String && kind != RegKind.ExpandString) continue;
                string v = ops.GetRegistryString(hive, sub, name, false);
                if (v != null) removed.Add(new[] { "urls", name, kind == RegKind.ExpandString ? "ExpandString" : "String", v });
            }
            // 되돌리기 기록에 다 담지 못할 만큼 크면 풀지 않는다. 값을 지우고도 원래대로
            // 못 쓰는 구멍을 남기지 않는다.
            if (removed.Sum(p => p[1].Length + p[3].Length + 40) * 3 > 61440)
                return FixHelp.Fail("정책 값이 너무 커서 되돌리기 기록을 남길 수 없어 손대지 않았습니다. 브라우저 정책을 직접 확인해 주세요.");

            // n counts only successful deletes, so record indexes run from 0 without gaps even
            // when some deletes fail; a value that fails to delete stays in the registry and is
            // left out of the record.
            int n = 0;
            bool failed = false;
            foreach (var p in removed)
            {
                if (!ops.DeleteRegistryValue(hive, p[0] == "urls" ? sub : main, p[1], false))
                {
                    failed = true;
                    continue;
                }
                before["v." + n + ".sub"] = p[0];
                before["v." + n + ".name"] = p[1];
                before["v." + n + ".kind"] = p[2];
                before["v." + n + ".value"] = p[3];
                n++;
            }
            // Undo reads entries v.0 through v.(count-1), so count must equal the number of
            // entries written above.
            before["count"] = n.ToString();

            // A record is kept whenever at least one value was deleted, even if others failed, so
            // a partial change can still be undone.
            if (n > 0) undo = new UndoRecord { Before = before };
            if (failed) return FixHelp.Fail("정책을 모두 풀지 못했습니다. 관리자 권한으로 실행했는지 확인해 주세요.");
            return FixHelp.Ok(n > 0 ? DoneMessage : "이미 풀려 있습니다.");
        }

        public FixResult Undo(UndoRecord r, ISystemOps ops)
        {
            string browser = FixHelp.Get(r, "browser");
            string hive = FixHelp.Get(r, "hive");
            string main = TamperRules.PolicyRoot(browser);
            int count;
            // A missing or non-numeric count fails TryParse. The upper bound is the most entries
            // Apply can record: every policy name plus MaxValues URLs.
            if (main == null || !FixHelp.IsHive(hive) || !Int32.TryParse(FixHelp.Get(r, "count"), out count) ||
                count < 0 || count > MaxValues + TamperRules.PolicyStrings.Length + TamperRules.PolicyDwords.Length)
                return FixHelp.Fail("이 기록이 올바르지 않아 되돌리지 않았습니다.");

            if (FixHelp.IsHkcu(hive))
            {
                string savedSid = FixHelp.Get(r, "sid");
                string nowSid = TamperHelp.Sid(_currentSid);
                // An empty saved SID is refused too, because a current-user record without an
                // owner cannot be matched to this account.
                if (savedSid.Length == 0 || !String.Equals(savedSid, nowSid, StringComparison.OrdinalIgnoreCase))
                    return FixHelp.Fail("다른 계정으로 고친 기록이라 되돌릴 수 없습니다");
            }

            // 쓰기 전에 기록의 모양을 전부 확인한다 - 절반만 써 넣지 않기 위함.
            var entries = new List<string[]>();
            for (int i = 0; i < count; i++)
            {
                string sub = FixHelp.Get(r, "v." + i + ".sub");
                string name = FixHelp.Get(r, "v." + i + ".name");
                string kind = FixHelp.Get(r, "v." + i + ".kind");
                string value = FixHelp.Get(r, "v." + i + ".value");
                int dw;
                bool good = (kind == "String" || kind == "ExpandString" ||
                             (kind == "Dword" && Int32.TryParse(value, out dw)));
                // Top-level names must be ones TamperRules lists, while URL entries need only a
                // non-empty name; any other entry rejects the whole record before a single write.
                bool known = (sub == "urls" && name.Length > 0) ||
                             (sub == "" && (TamperRules.PolicyStrings.Contains(name) || TamperRules.PolicyDwords.Contains(name)));
                if (!good || !known) return FixHelp.Fail("이 기록이 올바르지 않아 되돌리지 않았습니다.");
                entries.Add(new[] { sub, name, kind, value });
            }

            // 되쓰기는 값이 없을 때에만. 이미 값이 다시 들어가 있으면 손대지 않는다.
            bool failed = false;
            foreach (var e in entries)
            {
                string path = e[0] == "urls" ? main + "\\RestoreOnStartupURLs" : main;
                // A value that exists under that name is skipped rather than overwritten, and the
                // skip does not count as a failure.
                if (FixHelp.Contains(ops.GetRegistryValueNames(hive, path, false), e[1])) continue;
                bool ok = e[2] == "Dword"
                    ? ops.SetRegistryDword(hive, path, e[1], Int32.Parse(e[3]), false)
                    : FixHelp.WriteString(ops, hive, path, e[1], e[3], false, e[2] == "ExpandString");
                // Writes continue after a failure so that as many values as possible come back;
                // any failure turns the result into Fail.
                if (!ok) failed = true;
            }
            if (!failed) return FixHelp.Ok("정책을 원래대로 되돌렸습니다. 브라우저를 다시 열면 적용됩니다.");
            return FixHelp.Fail("정책을 모두 되돌리지 못했습니다. 관리자 권한으로 실행했는지 확인해 주세요.");
        }
    }
}
