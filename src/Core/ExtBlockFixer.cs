/*
 * Adds a browser extension id as a new numbered value under that browser's
 * ExtensionInstallBlocklist policy key in HKLM, and Undo deletes that same value. Apply finds the
 * policy key through PolicyRoot and checks the id's shape. It returns early if the id is already
 * listed; otherwise it writes to the lowest free number. The undo record keeps the browser, the
 * value name and the id, so Undo can confirm the value is unchanged before deleting it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using PCSolver.Core.Collect;

namespace PCSolver.Core
{
    /// <summary>
    /// 브라우저 확장 기능 막기 ― 브라우저 정책의 ExtensionInstallBlocklist 에 그 확장의 id 를 한 줄 더한다.
    /// 되돌리면 더한 그 줄만 지운다.
    /// </summary>
    public sealed class ExtBlockFixer : IFixer
    {
        public string Kind { get { return "ext-block"; } }

        private const string Hive = "HKLM";
        private const string ListKey = "ExtensionInstallBlocklist";
        /// <summary>
        /// Matches the 32-letter a–p form of Chromium extension ids; Apply lower-cases its input
        /// first because the pattern has no upper-case letters.
        /// </summary>
        private static readonly Regex ExtensionId = new Regex("^[a-p]{32}$", RegexOptions.CultureInvariant);

        /// <summary>브라우저 이름(크롬 · 엣지 · 웨일) → 그 브라우저의 정책 키. 모르는 브라우저는 null.</summary>
        public static string PolicyRoot(string browser)
        {
            // Ordinal comparison, so the name must equal a Display value exactly, case included.
            var def = BrowserStep.Browsers.FirstOrDefault(b => string.Equals(b.Display, browser, StringComparison.Ordinal));
            return def == null ? null : def.PolicyKey;
        }

        public FixResult Apply(Finding f, ISystemOps ops, out UndoRecord undo)
        {
            undo = null;
            string browser = FixHelp.Get(f, "browser");
            string id = FixHelp.Get(f, "id").Trim().ToLowerInvariant();
            string root = PolicyRoot(browser);
            // An unknown browser or a malformed id leaves the registry untouched and undo null.
            if (root == null || !ExtensionId.IsMatch(id))
                return FixHelp.Fail("어느 브라우저의 어떤 확장 기능인지 알아볼 수 없어 손대지 않았습니다.");

            string key = root + "\\" + ListKey;
            var names = ops.GetRegistryValueNames(Hive, key, false);
            // A match under any value name, with case ignored, returns Ok with undo left null, so
            // there is nothing to undo.
            if (names.Any(n => string.Equals(ops.GetRegistryString(Hive, key, n, false), id, StringComparison.OrdinalIgnoreCase)))
                return FixHelp.Ok("이미 막혀 있습니다.");

            // The list is numbered 1, 2, 3 …; the first free number is used.
            int slot = 1;
            while (FixHelp.Contains(names, slot.ToString())) slot++;
            // Example: with existing names "1", "2" and "4", the slot is 3 and the id is written
            // there.
            if (!ops.SetRegistryString(Hive, key, slot.ToString(), id, false))
                return FixHelp.Fail("확장 기능을 막지 못했습니다. 관리자 권한으로 실행했는지 확인해 주세요.");

            // undo is set only after the write succeeds, so a failed write leaves no record.
            undo = new UndoRecord
            {
                Before = new Dictionary<string, string> { { "browser", browser }, { "name", slot.ToString() }, { "id", id } }
            };
            return FixHelp.Ok("확장 기능을 막았습니다. 브라우저를 다시 열면 꺼져 있습니다.");
        }

        /// <summary>Deletes the added line only while it still holds the same id.</summary>
        public FixResult Undo(UndoRecord r, ISystemOps ops)
        {
            string root = PolicyRoot(FixHelp.Get(r, "browser"));
            string name = FixHelp.Get(r, "name");
            string id = FixHelp.Get(r, "id");
            int n;
            // The record is checked like Apply's input, plus a positive number for the value name,
            // before the registry is touched.
            if (root == null || !int.TryParse(name, out n) || n < 1 || !ExtensionId.IsMatch(id))
                return FixHelp.Fail("이 기록이 올바르지 않아 되돌리지 않았습니다.");

            string key = root + "\\" + ListKey;
            string current = ops.GetRegistryString(Hive, key, name, false);
            // A missing value counts as already undone and returns Ok.
            if (current == null) return FixHelp.Ok("이미 풀려 있습니다.");
            // If the slot now holds another id, that value is left in place.
            if (!string.Equals(current, id, StringComparison.OrdinalIgnoreCase))
                return FixHelp.Fail("그 사이 정책이 바뀌어 되돌리지 않았습니다.");
            if (!ops.DeleteRegistryValue(Hive, key, name, false))
                return FixHelp.Fail("막은 것을 풀지 못했습니다. 관리자 권한으로 실행했는지 확인해 주세요.");
            return FixHelp.Ok("확장 기능 막기를 풀었습니다. 브라우저를 다시 열면 적용됩니다.");
        }
    }
}
