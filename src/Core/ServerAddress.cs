using System;

namespace PCSolver.Core
{
    /// <summary>
    /// 점검 결과를 올리고 답을 받는 서버의 주소. --server 로는 이 PC 안의 서버 주소만 받는다.
    /// </summary>
    public static class ServerAddress
    {
        public const string Default = "https://pc.service.example";

        public static string Resolve(string argOrNull)
        {
            if (string.IsNullOrEmpty(argOrNull)) return Default;
            string value = argOrNull.Trim();
            Uri uri;
            if ((value.StartsWith("http://127.0.0.1:", StringComparison.OrdinalIgnoreCase)
                    || value.StartsWith("http://localhost:", StringComparison.OrdinalIgnoreCase))
                && Uri.TryCreate(value, UriKind.Absolute, out uri)
                && uri.Scheme == Uri.UriSchemeHttp
                && uri.UserInfo.Length == 0)
            {
                if (string.Equals(uri.Host, "127.0.0.1", StringComparison.Ordinal)
                    || string.Equals(uri.Host, "localhost", StringComparison.OrdinalIgnoreCase))
                    return uri.GetLeftPart(UriPartial.Authority);
            }
            // Logs only on rejection. A null or empty argument returns Default silently.
            Log.Write("서버 주소", "--server 값을 받지 않았습니다 (이 PC 안의 서버 주소만 받습니다). 기본 서버를 씁니다");
            return Default;
        }
    }
}
