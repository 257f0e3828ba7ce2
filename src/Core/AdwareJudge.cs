using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using PCSolver.Core.Parse;

namespace PCSolver.Core
{
    // 광고 프로그램 판정/조치 대상 찾기의 핵심 규칙.
    // 내부 엔진만(원격 갱신·외부 목록 다운로드 없음) — 서버 소식 이름은 입력으로만 받는다.
    // 대상: 시작 프로그램, 예약 작업, 설치된 프로그램, 브라우저 확장 기능, 시작 페이지·검색, 윈도우 백신 탐지 기록.
    // I/O 는 하지 않는 순수 함수(단, 위치 판단용 짧은 경로 펴기는 파일 시스템을 읽음).
    // 보안 프로그램 제외는 각 판정 함수가 직접 확인한다.
    public static class AdwareJudge
    {
        // 파일·XML 에서 온 목록·위험 이름의 최소 글자 수 — 한 글자 같은 걸 목록에 올려도
        // 그 문자가 들어간 모든 항목에 걸리지 않도록 가드.
        private const int MinRuleLength = 3;
        /// <summary>
        /// Key in Finding.Data that holds the display name of the matched item. Threat findings may
        /// store an empty string here when no program folder can be found.
        /// </summary>
        public const string AdNameKey = "adName";
        private const string Sep = " · ";

