using System;
using System.Collections.Generic;

namespace PCSolver.Core
{
    /// <summary>
    /// 인터넷 옵션 · 브라우저 탭 ― "프록시가 켜져 있음"을 자동으로 끈다.
    /// 검색·광고가 되살아나는 가장 흔한 방법이다.
    ///
    /// 끄는 것은 3꼭지다 ― ① ProxyEnable=0, ② 자동 구성 스크립트(AutoConfigURL) 값 지우기,
    /// ③ DefaultConnectionSettings 의 켜짐 표시(0x2·0x4) 지우기. 주소 안으로는 들어가지 않는다.
    /// 한편 '자동 검색'(0x8) 은 손대지 않는다. 정상 PC 에도 흔히 켜져 있기 때문이다.
    /// </summary>
    public sealed class ProxyOffFixer : IFixer
    {
        public const string Hive = "HKCU";
        public const string ConnectionsKey = @"Software\Microsoft\Windows\CurrentVersion\Internet Settings\Connections";
        public const string ConnectionsValue = "DefaultConnectionSettings";
        public const string DoneMessage = "프록시를 껐습니다. 브라우저를 다시 열면 적용됩니다";
        const byte ProxyFlags = 2 | 4;                     // 우리가 끄는 bit: 프록시 사용·자동 구성 스크립트. 자동 검색(0x8)은 뺐다.
        public const int MaxConnBytes = 16384;             // 이보다 큰 값은 손대지 않는다.

        private readonly Func<string> _currentSid;
        public ProxyOffFixer(Func<string> currentSid = null) { _currentSid = currentSid; }

        public string Kind { get { return "proxy-off"; } }

        /// <summary>
        /// Turns off three separate switches independently. Each one that succeeds is recorded even
        /// if another fails, so a partial fix can still be undone.
        /// </summary>
        public FixResult Apply(Finding f, ISystemOps ops, out UndoRecord undo)
        {
            undo = null;
            // HKCU belongs to whoever runs the process. The SID ties the record to that account so
            // Undo cannot write into another user's hive.
            string sid = TamperHelp.Sid(_currentSid);                      // 이 HKCU 가 누구의 것인지
            if (sid.Length == 0)
                return FixHelp.Fail("지금 사용 중인 계정을 알아내지 못해 끄지 않았습니다.");

            var before = new Dictionary<string, string> { { "sid", sid } };
            bool changed = false, failed = false;

            // ProxyEnable 이 1 이면 0 으로 끈다.
            var enable = ops.GetRegistryDword(Hive, TamperRules.InternetSettingsKey, "ProxyEnable", false);
            // Only a value of exactly 1 counts as on. A missing value or any other number is left
            // alone.
            bool wasOn = enable.GetValueOrDefault() == 1;

            // AutoConfigURL - 문자열 값일 때에만 지운다.
            var pacKind = ops.GetRegistryKind(Hive, TamperRules.InternetSettingsKey, "AutoConfigURL", false);
            string pacUrl = ops.GetRegistryString(Hive, TamperRules.InternetSettingsKey, "AutoConfigURL", false);

            // DefaultConnectionSettings 값의 0x2(프록시)·0x4(PAC) 지우기.
            var conn = ops.GetRegistryBytes(Hive, ConnectionsKey, ConnectionsValue, false);

            if (wasOn)
            {
                if (ops.SetRegistryDword(Hive, TamperRules.InternetSettingsKey, "ProxyEnable", 0, false))
                { before["enable"] = "1"; changed = true; }
                else failed = true;
            }
            // Non-string kinds are skipped, because Undo can only write String or ExpandString
            // back.
            if (!String.IsNullOrWhiteSpace(pacUrl) &&
                (pacKind == RegKind.String || pacKind == RegKind.ExpandString))
            {
                if (ops.DeleteRegistryValue(Hive, TamperRules.InternetSettingsKey, "AutoConfigURL", false))
                {
                    before["pac"] = pacUrl;
                    before["pacKind"] = pacKind == RegKind.ExpandString ? "ExpandString" : "String";
                    changed = true;
                }
                else failed = true;
            }
            // Byte 8 holds the flags. Values shorter than 12 bytes or larger than MaxConnBytes are
            // not touched. Example: 0x0B becomes 0x09, because 0x2 is cleared while 0x8
            // (auto-detect) and 0x1 stay.
            if (conn != null && conn.Length >= 12 && conn.Length <= MaxConnBytes && (conn[8] & ProxyFlags) != 0)
            {
                // The original array is kept unchanged so its flag byte can be stored for undo.
                var cleared = (byte[])conn.Clone();
                cleared[8] = (byte)(cleared[8] & ~ProxyFlags);
                if (ops.SetRegistryBytes(Hive, ConnectionsKey, ConnectionsValue, cleared, false))
                {
                    before["flags"] = conn[8].ToString();
                    before["flagsNew"] = cleared[8].ToString();
                    changed = true;
                }
                else failed = true;
            }

            // A record is kept whenever anything changed, even if the result is reported as a
            // failure.
            if (changed) undo = new UndoRecord { Before = before };
            if (failed) return FixHelp.Fail("프록시를 모두 끄지 못했습니다. 다시 점검해 남은 것을 확인해 주세요.");
            return FixHelp.Ok(changed ? DoneMessage : "이미 꺼져 있습니다.");
        }

