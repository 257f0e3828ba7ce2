/*
 * Reads the current user's Internet Settings proxy values through RegRead, stores them in
 * ctx.Tamper.Proxy, and logs whether the proxy is on and whether an auto-config URL is set.
 */
namespace PCSolver.Core.Collect;
public sealed class ProxyStep : ICollectStep
{
    public string Name => "프록시 설정";
    public void Run(ScanContext ctx)
    {
        var ops = new Win.WinOps();
        const string key = @"Software\Microsoft\Windows\CurrentVersion\Internet Settings";
        // ProxyEnable(사용 여부 숫자) · ProxyServer(프록시 주소) · AutoConfigURL(자동 구성 주소)
        var proxy = new ProxySetting
        {
            Enabled = RegRead.Number(ops, "HKCU", key, "ProxyEnable") == 1,
            Server = RegRead.Text(ops, "HKCU", key, "ProxyServer"),
            AutoConfigUrl = RegRead.Text(ops, "HKCU", key, "AutoConfigURL"),
        };
        // Enabled is true only when ProxyEnable equals 1, so a missing value (null), 0 or 2 all
        // count as off.
        ctx.Tamper.Proxy = proxy;
        Log.Write("점검 - " + Name, "프록시 " + (proxy.Enabled ? "켜짐" : "꺼짐") + ", 자동 구성 주소 " + (string.IsNullOrWhiteSpace(proxy.AutoConfigUrl) ? "없음" : "있음"));
    }
}
