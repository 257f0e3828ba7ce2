using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Security.Principal;
using System.Text.RegularExpressions;
using PCSolver.Core;

namespace PCSolver;

// 실행할 때 관리자 권한
//   1단계: 실행할 때 관리자인지 확인한다(IsAdmin)
//   2단계: 관리자가 아니면 관리자로 다시 실행을 한 번 요청한다(TryRelaunchAsAdmin) — 허락(UAC) 안 받으면 점검만으로 계속 간다
public static class Elevation
{
    public const string ElevatedArg = "--elevated";     // 관리자로 다시 실행된 쪽 : 다시 실행하지 않음(무한 실행 방지)
    public const string NoElevateArg = "--no-elevate";   // 점검만

    // 사용자가 허락(UAC)에서 아니요를 누르면 나는 오류 번호(ERROR_CANCELLED = 1223)
    private const int ErrorCancelled = 1223;

    // 시작할 때 할 일을 고른다
    public static ElevationAction Decide(bool isAdmin, bool noElevate, bool alreadyRelaunched, bool userCancelled)
    {
        // Admin rights take priority over --no-elevate, so an elevated copy always runs as is.
        if (isAdmin) return ElevationAction.RunAsIs;                        // 이미 관리자 - 다시 실행할 것이 없다
        // The --elevated check ends the loop: a relaunched copy that is still not admin never asks
        // again.
        if (noElevate || alreadyRelaunched || userCancelled)
            return ElevationAction.ContinueCheckOnly;                       // 관리자 없이 점검만
        return ElevationAction.Relaunch;                                    // 첫 시도: 관리자로 다시 실행을 요청
    }

    // 지금 이 프로세스가 관리자 권한인지 - 못 알아채면 '관리자 아님'으로 보고 계속 간다
    public static bool IsAdmin()
    {
        try
        {
            using (var id = WindowsIdentity.GetCurrent())
            {
                return new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator);
            }
        }
        catch (Exception ex)
        {
            Log.Write("관리자 권한 확인", "실패: " + ex.Message);
            return false;
        }
    }

    // 다시 실행할 때 붙이는 인수. serverUrl이 이 컴퓨터 안의 http 주소(127.0.0.1/localhost)일 때만 --server로 넘기고, 아니면 그저 --elevated
    public static string RelaunchArguments(string serverUrl)
    {
        if (!string.IsNullOrEmpty(serverUrl))
        {
            // Only loopback http with an optional port is passed on; other addresses are dropped,
            // so the elevated copy uses the built-in server.
            var m = Regex.Match(serverUrl, @"^http://(127\.0\.0\.1|localhost)(:[0-9]{1,5})?$");
            if (m.Success)
            {
                return $"{ElevatedArg} --server {serverUrl}{(m.Groups[2].Success ? "" : ":80")}";
            }
        }
        return ElevatedArg;
    }

    // 관리자로 다시 실행
    public static bool TryRelaunchAsAdmin(string serverUrl = null)
    {
        try
        {
            var exePath = Process.GetCurrentProcess().MainModule.FileName;
            Process.Start(new ProcessStartInfo
            {
                FileName = exePath,
                Arguments = RelaunchArguments(serverUrl),
                Verb = "runas",                       // UAC(관리자 권한 요청)를 띄운다
                UseShellExecute = true,
                WorkingDirectory = Path.GetDirectoryName(exePath) ?? "",
            }); // 넘기는 인수는 서버 주소뿐
            Log.Write("관리자 권한으로 다시 시작", "요청함");
            return true;
        }
        catch (Exception ex) when (ex is Win32Exception w && w.NativeErrorCode == ErrorCancelled)
        {
            Log.Write("관리자 권한으로 다시 시작", "사용자가 권한 요청을 취소함 - 점검만 합니다");
            return false;
        }
        catch (Exception ex)
        {
            Log.Write("관리자 권한으로 다시 시작", $"띄우지 못함({ex.GetType().Name}) - 점검만 합니다");
            return false;
        }
    }
}
