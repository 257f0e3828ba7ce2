using System;

namespace PCSolver.Core.Parse
{
    /// <summary>
    ///     설치 파일 경로가 네트워크로 잡히는지.
    /// </summary>
    public static class NetworkPath
    {
        /// <summary>
        ///     UNC 경로인지. \\?\ · \\.\ 로 시작하는 경로는 뒤에 UNC\ 가 올 때만 UNC 로 친다.
        /// </summary>
        public static bool IsUnc(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return false;
            string p = path.TrimStart();
            if (p.Length < 2) return false;
            if (p[0] != '\\' && p[0] != '/') return false;
            if (p[1] != '\\' && p[1] != '/') return false;
            if (p.Length >= 4)
            {
                // For \\?\ and \\.\ prefixes, only \\?\UNC\server form is network; for example
                // \\?\C:\x returns false.
                if ((p[2] == '?' || p[2] == '.') && (p[3] == '\\' || p[3] == '/'))
                    return p.Length >= 8 && string.Compare(p, 4, "UNC", 0, 3, StringComparison.OrdinalIgnoreCase) == 0
                           && (p[7] == '\\' || p[7] == '/');
            }
            // Any other path starting with two slashes, including mixed forward and back slashes,
            // counts as UNC.
            return true;
        }

        /// <summary>
        ///     X:\... → "X:\". 드라이브 문자로 시작하지 않으면 null — 드라이브 종류는 호출하는 쪽이 판정한다.
        /// </summary>
        public static string DriveRoot(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return null;
            string p = path.TrimStart();
            // The root is always rebuilt with a backslash, so "d:/x" gives "d:\" with the letter's
            // case kept.
            if (p.Length >= 3 && char.IsLetter(p[0]) && p[1] == ':' && (p[2] == '\\' || p[2] == '/'))
                return p.Substring(0, 2) + "\\";
            return null;
        }
    }
}
