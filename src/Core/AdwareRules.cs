using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace PCSolver.Core
{
    // 내장 규칙(임베드 자원) — 위험 이름 · 믿는 발행사 · 믿는 시작 페이지 주소 목록.
    public class AdwareRules
    {
        internal const string ResourceName = "PCSolver.adware.json";

        // 임베드 자원을 읽는다. 목록을 못 읽으면 예외 — '찾지 못함' 을 '이상 없음' 으로 숨기지 않는다.
        public static AdwareRules LoadEmbedded()
        {
            // The resource name must match the embedded file's manifest name, or loading throws.
            using (var stream = typeof(AdwareRules).Assembly.GetManifestResourceStream(ResourceName))
            {
                // A missing resource throws rather than returning empty rules, which would report
                // a clean PC.
                if (stream == null) throw new InvalidOperationException("내장 규칙 " + ResourceName + " 을 찾지 못함");
                using (var reader = new StreamReader(stream, new UTF8Encoding(false)))
                {
                    var rules = Json.Deserialize<AdwareRules>(reader.ReadToEnd());
                    if (rules == null) throw new InvalidOperationException("내장 규칙 " + ResourceName + " 이 비어 있음");
                    // Missing lists in the JSON become empty lists, so later code can enumerate
                    // them without null checks.
                    if (rules.DangerNames == null) rules.DangerNames = new List<string>();
                    if (rules.TrustedPublishers == null) rules.TrustedPublishers = new List<string>();
                    if (rules.TrustedHomeHosts == null) rules.TrustedHomeHosts = new List<string>();
                    return rules;
                }
            }
        }

        public List<string> DangerNames { get; set; } = new List<string>();
        public List<string> TrustedPublishers { get; set; } = new List<string>();
        // 도메인과 전체 주소가 함께 들어 있다(전체 주소는 정확히 일치할 때만 믿음).
        public List<string> TrustedHomeHosts { get; set; } = new List<string>();
    }
}