        /// <summary>
        /// Restores only the switches this record says were changed, and only if all of them still
        /// look as Apply left them.
        /// </summary>
        public FixResult Undo(UndoRecord r, ISystemOps ops)
        {
            string savedSid = FixHelp.Get(r, "sid");
            string nowSid = TamperHelp.Sid(_currentSid);
            if (savedSid.Length == 0 || !String.Equals(savedSid, nowSid, StringComparison.OrdinalIgnoreCase))
                return FixHelp.Fail("다른 계정으로 고친 기록이라 되돌릴 수 없습니다");

            string enable = FixHelp.Get(r, "enable");                      // ProxyEnable 을 끌 때의 원래 값("1" only)
            string pac = FixHelp.Get(r, "pac");                            // AutoConfigURL 을 지우기 전 값
            string pacKind = FixHelp.Get(r, "pacKind");                    // 그 값의 레지스트리 종류
            string oldFlags = FixHelp.Get(r, "flags");
            string newFlags = FixHelp.Get(r, "flagsNew");
            byte oldFlagsByte = 0, newFlagsByte = 0;
            // Either flag key being present means the flags were changed. Both must then parse as
            // bytes.
            bool flagChanged = oldFlags.Length > 0 || newFlags.Length > 0;
            if ((enable.Length > 0 && enable != "1") ||
                (pac.Length > 0 && pacKind != "String" && pacKind != "ExpandString") ||
                (flagChanged && (!Byte.TryParse(oldFlags, out oldFlagsByte) || !Byte.TryParse(newFlags, out newFlagsByte))))
                return FixHelp.Fail("이 기록이 올바르지 않아 되돌리지 않았습니다.");

            var curConn = ops.GetRegistryBytes(Hive, ConnectionsKey, ConnectionsValue, false);

            // 우리가 끈 뒤 그대로인지 본다. 그 사이 다시 바뀌었으면 덮어쓰지 않는다.
            bool pristine =
                (enable != "1" || ops.GetRegistryDword(Hive, TamperRules.InternetSettingsKey, "ProxyEnable", false).GetValueOrDefault() != 1) &&
                (pac.Length == 0 || ops.GetRegistryKind(Hive, TamperRules.InternetSettingsKey, "AutoConfigURL", false) == RegKind.Missing) &&
                (!flagChanged ||
                 (curConn != null && curConn.Length >= 12 && curConn.Length <= MaxConnBytes && curConn[8] == newFlagsByte));
            if (!pristine)
                return FixHelp.Fail("그 사이 프록시 설정이 바뀌어 되돌리지 않았습니다. 인터넷 옵션에서 직접 확인해 주세요.");

            bool failed = false;
            if (enable == "1" && !ops.SetRegistryDword(Hive, TamperRules.InternetSettingsKey, "ProxyEnable", 1, false))
                failed = true;
            if (pac.Length > 0 && !FixHelp.WriteString(ops, Hive, TamperRules.InternetSettingsKey, "AutoConfigURL", pac, false, pacKind == "ExpandString"))
                failed = true;

            if (flagChanged)
            {
                // Only byte 8 is restored onto the current value. curConn is non-null here
                // because pristine required it.
                var restored = (byte[])curConn.Clone();
                restored[8] = oldFlagsByte;
                if (!ops.SetRegistryBytes(Hive, ConnectionsKey, ConnectionsValue, restored, false))
                    failed = true;
            }
            if (!failed) return FixHelp.Ok("프록시 설정을 원래대로 되돌렸습니다. 브라우저를 다시 열면 적용됩니다.");
            return FixHelp.Fail("프록시 설정을 일부만 되돌렸습니다. 인터넷 옵션에서 직접 확인해 주세요.");
        }
    }
}
