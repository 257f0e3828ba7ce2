using System.Text.RegularExpressions;

namespace PCSolver.Core
{
    /// <summary>
    /// 올리는 글에서 사용자 폴더 이름을 가린다.
    /// </summary>
    public static class Scrub
    {
        public const string UserPlaceholder = "<사용자>";

        /// <summary>
        /// The lookbehind stops a match inside a UNC or doubled path. Group 1 keeps the slashes
        /// around Users, and the name runs up to the next slash, line break or quote, so paths
        /// inside JSON strings stay well-formed. Users is matched in any case.
        /// </summary>
        private static readonly Regex UserPath = new Regex(
            @"(?i)(?<![\\/])([\\/]+Users[\\/]+)[^\\/\r\n""]+",
            RegexOptions.Compiled);

        /// <summary>
        /// "C:\Users\이름\…" 의 사용자 폴더 이름만 <see cref="UserPlaceholder"/> 로 바꾼다.
        /// </summary>
        public static string UserPaths(string s)
        {
            if (s == null) return null;
            // Only the first folder under Users is replaced. The rest of the path is kept.
            return UserPath.Replace(s, "$1" + UserPlaceholder);
        }
    }
}
