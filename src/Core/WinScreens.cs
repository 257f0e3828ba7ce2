using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;

namespace PCSolver.Core
{
    /// <summary>
    /// 손님이 묻는 윈도우 화면을 바로 여는 단추 하나. 여는 명령은 적어 둔 표를 그대로 따르고 손님의 글을 끼워 넣지 않는다.
    /// 관리자 권한으로 실행하지 않는다.
    /// </summary>
    public class WinScreen
    {
        /// <summary>
        /// Entries with a blank Key are dropped when the table is loaded.
        /// </summary>
        [JsonProperty("key")] public string Key { get; set; }
        /// <summary>단추 글에 쓰인다</summary>
        [JsonProperty("name")] public string Name { get; set; }
        /// <summary>여는 윈도우 화면 — 관리형 주소(ms-settings:·windowsdefender:) 또는 윈도우 도구.
        /// 다른 글이 섞여 있으면 실행하지 않는다(WinScreens.Resolve)</summary>
        [JsonProperty("run")] public string Run { get; set; }
        /// <summary>손님이 쓰는 말 — 하나라도 글 사이에 있으면 이 화면을 보여 준다</summary>
        [JsonProperty("words")] public List<string> Words { get; set; } = new List<string>();

        public string ButtonText => Name + " 열기";
    }

    /// <summary>
    /// 손님의 글에서 화면을 묻는 말을 찾아 짝짓는다.
    /// </summary>
    public static class WinScreens
    {
        internal const string ResourceName = "PCSolver.win-screens.json";

        /// <summary>
        /// Arrows written as &gt;, › or → with any spacing are all treated as the same separator,
        /// so "설정&gt;앱" and "설정 → 앱" match one another.
        /// </summary>
        private static readonly Regex Arrow = new Regex(@"\s*[>›→]\s*");
        /// <summary>Explorer 에 넘겨도 되는 관리형 주소 — ms-settings:·windowsdefender: 뿐</summary>
        private static readonly Regex Uri = new Regex(@"^(ms-settings:[a-z-]+|windowsdefender:)$");
        /// <summary>윈도우 도구 — 파일 이름과 옵션 하나 말고 글이 섞이지 않는다</summary>
        private static readonly Regex Program = new Regex(@"^([a-z0-9]+(?:\.(?:msc|cpl))?)(?: (/[a-z]+))?$");

        private static List<WinScreen> _all;
        /// <summary>
        /// Loaded once and cached. A missing resource or unreadable JSON leaves an empty list,
        /// which is cached too, so loading is never retried in this process.
        /// </summary>
        public static List<WinScreen> All
        {
            get
            {
                if (_all != null) return _all;
                var list = new List<WinScreen>();
                try
                {
                    using (var stream = typeof(WinScreens).Assembly.GetManifestResourceStream(ResourceName))
                    {
                        if (stream != null)
                        {
                            using (var reader = new StreamReader(stream, new UTF8Encoding(false)))
                            {
                                // 이름·실행 글·말이 빠진 곳, 눌러 볼 수 없는 실행 글은 뺀다
                                list = (JsonConvert.DeserializeObject<List<WinScreen>>(reader.ReadToEnd())
                                    ?? new List<WinScreen>())
                                    .Where(x => x != null && !string.IsNullOrWhiteSpace(x.Key) && !string.IsNullOrWhiteSpace(x.Name)
                                        && x.Words != null && x.Words.Count > 0 && IsSafeRun(x.Run)).ToList();
                            }
                        }
                    }
                }
                catch (System.Exception)
                {
                    list = new List<WinScreen>();
                }
                _all = list;
                return _all;
            }
        }

        /// <summary>
        /// Both the customer's text and each word go through the same normalising, so arrow spacing
        /// and letter case never stop a match. A null becomes an empty string.
        /// </summary>
        private static string Norm(string s) => Arrow.Replace(s ?? "", " > ").ToLowerInvariant();

        /// <summary>글에서 찾은 순서대로 — 손님이 먼저 꺼낸 화면이 앞에 온다</summary>
        public static List<WinScreen> Find(string text, IEnumerable<WinScreen> table = null)
        {
            string t = Norm(text);
            var hits = new List<KeyValuePair<int, WinScreen>>();
            if (t.Length == 0) return new List<WinScreen>();
            // Each screen is placed at the earliest position where any of its words appears, and
            // is added at most once.
            foreach (WinScreen w in (table ?? All))
            {
                int at = -1;
                foreach (string word in (w.Words ?? new List<string>()))
                {
                    if (string.IsNullOrWhiteSpace(word)) continue;
                    int i = t.IndexOf(Norm(word), StringComparison.Ordinal);
                    if (i >= 0 && (at < 0 || i < at)) at = i;
                }
                if (at >= 0) hits.Add(new KeyValuePair<int, WinScreen>(at, w));
            }
            // OrderBy is a stable sort, so screens found at the same position keep the order they
            // have in the table.
            return hits.OrderBy(x => x.Key).Select(x => x.Value).ToList();
        }

        /// <summary>
        /// Explorer 에 넘겨도 되는 관리형 주소이거나 윈도우 도구인지 — <see cref="Resolve"/> 가 같이 쓴다.
        /// </summary>
        public static bool IsSafeRun(string run)
            => !string.IsNullOrEmpty(run) && (Uri.IsMatch(run) || Program.IsMatch(run));

        /// <summary>
        /// 여는 글을 푼다 — 윈도우 도구는 system32 의 파일과 옵션, 관리형 주소는 Explorer 가 연다. 안전하지 않거나 파일이 없으면 null 이다.
        /// </summary>
        public static Tuple<string, string> Resolve(string run, string system32, string windows)
        {
            if (!IsSafeRun(run)) return null;
            // Only the URI is passed as the argument to explorer.exe in the Windows folder; the
            // shell opens the handler for that scheme.
            if (Uri.IsMatch(run)) return Tuple.Create(Path.Combine(windows, "explorer.exe"), run);
            Match m = Program.Match(run);
            string file = m.Groups[1].Value;
            // A name with no extension gets .exe added, and the full path is always under
            // system32. If the file is missing the result is null rather than letting the shell
            // search for it.
            if (Path.GetExtension(file).Length == 0) file += ".exe";
            string full = Path.Combine(system32, file);
            if (!File.Exists(full)) return null;
            return Tuple.Create(full, m.Groups[2].Success ? m.Groups[2].Value : "");
        }

        /// <summary>
        /// 그 화면을 열어 본다 — 실패하면 손님이 직접 여는 길을 적은 글, 열었으면 null 이다.
        /// </summary>
        public static string Open(WinScreen s)
        {
            if (s == null) return null;
            Tuple<string, string> target = Resolve(s.Run, Environment.SystemDirectory,
                Environment.GetFolderPath(Environment.SpecialFolder.Windows));
            // A null target means the tool is not on this Windows or the run text did not pass the
            // check; the user is told to search from Start.
            if (target == null) return "「" + s.Name + "」 화면을 열지 못했습니다 — 이 윈도우에는 그 도구가 없습니다. 시작 단추를 누르고 「" + s.Name + "」 이라고 검색해 열어 주세요.";
            try
            {
                Process.Start(new ProcessStartInfo(target.Item1, target.Item2) { UseShellExecute = true });
                return null;
            }
            catch (Exception)
            {
                // Process.Start failed even though the file exists, so the user is given the run
                // text to type into Win+R.
                return "「" + s.Name + "」 화면을 열지 못했습니다. 윈도우 키 + R 을 누르고 「" + s.Run + "」 이라고 입력해 열어 주세요.";
            }
        }
    }
}
