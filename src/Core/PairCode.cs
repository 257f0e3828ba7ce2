using System;
using System.Text;

namespace PCSolver.Core
{
    /// <summary>
    /// 휴대폰에 나온 6자리 연결 번호.
    /// </summary>
    public static class PairCode
    {
        public const int Length = 6;

        /// <summary>
        /// 공백·하이픈을 버린 다음 6자리 숫자면 그 번호를 돌려준다, 아니면 null.
        /// </summary>
        public static string Normalize(string raw)
        {
            if (string.IsNullOrEmpty(raw)) return null;
            var sb = new StringBuilder(Length);
            foreach (char c in raw)
            {
                if (IsSeparator(c)) continue;
                if (c < '0' || c > '9') return null;
                // Any seventh digit rejects the whole input rather than cutting it off, so
                // "1234567" returns null.
                if (sb.Length >= Length) return null;
                sb.Append(c);
            }
            return sb.Length == Length ? sb.ToString() : null;
        }

        /// <summary>
        /// 적은 글이 번호로 쓸 수 있는지 — 맞으면 <paramref name="code"/> 에 간추린 번호가, 아니면 손님이 보는 한 줄 <paramref name="error"/> 가 담긴다.
        /// </summary>
        public static bool TryNormalize(string raw, out string code, out string error)
        {
            code = Normalize(raw);
            // Same wording as UploadTexts.BadCode; keep the two in step.
            error = (code == null) ? "휴대폰에 나온 6자리 숫자를 넣어 주세요" : null;
            return code != null;
        }

        /// <summary>
        /// 번호 칸에 칠 수 있는 글자인지(숫자·공백·하이픈)
        /// </summary>
        public static bool IsAllowedTyping(char c)
            => (c >= '0' && c <= '9') || c == ' ' || c == '-';

        // 공백·하이픈·유니코드 대시(U+2010~U+2015)·빼기 기호(U+2212)
        private static bool IsSeparator(char c)
            => char.IsWhiteSpace(c) || c == '-' || (c >= '\u2010' && c <= '\u2015') || c == '\u2212';
    }
}
