using System;
using System.Collections.Generic;
using System.Linq;

namespace PCSolver.Core
{
    /// <summary>
    /// 고치기 종류(FixKinds) → 그 일을 하는 부품. 고치기(FixRunner.Run)와 되돌리기(FixRunner.Undo)가 같은 표를 쓴다.
    /// currentSid 는 HKCU 를 건드리는 부품이 「누구의 HKCU 인지」 적고 맞춰 보는 데 쓴다(없으면 지금 사용자).
    /// </summary>
    public static class Fixers
    {
        /// <summary>광고 · 인터넷 설정 변조 쪽 부품 (프린터 쪽은 뺀다).</summary>
        public static IReadOnlyDictionary<string, IFixer> Adware(Func<string> currentSid = null)
        {
            return Table(AdwareFixers(currentSid));
        }

        /// <summary>FixKinds 의 모든 종류.</summary>
        public static IReadOnlyDictionary<string, IFixer> All(Func<string> currentSid = null)
        {
            return Table(AdwareFixers(currentSid).Concat(new IFixer[]
            {
                new PrinterPortFixer(), new PrinterCopyDeleteFixer(), new SpoolClearFixer()
            }));
        }

        private static IFixer[] AdwareFixers(Func<string> currentSid)
        {
            return new IFixer[]
            {
                new RunEntryOffFixer(currentSid), new TaskOffFixer(), new UninstallFixer(), new ExtBlockFixer(),
                new DefenderScanFixer(), new BrowserResetOpenFixer(),
                new DnsResetFixer(), new HostsCleanFixer(), new ProxyOffFixer(currentSid), new PolicyRemoveFixer(currentSid)
            };
        }

        private static Dictionary<string, IFixer> Table(IEnumerable<IFixer> fixers)
        {
            return fixers.ToDictionary(f => f.Kind, StringComparer.Ordinal);
        }
    }
}
