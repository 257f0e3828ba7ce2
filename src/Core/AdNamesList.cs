using System.Collections.Generic;
using System.Linq;

namespace PCSolver.Core
{
    /// <summary>
    /// 서버가 내려 주는 광고 프로그램 이름 목록({"names":[…]}) 읽기와 거르기.
    /// </summary>
    public static class AdNamesList
    {
        // 공백을 뺀 글자 수가 이보다 짧으면 다른 이름 여기저기에 걸리므로 받지 않는다.
        private const int MinLength = 3;

        /// <summary>목록을 읽는다 — 빈 이름은 빼고 앞뒤 공백을 다듬는다. 글이 JSON 이 아니면 예외.</summary>
        public static List<string> Parse(string json)
        {
            var list = string.IsNullOrWhiteSpace(json) ? null : Json.Deserialize<NameList>(json);
            return (list?.Names ?? new List<string>())
                .Where(n => !string.IsNullOrWhiteSpace(n)).Select(n => n.Trim()).ToList();
        }

        /// <summary>광고 이름으로 써도 되는지 — 너무 짧거나 보안 프로그램 이름이 든 것은 안 된다.</summary>
        public static bool IsAcceptable(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return false;
            if (name.Count(c => !char.IsWhiteSpace(c)) < MinLength) return false;
            return SecurityModules.IsProtected(name) == null;
        }

        private sealed class NameList
        {
            public List<string> Names { get; set; }
        }
    }
}
