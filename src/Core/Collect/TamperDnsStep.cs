/*
 * Lists adapter DNS settings, stores them in ctx.Tamper.Adapters, and logs the total and how many
 * have static servers; a null list throws.
 */
using System;
using System.Linq;

namespace PCSolver.Core.Collect;

public sealed class TamperDnsStep : ICollectStep
{
    public string Name => "인터넷 주소 설정";
    public void Run(ScanContext ctx)
    {
        var adapters = new Win.WinOps().ListAdapterDns() ?? throw new InvalidOperationException("랜카드 설정(WMI)을 읽지 못함");
        ctx.Tamper.Adapters = adapters;
        Log.Write("점검 - " + Name, "켜진 랜카드 " + adapters.Count + "개, DNS 를 직접 적어 둔 것 " + adapters.Count(a => a.StaticServers.Count > 0) + "개");
    }
}
