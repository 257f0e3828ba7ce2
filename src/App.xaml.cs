using System;
using System.Diagnostics;
using System.Linq;
using System.Security.Principal;
using System.Windows;
using PCSolver.Core;
using EvteFen;

namespace PCSolver;

public partial class App : Application
{
    // 서버 주소. 기본값은 정해 둔 서버이고, --server <주소>로 바꿀 수 있다.
    public static string ServerUrl { get; private set; } = ServerAddress.Default;

    /// <summary>
    /// True when running without administrator rights, whether by choice, after a relaunch, or
    /// after the UAC prompt was refused.
    /// </summary>
    public static bool CheckOnly { get; private set; }

    // DLL 검색 경로를 먼저 잠그고(DllHardening), DPI가 바뀔 때 창 크기를 다시 맞추게 한다
    static App()
    {
        // This runs in the static constructor, before any instance code, so the restricted DLL
        // search applies to later loads.
        DllHardening.Apply();
        AppContext.SetSwitch("Switch.System.Windows.DoNotScaleForDpiChanges", false);
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        // Both handlers are attached before argument handling so that failures in --selftest and
        // --report are caught too.
        DispatcherUnhandledException += OnDispatcherUnhandled;
        AppDomain.CurrentDomain.UnhandledException += OnDomainUnhandled;
        base.OnStartup(e);

        var args = e.Args;

        // 점검 항목을 확인하는 시험 — 창을 띄우지 않고 결과만 파일에
        var selftestPath = ValueAfter(args, "--selftest");
        if (selftestPath is not null)
        {
            // 실제 점검 항목 이름 — 시험 결과를 항목과 맞출 때 쓴다
            SelfTest.RealStepNames = ScanSteps.Default().Select(s => s.Name).ToList();
            Shutdown(SelfTest.Run(selftestPath));
            return;
        }

        // data 폴더를 미리 만든다
        try { Core.DataDir.EnsureData("logs"); }
        catch (Exception) { /* 로그 폴더 준비 실패 - 앱은 그대로 띄운다 */ }

        // 오류 보고 : Init()은 시작 경로의 맨 처음에(--selftest는 창을 띄우지 않으므로 넘김).
        // 큐 폴더는 데이터 폴더 아래로 건다.
        string reportBase = null;
        try { reportBase = Core.DataDir.PrepareErrorReportBase(); }
        catch (Exception) { /* 큐 폴더 보류 - 보고 기능만 꺼 둔다(프로그램은 계속) */ }
        // Init runs before --report so a report made by that command has a program name and a
        // queue.
        ErrorReporter.Init("PCSolver", Core.AppInfo.Version, reportBase);

        // --report <값> : 창 없이 보고 명령만 실행하고 끝낸다.
        var reportToken = ValueAfter(args, "--report");
        if (reportToken is not null)
        {
            Shutdown(ReportCommand.Run(reportToken, Elevation.IsAdmin()));
            return;
        }

        // --server <주소> : 주면 정해 둔 서버 대신 그 서버를 쓴다.
        ServerUrl = ServerAddress.Resolve(ValueAfter(args, "--server"));

        // 실행 때 관리자인지 확인한다 - 관리자가 아니면 관리자로 다시 실행을 한 번 요청하고, 허락(UAC) 안 받으면 점검만으로 계속 간다
        bool admin = Elevation.IsAdmin();
        // userCancelled is false on the first pass; it is only set to true below, after a failed
        // relaunch.
        ElevationAction what = Elevation.Decide(admin,
            noElevate: Has(args, Elevation.NoElevateArg),
            alreadyRelaunched: Has(args, Elevation.ElevatedArg),
            userCancelled: false);
        if (what == ElevationAction.Relaunch)
        {
            // A true result only means the elevated copy was started; this copy then exits so two
            // copies do not run.
            if (Elevation.TryRelaunchAsAdmin(ServerUrl))
            {
                Shutdown(0); // 관리자 권한으로 다시 켰으니, 지금 이 창은 닫는다
                return;
            }
            // Any relaunch failure, not just a refused prompt, is treated as a cancel, so the
            // result here is always check-only.
            what = Elevation.Decide(admin,
                noElevate: Has(args, Elevation.NoElevateArg),
                alreadyRelaunched: Has(args, Elevation.ElevatedArg),
                userCancelled: true); // 허락을 거부한 것으로 보고 점검만 계속
        }
        CheckOnly = what == ElevationAction.ContinueCheckOnly;

        Log.Write("시작", $"{AppInfo.Title}{(admin ? ", 관리자 권한" : ", 관리자 아님")}{(CheckOnly ? ", 점검만" : "")}");

        // 이미 실행 중이면 새로 띄우지 않는다
        if (!SingleInstance.TryAcquire()) { Shutdown(0); return; }
        Exit += (_, _) => SingleInstance.Release();

        try
        {
            var win = new MainWindow();
            win.Show();
            // The wake callback is sent to the window's dispatcher because it may run on another
            // thread.
            SingleInstance.ListenForWake(() => win.Dispatcher.BeginInvoke(win.BringToFront));
        }
        catch (Exception ex)
        {
            Log.Write("창 띄우기", "실패: " + ex);
            ErrorReporter.Report("죽음", "창 띄우기", ex.ToString(), Log.Tail(20));
            MessageBox.Show("프로그램 화면을 띄우지 못했습니다.\n\n" +
                "컴퓨터를 다시 켜고 한 번 더 실행해 보세요.\n" +
                "그래도 안 되면 알려 주세요. 무슨 일이 있었는지는 기록으로 남아 있습니다.",
                "PC해결사", MessageBoxButton.OK, MessageBoxImage.Warning);
            Shutdown(1);
        }
    }

