using System;

namespace PCSolver.Core.Parse
{
    /// <summary>실행 계정 ≠ 로그온 사용자 감지.
    /// 내 SID는 획득 호출에 주입한다 — 판단 로직에서 ambient 식별자를 캡처하지 않는다.</summary>
    public static class AccountCheck
    {
        /// <summary>내 SID와 로그온 셸 소유자 SID가 서로 다르면 계정 불일치(true) — 정규화 비교.</summary>
        public static bool IsDifferent(string mySid, string shellSid)
        {
            // A blank SID on either side yields false, so mismatch is only reported when both SIDs
            // are known.
            if (string.IsNullOrWhiteSpace(mySid) || string.IsNullOrWhiteSpace(shellSid)) return false;
            return !string.Equals(mySid.Trim(), shellSid.Trim(), StringComparison.OrdinalIgnoreCase);
        }
    }
}
