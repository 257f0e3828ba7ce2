using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace PCSolver.Core
{
    /// <summary>
    /// 은행·공공 사이트가 까는 보안 프로그램(키보드 보안 · 인증서 · 접속 확인) 알아보기.
    /// 이 이름이 들어간 항목은 광고 이름에 걸려도, 서명이 없어도 판정하지 않는다 — 끄면 은행 업무가 멈춘다.
    /// </summary>
    public static class SecurityModules
    {
        internal const string ResourceName = "security-modules.json";

        // 처음 쓸 때 한 번만 읽는다. 못 읽으면 쓸 때마다 예외 — 보호 목록이 빈 채로 판정하지 않는다.
        private static readonly Lazy<HashSet<string>> Loaded = new Lazy<HashSet<string>>(LoadEmbedded);

        /// <summary>내장 목록의 낱말 — 소문자, 공백 없음.</summary>
        public static HashSet<string> Words => Loaded.Value;

        /// <summary>글 가운데 하나라도 보안 프로그램 낱말이 들어 있으면 그 낱말, 없으면 null.</summary>
        public static string IsProtected(params string[] texts)
        {
            if (texts == null) return null;
            foreach (var t in texts)
            {
                var n = AdwareJudge.Norm(t);
                if (n.Length == 0) continue;
                foreach (var w in Words)
                    if (n.Contains(w)) return w;
            }
            return null;
        }

        private static HashSet<string> LoadEmbedded()
        {
            using (var stream = typeof(SecurityModules).Assembly.GetManifestResourceStream(ResourceName))
            {
                if (stream == null) throw new InvalidOperationException("내장 목록 " + ResourceName + " 을 찾지 못함");
                using (var reader = new StreamReader(stream, new UTF8Encoding(false)))
                {
                    var list = Json.Deserialize<WordList>(reader.ReadToEnd());
                    if (list == null || list.Words == null || list.Words.Count == 0)
                        throw new InvalidOperationException("내장 목록 " + ResourceName + " 이 비어 있음");
                    var words = new HashSet<string>(StringComparer.Ordinal);
                    // 두 글자 이하는 아무 이름에나 걸리므로 버린다.
                    foreach (var w in list.Words) { var n = AdwareJudge.Norm(w); if (n.Length >= 3) words.Add(n); }
                    return words;
                }
            }
        }

        private sealed class WordList
        {
            public List<string> Words { get; set; }
        }
    }
}