    // 화면에서 던져진, 잡지 못한 예외 - 크래시 창을 띄우지 않고 로그·알림만
    private void OnDispatcherUnhandled(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
    {
        Log.Write("처리하지 못한 오류", e.Exception.ToString());
        ErrorReporter.Report("오류", "화면 처리", e.Exception.ToString(), Log.Tail(20));
        MessageBox.Show("예상하지 못한 문제로 방금 하던 일을 마치지 못했습니다.\n\n" +
            "프로그램은 계속 쓰실 수 있습니다. 같은 일이 반복되면 프로그램을 껐다 다시 켜 보시고, " +
            "그래도 안 되면 알려 주세요.",
            "PC해결사", MessageBoxButton.OK, MessageBoxImage.Warning);
        // Without this, WPF would end the process after the handler returns.
        e.Handled = true; // 처리한 것으로 한다(앱을 죽이지 않음)
    }

    // 화면 스레드 밖에서 던져진 예외까지 잡아 둔다 - 마지막 그물. 로그 + 보고 + 알림만 남긴다.
    private static void OnDomainUnhandled(object sender, UnhandledExceptionEventArgs e)
    {
        // ExceptionObject may be null or not an Exception, so ToString is used instead of a cast.
        string text = e.ExceptionObject is null ? "알 수 없음" : e.ExceptionObject.ToString()!;
        Log.Write("프로그램이 멈춤", text);
        ErrorReporter.Report("죽음", "프로그램 실행 중", text, Log.Tail(20));
        MessageBox.Show("예상하지 못한 문제로 프로그램을 닫습니다.\n\n" +
            "다시 실행해 보시고, 같은 일이 반복되면 알려 주세요. " +
            "무슨 일이 있었는지는 기록으로 남아 있습니다.",
            "PC해결사", MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    // 인수 목록에 그 낱말이 있는지(대소문자 무시)
    private static bool Has(string[] args, string name)
    {
        foreach (string a in args)
        {
            if (string.Equals(a, name, StringComparison.OrdinalIgnoreCase)) return true;
        }
        return false;
    }

    // --server <주소> 처럼 낱말 하나 뒤에 값이 붙은 인수 — 없으면 null
    private static string ValueAfter(string[] args, string name)
    {
        // i + 1 < Length leaves a flag in the last position with no value, so it returns null.
        for (int i = 0; i + 1 < args.Length; i++)
        {
            if (string.Equals(args[i], name, StringComparison.OrdinalIgnoreCase)) return args[i + 1];
        }
        return null;
    }
}
