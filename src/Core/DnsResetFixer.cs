using System;
using System.Collections.Generic;
using System.Linq;

namespace PCSolver.Core
{
    /// <summary>
    /// 네트워크 탭 ― "DNS 가 자동이 아님 · 주소가 묶여 있음"을 자동으로 되돌린다.
    ///
    /// 금지: 공개 DNS 주소(8.8.8.8 등)를 대신 넣기, 랜카드의 주소·게이트웨이를
    /// 건드리기, DNS 캐시(ipconfig /flushdns) 건드리기.
    /// </summary>
    public sealed class DnsResetFixer : IFixer
    {
        public string Kind { get { return "dns-reset"; } }

        public const string DoneMessage = "DNS 를 자동으로 되돌렸습니다. 인터넷이 잠깐 끊겼다 이어질 수 있습니다";

        /// <summary>
        /// Only clears a DHCP adapter's fixed DNS list, and only when it still matches the list
        /// seen at check time. The undo record is filled only after the write succeeds, so a failed
        /// attempt leaves nothing to undo.
        /// </summary>
        public FixResult Apply(Finding f, ISystemOps ops, out UndoRecord undo)
        {
            undo = null;
            string id = FixHelp.Get(f, "adapter");
            var expectServers = Split(FixHelp.Get(f, "servers"));

            var current = ops.ListAdapterDns();
            if (current == null)
                return FixHelp.Fail("랜카드 설정을 읽지 못해 바꾸지 않았습니다.");

            // Adapter ids are compared ignoring case. The first non-null match wins.
            var ad = current.FirstOrDefault(x => x != null && string.Equals(x.Id, id, StringComparison.OrdinalIgnoreCase));
            if (ad == null) return FixHelp.Fail("그 랜카드를 찾지 못해 바꾸지 않았습니다. 다시 점검해 주세요.");

            // DHCP 인 랜카드만 고친다. 주소가 직접 정해진 랜카드는 건드리지 않는다.
            if (!ad.Dhcp)
                return FixHelp.Fail("IP 주소까지 직접 정해 쓰는 랜카드라 바꾸지 않았습니다. 랜카드 설정에서 확인해 주세요.");

            // Blank entries are dropped and the rest trimmed, so the comparison with the finding
            // is order-sensitive but whitespace-tolerant.
            var cleanNow = (ad.StaticServers ?? new List<string>())
                .Where(s => !string.IsNullOrWhiteSpace(s)).Select(s => s.Trim()).ToList();

            // 이미 DNS 가 아무도 안 가리키고 있으면 할 일이 없다. 지울 기록도 남기지 않는다.
            if (cleanNow.Count == 0)
                return FixHelp.Ok("이미 자동으로 되어 있습니다.");

            // 점검한 뒤에 다른 프로그램이 DNS 를 바꿔 놓았을 수 있다.
            // 그 경우 손대지 않는다 — 보인 값과 같을 때에만 고친다.
            if (!cleanNow.SequenceEqual(expectServers, StringComparer.Ordinal))
                return FixHelp.Fail("점검한 뒤에 설정이 바뀌어 손대지 않았습니다. 다시 점검해 주세요.");
            // The same limits Undo enforces (at most 10 entries, all IPv4) are checked here, so
            // any record written can later pass Undo's own validation.
            if (cleanNow.Count > 10 || cleanNow.Any(s => !TamperRules.IsIPv4(s)))
                return FixHelp.Fail("DNS 값의 모양을 알아보지 못해 바꾸지 않았습니다.");

            // Passing null asks for automatic DNS. Nothing else on the adapter is touched.
            if (!ops.SetAdapterDns(ad.Id, null))
                return FixHelp.Fail("DNS 를 자동으로 바꾸지 못했습니다. 관리자 권한으로 실행했는지 확인해 주세요.");

            undo = new UndoRecord
            {
                Before = new Dictionary<string, string>
                {
                    { "adapter", ad.Id },
                    { "servers", string.Join(",", cleanNow) }
                }
            };
            return FixHelp.Ok(DoneMessage);
        }

        /// <summary>
        /// Restores the saved list only while the adapter still has no fixed DNS. A value someone
        /// set afterwards is never overwritten.
        /// </summary>
        public FixResult Undo(UndoRecord r, ISystemOps ops)
        {
            string id = FixHelp.Get(r, "adapter");
            var savedServers = Split(FixHelp.Get(r, "servers"));
            // The record is validated before any system read. An empty id, an empty list or more
            // than 10 non-IPv4 entries rejects it outright.
            if (id.Length == 0 || savedServers.Count == 0 || savedServers.Count > 10 ||
                savedServers.Any(s => !TamperRules.IsIPv4(s)))
                return FixHelp.Fail("이 기록이 올바르지 않아 되돌리지 않았습니다.");

            var current = ops.ListAdapterDns();
            if (current == null) return FixHelp.Fail("랜카드 설정을 읽지 못해 되돌리지 않았습니다.");

            var ad = current.FirstOrDefault(x => x != null && string.Equals(x.Id, id, StringComparison.OrdinalIgnoreCase));
            if (ad == null) return FixHelp.Fail("그 랜카드가 이제 없어 되돌리지 않았습니다.");

            var clean = (ad.StaticServers ?? new List<string>())
                .Where(s => !string.IsNullOrWhiteSpace(s)).Select(s => s.Trim()).ToList();

            // This runs before the "someone changed it" check, so an adapter already back on the
            // saved list reports success rather than a conflict.
            if (clean.SequenceEqual(savedServers, StringComparer.Ordinal))
                return FixHelp.Ok("이미 원래 DNS 로 되어 있습니다.");

            // 우리가 손댄 뒤 누군가 다시 바꾼 'DNS 값' 위를 덮어쓰지 않는다. DHCP 라는 바탕은 바꾸지 않았다.
            if (clean.Count > 0)
                return FixHelp.Fail("그 사이 DNS 를 다른 값으로 바꿔 두어 되돌리지 않았습니다.");

            if (!ops.SetAdapterDns(ad.Id, savedServers))
                return FixHelp.Fail("DNS 를 되돌리지 못했습니다. 관리자 권한으로 실행했는지 확인해 주세요.");
            return FixHelp.Ok("DNS 를 원래 값으로 되돌렸습니다.");
        }

        private static List<string> Split(string s)
        {
            return (s ?? "").Split(',').Select(x => x.Trim()).Where(x => x.Length > 0).ToList();
        }
    }
}
