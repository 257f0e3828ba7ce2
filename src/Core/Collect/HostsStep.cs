/*
 * Stores the raw hosts file bytes in ctx.Tamper.Hosts and logs their size and parsed address-line
 * count; a null read throws.
 */
namespace PCSolver.Core.Collect;
public sealed class HostsStep : ICollectStep
{
    public string Name => "hosts 파일";
    public void Run(ScanContext ctx)
    {
        var bytes = new Win.WinOps().ReadHostsFile() ?? throw new System.InvalidOperationException("hosts 파일을 읽지 못함");
        ctx.Tamper.Hosts = bytes;
        Log.Write("점검 - " + Name, bytes.Length + "바이트, 주소 줄 " + HostsFile.Parse(bytes).Count + "개");
    }
}