        [System.Runtime.InteropServices.DllImport("kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
        private static extern int GetLongPathNameW(string shortPath, StringBuilder longPath, int bufferLength);

        public static List<Finding> Judge(AdwareInputs input, AdwareRules rules)
        {
            var findings = new List<Finding>();
            if (input == null) return findings;
            // Null rules become an empty rule set, so no danger names match and no publishers are
            // trusted. Only shape, location and signature checks can still produce findings.
            var run = new Run(rules ?? new AdwareRules(), input.ExtraDangerNames);

            if (input.Startup != null)
                foreach (var e in input.Startup) { if (e == null) continue; run.Startup(e, findings); }
            if (input.Tasks != null)
                foreach (var t in input.Tasks) { if (t == null) continue; run.Task(t, findings); }
            if (input.Programs != null)
                foreach (var p in input.Programs) { if (p == null) continue; run.Program(p, findings); }
            if (input.Extensions != null)
                foreach (var x in input.Extensions) { if (x == null) continue; run.Extension(x, findings); }
            if (input.Homes != null)
                foreach (var h in input.Homes) { if (h == null) continue; run.Home(h, findings); }
            if (input.DefenderThreats != null)
                foreach (var d in input.DefenderThreats) { if (d == null) continue; run.Threat(d, findings); }

            // Runs only after every category is judged, so a group can span categories, e.g. a
            // startup entry and an installed program that hit the same rule name.
            run.ApplyGroups();

            // 찾은 게 있으면 결과 끝에 백신 검사 권유 한 줄.
            if (findings.Count > 0)
            {
                // The count is read before this line is added, so the recommendation never counts
                // itself. It is also always the last item in the result.
                findings.Add(new Finding
                {
                    Id = "adware:defender",
                    Category = Category.Adware,
                    Severity = Severity.Caution,
                    Title = "윈도우 백신 검사를 권합니다",
                    Detail = "광고·악성코드로 의심되는 항목이 " + findings.Count + "개 나왔습니다"
                             + Sep + "정리한 뒤 윈도우 백신으로 한 번 더 검사하면 좋습니다",
                    FixKind = "defender-scan",
                    FixLabel = "백신 검사 시작",
                });
            }
            return findings;
        }

        // 찾은 항목의 이름 — 비면 실행 파일 이름, 경로면 마지막 부분, 80자까지.
        internal static string AdNameOf(string name, string exeName)
        {
            // Example: a blank name with exeName "C:\x\Foo.exe" gives "Foo". A name "C:\a\Bar\"
            // gives "Bar".
            var n = (name ?? "").Trim();
            if (n.Length == 0 && !string.IsNullOrWhiteSpace(exeName))
                n = Path.GetFileNameWithoutExtension(exeName.Trim());
            if (n.IndexOf('\\') >= 0 || n.IndexOf('/') >= 0)
                n = Path.GetFileName(n.TrimEnd('\\', '/'));
            return n.Length <= 80 ? n : n.Substring(0, 80);
        }

        // 파일 경로에서 프로그램 폴더 이름 — AppData\Roaming|Local|LocalLow\<이름>\…, Program Files·ProgramData\<이름>\….
        internal static string AdNameFromPath(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return "";
            var parts = path.Replace('/', '\\').Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);
            // The bound keeps parts[i + 2] in range for both patterns.
            for (int i = 0; i < parts.Length - 2; i++)
            {
                var seg = parts[i].ToLowerInvariant();
                bool appData = seg == "appdata"
                    && (parts[i + 1].Equals("Roaming", StringComparison.OrdinalIgnoreCase)
                        || parts[i + 1].Equals("Local", StringComparison.OrdinalIgnoreCase)
                        || parts[i + 1].Equals("LocalLow", StringComparison.OrdinalIgnoreCase));
                string folder = null;
                // AppData needs one more part after the folder, so "…\AppData\Local\Foo" alone (no
                // file under Foo) yields nothing.
                if (appData && i + 3 < parts.Length) folder = parts[i + 2];
                else if (seg == "program files" || seg == "program files (x86)" || seg == "programdata")
                {
                    // Requires something below the folder. "C:\Program Files\Foo\a.exe" gives
                    // "Foo", but "C:\Program Files\Foo" gives nothing.
                    if (i + 2 < parts.Length) folder = parts[i + 1];
                }
                if (folder != null)
                    return AdNamesList.IsAcceptable(folder) ? AdNameOf(folder, null) : "";
            }
            return "";
        }

        // ---------- 판정기(진단 근거 적재) ----------

        private sealed class Run
        {
            private readonly List<string> _danger = new List<string>();        // 확정 목록
            private readonly List<string> _serverDanger = new List<string>();  // 서버 소식(발견 쪽에만 씀)
            private readonly List<string> _publishers = new List<string>();
            private readonly List<string> _hosts = new List<string>();         // 믿는 도메인
            private readonly List<string> _trustedUrls = new List<string>();   // 믿는 전체 주소
            private readonly List<string> _riskDirs = new List<string>();      // 앱데이터/임시/공개 (펴서 보관)
            private readonly List<string> _tempDirs = new List<string>();
            private readonly List<string> _publicDirs = new List<string>();

            // Id 별 사용 횟수 — 겹치는 Id 에 번호를 붙이는 데 씀.
            private readonly Dictionary<string, int> _ids = new Dictionary<string, int>();
            // 규칙으로 찾은 항목만 모음 — 같은 규칙에 2건 이상 걸리면 묶음 표시.
            private readonly List<KeyValuePair<Finding, string>> _ruled = new List<KeyValuePair<Finding, string>>();

            public Run(AdwareRules rules, IEnumerable<string> extraNames = null)
            {
                // Names are normalised, shorter ones dropped and duplicates removed. The list
                // order is kept, and MatchDanger returns the first listed name that matches.
                foreach (var n in rules.DangerNames ?? new List<string>()) { var nn = Norm(n); if (nn.Length >= MinRuleLength && !_danger.Contains(nn)) _danger.Add(nn); }
                if (rules.TrustedPublishers != null) foreach (var p in rules.TrustedPublishers) { var pp = Norm(p); if (pp.Length > 0) _publishers.Add(pp); }

                // 서버 소식 이름 — 받아들일 수 있는 이름만. 내장 목록·이미 있는 이름과
                // 믿는 발행사 이름에 들어가는 이름은 뺀다.
                foreach (var raw in extraNames ?? new string[0])
                {
                    if (!AdNamesList.IsAcceptable(raw)) continue;
                    var n = Norm(raw);
                    // A server name is skipped when it sits inside any trusted publisher name.
                    // This keeps it from flagging that publisher's own products through the
                    // substring match in MatchServer.
                    if (!_danger.Contains(n) && !_serverDanger.Contains(n) && !_publishers.Any(p => p.Contains(n))) _serverDanger.Add(n);
                }
                if (rules.TrustedHomeHosts != null)
                    foreach (var s in rules.TrustedHomeHosts)
                    {
                        var v = (s ?? "").Trim().ToLowerInvariant();
                        if (v.Length == 0) continue;
                        // ':' 없이 '.' 이 있으면 도메인(서브 도메인까지 믿음), 아니면 전체 주소(정확히 일치할 때만 믿음).
                        if (v.IndexOf(':') < 0 && v.IndexOf('.') > 0) _hosts.Add(v); else _trustedUrls.Add(v);
                    }

                // 위험한 경로: 앱 데이터·임시·공용 폴더. 빈 값은 Canon 이 버린다.
                AddDir(_riskDirs, null, Environment.ExpandEnvironmentVariables("%APPDATA%"));
                // The local Temp folder lies inside the risk set too. RiskPlace checks temp first
                // so it reports the more specific place.
                AddDir(_riskDirs, _tempDirs, Combine(Environment.ExpandEnvironmentVariables("%LOCALAPPDATA%"), "Temp"));
                AddDir(_riskDirs, _tempDirs, Environment.ExpandEnvironmentVariables("%TEMP%"));
                AddDir(_riskDirs, _publicDirs, Environment.ExpandEnvironmentVariables("%PUBLIC%"));
            }

            public void Startup(StartupEntry e, List<Finding> list)
            {
                if (e.DisabledByUser) return; // 사용자가 끈 항목
                // A valid signature alone is not enough. The publisher must also be on the trusted
                // list.
                if (e.SignatureValid && IsTrustedPublisher(e.Publisher)) return; // 믿는 발행사의 서명된 프로그램
                if (SecurityModules.IsProtected(e.Name, e.Command, e.ExePath, e.Publisher) != null) return; // 보안 프로그램

                var name = MatchDanger(e.Name, e.Command) ?? MatchServer(e.Name);
                // The file must exist on a local path. Only then are signature and location
                // evidence used.
                bool risk = e.ExeExists && !e.OnNetworkPath;
                var exe = FileName(!string.IsNullOrEmpty(e.ExePath) ? e.ExePath : FirstExe(e.Command));

                var reasons = new List<string> { "켤 때 같이 뜸" };
                Severity sev;
                if (name != null)
                {
                    sev = Severity.Danger;
                    reasons.Add("이름이 광고 프로그램 목록과 맞음");
                    // The signature note is added only when there is a local file it could
                    // describe.
                    if (risk) reasons.Add(SignatureNote(e));
                }
                else
                {
                    // 이름이 목록에 없으면: 실행 파일이 있고(네트워크 경로 아님) 서명 없음 + 위험 위치 둘 다일 때만 주의.
                    if (!risk) return;
                    // With no name match, any valid signature clears the entry, whatever the
                    // publisher.
                    if (e.SignatureValid) return;
                    var place = RiskPlace(e.ExePath);
                    if (place == null) return;
                    sev = Severity.Caution;
                    reasons.Add(SignatureNote(e));
                    reasons.Add(place + "에서 실행");
                }
                if (exe != null) reasons.Add("실행 파일: " + exe);

                var f = new Finding
                {
                    Category = Category.Adware,
                    Severity = sev,
                    Title = "시작 프로그램 " + Short(e.Name),
                    Detail = string.Join(Sep, reasons),
                    FixKind = "run-entry-off",
                    FixLabel = "시작 안 되게 끄기",
                };
                if (!string.IsNullOrEmpty(e.FilePath))
                {
                    // 시작 폴더의 바로가기 파일 — 파일 경로로 가리킨다.
                    f.Id = Unique("run:file:" + e.FilePath);
                    f.Data["file"] = e.FilePath;
                }
                else
                {
                    // 레지스트리 값 — 32비트 보기(wow32) 여부까지 함께 남긴다.
                    f.Id = Unique("run:" + e.Hive + ":" + e.KeyPath + ":" + e.Name + (e.Wow32 ? ":wow32" : ""));
                    f.Data["hive"] = e.Hive ?? "";
                    f.Data["key"] = e.KeyPath ?? "";
                    f.Data["name"] = e.Name ?? "";
                    f.Data["wow32"] = e.Wow32 ? "true" : "false";
                }
                // The action side needs the hive, key, name and wow32 to find the exact value
                // again.
                f.Data[AdNameKey] = AdwareJudge.AdNameOf(e.Name, exe); // 이름이 비면 실행 파일 이름으로 대신함
                Add(list, f, name);
            }

            public void Task(ScheduledTaskInfo t, List<Finding> list)
            {
                if (!t.Enabled) return;
                if (SecurityModules.IsProtected(t.Path, t.Command) != null) return; // 보안 작업 예외

                // Danger names are checked against the full task path, including folders. Server
                // names are checked only against the task's own name.
                string name = MatchDanger(t.Path) ?? MatchServer(LastSegment(t.Path));
                var exeName = (FileName(t.Command) ?? "").ToLowerInvariant();
                var args = t.Arguments ?? "";
                string shape = null;
                // Any "http" anywhere in the arguments counts when the program is a browser. For
                // shells, a start-http pattern is needed.
                if (Array.IndexOf(BrowserExes, exeName) >= 0 && args.IndexOf("http", StringComparison.OrdinalIgnoreCase) >= 0)
                    shape = "브라우저를 켜서 웹 주소를 열게 함";
                else if (Array.IndexOf(ShellExes, exeName) >= 0 && StartHttp.IsMatch(args))
                    shape = "명령 창으로 웹 주소를 열게 함";

                Severity sev;
                var reasons = new List<string> { "예약 작업" };
                if (shape != null)
                {
                    // The shape alone makes it Danger. A name match only adds a reason.
                    sev = Severity.Danger; // 형태만으로 = 웹 주소를 여는 자동 실행 = 조치 대상
                    reasons.Add(shape);
                    var host = FirstUrlHost(args);
                    if (host != null) reasons.Add("주소: " + host);
                    if (name != null) reasons.Add("이름이 광고 프로그램 목록과 맞음");
                }
                else if (name != null)
                {
                    sev = Severity.Caution;
                    reasons.Add("이름이 광고 프로그램 목록과 맞음");
                }
                else return;

                var exe = FileName(t.Command);
                if (exe != null) reasons.Add("프로그램: " + exe);
                var f = new Finding
                {
                    Id = Unique("task:" + t.Path),
                    Category = Category.Adware,
                    Severity = sev,
                    Title = "예약 작업 " + Short(LastSegment(t.Path)),
                    Detail = string.Join(Sep, reasons),
                    FixKind = "task-off",
                    FixLabel = "작업 끄기",
                };
                f.Data["task"] = t.Path ?? "";
                f.Data[AdNameKey] = AdwareJudge.AdNameOf(LastSegment(t.Path), exe);
                Add(list, f, name);
            }

            public void Program(InstalledProgram p, List<Finding> list)
            {
                if (SecurityModules.IsProtected(p.Name, p.Publisher) != null) return; // 보안 프로그램은 제외
                // 위험 이름(MatchDanger) 또는 (믿는 발행사가 아님 + 서버 소식 이름에 들어가 있음).
                // 믿는 발행사의 프로그램이 서버 소식 이름에 걸리지 않도록 가드.
                string name = MatchDanger(p.Name) ?? (IsTrustedPublisher(p.Publisher) ? null : MatchServer(p.Name));
                if (name == null) return;
                var f = new Finding
                {
                    Id = Unique("prog:" + (string.IsNullOrEmpty(p.RegistryKey) ? p.Name ?? "" : p.RegistryKey)),
                    Category = Category.Adware,
                    Severity = Severity.Danger, // 설치된 프로그램 이름이 목록과 맞음 = 위험
                    Title = "설치된 프로그램 " + Short(p.Name),
                    Detail = "설치된 프로그램 · 이름이 광고 프로그램 목록과 맞음",
                    FixKind = "uninstall",
                    FixLabel = "지우기",
                };
                f.Data["uninstall"] = p.UninstallString ?? "";
                f.Data["quiet"] = p.QuietUninstallString ?? "";
                // Only "HKLM" or "HKCU" prefixes give a hive. Any other form stores "".
                f.Data["hive"] = AdwareJudge.HiveOf(p.RegistryKey);
                f.Data[AdNameKey] = AdwareJudge.AdNameOf(p.Name, null);
                Add(list, f, name);
            }

            // 윈도우 백신이 찾은 위협 — 최근 30일 안에 찾은 것만(날짜를 모르면 그대로 표시).
            public void Threat(DefenderThreat d, List<Finding> list)
            {
                if (string.IsNullOrWhiteSpace(d.ThreatId) && string.IsNullOrWhiteSpace(d.Name)) return;
                // Detections dated in the future, or with no date, are kept.
                if (d.DetectedUtc.HasValue && d.DetectedUtc.Value < DateTime.UtcNow.AddDays(-30)) return;

                var file = (d.Files ?? new List<string>()).FirstOrDefault(x => !string.IsNullOrWhiteSpace(x));
                var name = AdNameFromPath(file); // 프로그램 폴더 이름(앱 데이터·Program Files·ProgramData 아래)
                var lines = new List<string>();
                if (name.Length > 0) lines.Add("프로그램 폴더: " + name);
                else if (!string.IsNullOrEmpty(file))
                {
                    // 폴더 이름을 모르면 확장자만 보여 준다 — 개인 폴더의 파일 이름은 숨긴다.
                    var ext = Path.GetExtension(file.Replace('/', '\\').TrimEnd('\\'));
                    lines.Add("파일 종류: " + (string.IsNullOrEmpty(ext) ? "알 수 없음" : ext.ToLowerInvariant()) + " (개인 폴더의 파일일 수 있어 이름은 보이지 않음 — 윈도우 보안에서 확인)");
                }
                // A fixed +9 hours, whatever the machine's time zone setting.
                if (d.DetectedUtc.HasValue) lines.Add(d.DetectedUtc.Value.AddHours(9).ToString("M월 d일 HH:mm") + " 찾음"); // UTC → 한국 시 표시
                lines.Add(d.Active ? "아직 처리되지 않음 — 윈도우 보안에서 처리해 주세요" : "백신이 처리함(격리 · 지움)");

                var f = new Finding
                {
                    Id = Unique("defender:threat:" + (string.IsNullOrWhiteSpace(d.ThreatId) ? d.Name : d.ThreatId)),
                    Category = Category.Adware,
                    Severity = d.Active ? Severity.Danger : Severity.Caution, // 처리된 건 주의
                    Title = "윈도우 백신이 찾은 것: " + Short(string.IsNullOrWhiteSpace(d.Name) ? "이름 모름" : d.Name),
                    Detail = string.Join(Sep, lines.ToArray()),
                    // 고치기 없음: 처리는 윈도우 보안에서 한다.
                };
                f.Data[AdNameKey] = name;
                // A null rule means Defender findings never join a group.
                Add(list, f, null);
            }

            // 브라우저 확장 기능 — 목록의 이름/id 와 맞으면 위험, 정책 강제 설치·스토어 밖 설치는 주의.
            public void Extension(BrowserExtension x, List<Finding> list)
            {
                if (x.Disabled) return; // 이미 꺼진 확장
                // Extensions bundled with the browser, or themes and policy items at those
                // locations, are skipped before any name check.
                if (x.Location == ExtensionLocation.Component || x.Location == ExtensionLocation.ExternalComponent) return; // 브라우저에 딸린 확장
                if (SecurityModules.IsProtected(x.Name) != null) return; // 보안 프로그램
                // The extension id is checked before the display name.
                string by = MatchDanger(x.Id, x.Name);

                var reasons = new List<string> { (x.Browser ?? "브라우저") + " 확장 기능" };
                Severity sev;
                if (by != null)
                {
                    sev = Severity.Danger;
                    reasons.Add("이름이 광고 프로그램 목록과 맞음");
                }
                else if (x.FromPolicy || !x.FromStore)
                {
                    sev = Severity.Caution;
                    if (x.FromPolicy) reasons.Add("정책으로 강제 설치됨");
                    if (!x.FromStore) reasons.Add("스토어에서 받은 것이 아님");
                    if (x.Location == ExtensionLocation.ExternalRegistry || x.Location == ExtensionLocation.ExternalPrefDownload
                        || x.Location == ExtensionLocation.ExternalPref) reasons.Add("다른 프로그램이 설치함");
                }
                else return;

                // 이름이 없거나 번역 키(__MSG_)면 id 를 보여 준다.
                string title = string.IsNullOrWhiteSpace(x.Name) || x.Name.StartsWith("__MSG_", StringComparison.Ordinal)
                    ? "(이름 모름) " + x.Id : x.Name;
                var f = new Finding
                {
                    Id = Unique("ext:" + x.Browser + ":" + x.Profile + ":" + x.Id),
                    Category = Category.Adware,
                    Severity = sev,
                    Title = (x.Browser ?? "브라우저") + " 확장 기능 " + Short(title),
                    Detail = string.Join(Sep, reasons),
                    FixKind = "ext-block",
                    FixLabel = "확장 기능 막기",
                };
                f.Data["browser"] = x.Browser ?? "";
                f.Data["id"] = x.Id ?? "";
                Add(list, f, by);
            }

            // 시작 페이지·홈 단추·기본 검색 — 믿는 주소 목록 밖의 호스트가 있을 때만 주의.
            public void Home(BrowserHome h, List<Finding> list)
            {
                var reasons = new List<string>();
                var startHosts = UntrustedHosts(h.StartupUrls);
                if (startHosts.Count > 0) reasons.Add("시작 페이지 " + string.Join(", ", startHosts));
                // The list holds one URL, so at most one host is reported.
                if (h.HomePage != null) { var hp = UntrustedHosts(new[] { h.HomePage }); if (hp.Count > 0) reasons.Add("홈 단추 " + hp[0]); }
                if (h.SearchUrl != null) { var sh = UntrustedHosts(new[] { h.SearchUrl }); if (sh.Count > 0) reasons.Add("기본 검색 " + sh[0]); }
                if (reasons.Count == 0) return;

                // The "Default" profile is left out of the title. Others show as " (name)".
                var profile = string.IsNullOrEmpty(h.Profile) || h.Profile == "Default" ? "" : " (" + h.Profile + ")";
                var f = new Finding
                {
                    Id = Unique("home:" + h.Browser + ":" + h.Profile),
                    Category = Category.Adware,
                    Severity = Severity.Caution,
                    Title = (h.Browser ?? "브라우저") + profile + " 시작 페이지·검색 설정",
                    Detail = string.Join(Sep, reasons.ToArray()) + Sep + "흔히 쓰는 포털·검색 주소가 아님",
                    FixKind = "browser-reset-open",
                    FixLabel = "설정 초기화 방법 보기",
                };
                f.Data["browser"] = h.Browser ?? "";
                // Added directly, not through Add, so home findings never take part in grouping.
                list.Add(f);
            }

            public void ApplyGroups()
            {
                // The group key is the matched rule name. It is written into Data only when two or
                // more findings share it.
                foreach (var grp in _ruled.GroupBy(r => r.Value))
                    if (grp.Count() >= 2)
                        foreach (var r in grp) r.Key.Data["group"] = grp.Key;
            }

            private void Add(List<Finding> list, Finding f, string rule)
            {
                list.Add(f);
                if (rule != null) _ruled.Add(new KeyValuePair<Finding, string>(f, rule));
            }

            // Id 는 출처(실행 명령·키)에서 만든다 — 같은 출처가 여러 항목으로 올라와도 Id 가 겹치지 않도록
            // 2 건째부터는 숫자를 덧붙인다.
            private string Unique(string id)
            {
                int c;
                // The first use returns the id as is. Repeats become "id#2", "id#3" and so on.
                if (!_ids.TryGetValue(id, out c)) { _ids[id] = 1; return id; }
                _ids[id] = c + 1;
                return id + "#" + (c + 1);
            }

            // 서버 소식 이름과 부분 일치 — 비어 있으면 아무것도 걸리지 않는다.
            private string MatchServer(string itemName)
            {
                var name = Norm(itemName);
                if (name.Length == 0) return null;
                foreach (var n in _serverDanger)
                    if (name.Contains(n)) return n;
                return null;
            }

            // 앞의 글부터 차례로 목록 이름이 들어 있는지 본다.
            private string MatchDanger(params string[] texts)
            {
                // An empty list ends the check early, so nothing matches.
                if (_danger.Count == 0) return null;
                foreach (var t in texts)
                {
                    var n = Norm(t);
                    if (n.Length == 0) continue;
                    foreach (var d in _danger)
                        if (n.Contains(d)) return d;
                }
                return null;
            }

            private bool IsTrustedPublisher(string publisher)
            {
                var n = Norm(publisher);
                // Needs an exact match after Norm, not a substring.
                return n.Length > 0 && _publishers.Contains(n);
            }

            private static string SignatureNote(StartupEntry e)
            {
                if (e.SignatureValid) return "서명 확인됨";
                return e.Signed ? "서명을 확인할 수 없음" : "서명 없음";
            }

            // '위험 위치' = 임시·공용·사용자 앱 데이터 폴더. ProgramData/Program Files 는 뺌 = 거기는 정상 자동 시작 프로그램도 있다.
            private string RiskPlace(string exePath)
            {
                if (string.IsNullOrWhiteSpace(exePath)) return null;
                var f = Canon(exePath);
                if (f == null) return null;
                // Temp and public are checked before the broader risk set, so the label names the
                // narrowest place.
                if (_tempDirs.Any(d => Under(f, d))) return "임시 폴더";
                if (_publicDirs.Any(d => Under(f, d))) return "공용 폴더";
                if (_riskDirs.Any(d => Under(f, d))) return "사용자 앱 데이터 폴더";
                return null;
            }

            private static void AddDir(List<string> all, List<string> kind, string dir)
            {
                var v = Canon(dir);
                if (v == null) return;
                // Case-insensitive, so the same folder reached through two variables is stored
                // once.
                if (!all.Contains(v, StringComparer.OrdinalIgnoreCase)) all.Add(v);
                if (kind != null && !kind.Contains(v, StringComparer.OrdinalIgnoreCase)) kind.Add(v);
            }

            private List<string> UntrustedHosts(IEnumerable<string> urls)
            {
                var hosts = new List<string>();
                if (urls == null) return hosts;
                foreach (var url in urls)
                {
                    string host;
                    if (IsUntrusted(url, out host) && !hosts.Contains(host, StringComparer.OrdinalIgnoreCase)) hosts.Add(host);
                }
                return hosts;
            }

            // 믿는 목록 안이면 false. 브라우저 내부 주소·알 수 없는 스킴도 false.
            private bool IsUntrusted(string url, out string host)
            {
                host = null;
                var raw = (url ?? "").Trim();
                // Empty URLs are never reported.
                if (raw.Length == 0) return false;
                var low = raw.ToLowerInvariant();
                foreach (var s in InternalSchemes)
                    if (low.StartsWith(s, StringComparison.Ordinal)) return false;

                // 전체 주소로 등재한 것은 정확히 일치할 때만 믿음.
                var trimmed = low.TrimEnd('/');
                foreach (var t in _trustedUrls)
                    if (trimmed == t) return false;

                Uri u;
                if (!Uri.TryCreate(raw, UriKind.Absolute, out u) || (u.Scheme != Uri.UriSchemeHttp && u.Scheme != Uri.UriSchemeHttps))
                {
                    if (raw.IndexOf("://", StringComparison.Ordinal) >= 0) return false; // 알 수 없는 스킴
                    if (!Uri.TryCreate("http://" + raw, UriKind.Absolute, out u)) return false; // 스킴 없는 주소(www…)
                }
                var h = (u.Host ?? "").Trim().TrimEnd('.').ToLowerInvariant();
                if (h.Length == 0) return false;
                foreach (var t in _hosts)
                    if (h == t || h.EndsWith("." + t, StringComparison.Ordinal)) return false;
                host = h;
                return true;
            }
        }

        // ---------- 규칙 문자열 ----------

        // 공백 제거 + 소문자(이름에만 공백을 붙여 넘기는 회피 대비). 난독화는 못 막는다(이름 목록의 한계).
        internal static string Norm(string s)
        {
            // Example: "Ad Ware" and "adware" both become "adware", so inserted spaces do not
            // avoid a match.
            if (string.IsNullOrEmpty(s)) return "";
            var b = new StringBuilder(s.Length);
            foreach (var c in s)
                if (!char.IsWhiteSpace(c)) b.Append(char.ToLowerInvariant(c));
            return b.ToString();
        }

        private static string Short(string s)
        {
            s = (s ?? "").Trim();
            // Titles keep 40 characters and add an ellipsis, e.g. 45 characters becomes 40 plus
            // "…".
            return s.Length > 40 ? s.Substring(0, 40) + "…" : s;
        }

        // 명령줄에서 실행 파일 경로
        private static string FirstExe(string command) => string.IsNullOrWhiteSpace(command) ? null : CommandLine.ExePath(command);
        private static string FileName(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return null;
            // Quotes and trailing separators are removed first, so "\"C:\a\b.exe\"" gives "b.exe"
            // and "C:\a\" gives "a".
            var p = path.Trim().Trim('"').TrimEnd('\\', '/');
            int i = Math.Max(p.LastIndexOf('\\'), p.LastIndexOf('/'));
            var name = i >= 0 ? p.Substring(i + 1) : p;
            return name.Length > 0 ? name : null;
        }

        // 레지스트리 전체 경로의 앞쪽 → 루트 이름(검색·제어에서 쓰는 키).
        internal static string HiveOf(string registryKey)
        {
            if (string.IsNullOrEmpty(registryKey)) return "";
            int i = registryKey.IndexOf('\\');
            var head = (i < 0 ? registryKey : registryKey.Substring(0, i)).Trim();
            // Only the short forms are recognised. Full names such as HKEY_LOCAL_MACHINE give "".
            if (string.Equals(head, "HKLM", StringComparison.OrdinalIgnoreCase)) return "HKLM";
            if (string.Equals(head, "HKCU", StringComparison.OrdinalIgnoreCase)) return "HKCU";
            return "";
        }

        private static string LastSegment(string taskPath) => FileName(taskPath) ?? "";

        private static readonly string[] BrowserExes = { "chrome.exe", "msedge.exe", "whale.exe", "iexplore.exe", "firefox.exe" };
        private static readonly string[] ShellExes = { "cmd.exe", "powershell.exe", "pwsh.exe" };
        private static readonly string[] InternalSchemes = { "chrome://", "edge://", "whale://", "chrome-search://", "chrome-untrusted://" };
        // start "" https://… 처럼 창 이름·따옴표가 있어도 형태로 본다
        private static readonly Regex StartHttp = new Regex(@"\bstart\s+(?:""""\s+)?""?https?", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        private static readonly Regex UrlToken = new Regex(@"https?://[^\s""']+", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        private static string FirstUrlHost(string args)
        {
            var m = UrlToken.Match(args ?? "");
            Uri u;
            // Returns only the host of the first URL in the arguments, lower-cased.
            return m.Success && Uri.TryCreate(m.Value, UriKind.Absolute, out u) && !string.IsNullOrEmpty(u.Host) ? u.Host.ToLowerInvariant() : null;
        }

        /// <summary>
        /// Null when the base is empty, so AddDir then drops it through Canon.
        /// </summary>
        private static string Combine(string a, string b) => string.IsNullOrEmpty(a) ? null : a.TrimEnd('\\', '/') + "\\" + b;

        // 환경 변수 펴기 + 구분자 정리 + 짧은 경로(~) 펴기. 펴지 못한 변수가 남거나 너무 짧으면 null.
        private static string Canon(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return null;
            string full;
            try { full = Environment.ExpandEnvironmentVariables(path.Trim().Trim('"')); }
            catch { return null; }
            // An unset variable stays as "%NAME%". Rejecting it stops a literal "%…%" folder from
            // being compared.
            if (full.IndexOf('%') >= 0) return null;
            full = full.Replace('/', '\\').TrimEnd('\\');
            if (full.IndexOf('~') >= 0) full = LongPath(full);
            // Drive roots such as "C:" or "C:\" are rejected, so no risk folder can ever cover a
            // whole drive.
            return full.Length > 3 ? full : null;
        }

        // 형제 폴더 이름(Temp2 등)에 걸리지 않도록 구분자를 붙여 비교.
        private static bool Under(string path, string dir) => path.StartsWith(dir + "\\", StringComparison.OrdinalIgnoreCase);

        // 짧은 경로(8.3)를 펴 본다 — 없는 파일이면 실재하는 위쪽까지 거슬러 올라가 펴고 나머지를 다시 이어 붙인다.
        // 못 펴면 받은 경로 그대로.
        private static string LongPath(string p)
        {
            try
            {
                if (p.StartsWith(@"\\", StringComparison.Ordinal)) return p; // UNC 는 그대로
                var suffix = "";
                var current = p;
                // Example: for "C:\PROGRA~1\New\a.exe" where a.exe does not exist,
                // "C:\PROGRA~1\New" is expanded and "\a.exe" is added back.
                while (current.Length > 3)
                {
                    var buf = new StringBuilder(1024);
                    int n = GetLongPathNameW(current, buf, buf.Capacity);
                    // A result of zero means failure, and one at or above the capacity means the
                    // buffer was too small. Either way the loop moves up one level.
                    if (n > 0 && n < buf.Capacity) return buf.ToString() + suffix;
                    int i = current.LastIndexOf('\\');
                    // Stops at "C:\x" level, so the drive root itself is never queried.
                    if (i <= 2) break; // 루트에 도달 = 펼 수 없음
                    suffix = current.Substring(i) + suffix;
                    current = current.Substring(0, i);
                }
                return p;
            }
            catch { return p; }
        }
    }
}
