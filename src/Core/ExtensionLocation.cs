namespace PCSolver.Core
{
    /// <summary>
    /// 크로미움 계열 브라우저가 확장 기능마다 적어 두는 설치 자리(location) 번호.
    /// <see cref="BrowserExtension.Location"/> 과 견주므로 열거형이 아니라 int 상수다.
    /// </summary>
    public static class ExtensionLocation
    {
        /// <summary>COMPONENT(5) — 브라우저가 스스로 깔아 둔 것.</summary>
        public const int Component = 5;
        /// <summary>EXTERNAL_COMPONENT(10) — 브라우저에 딸려 오는 테마·구성 요소.</summary>
        public const int ExternalComponent = 10;
        /// <summary>EXTERNAL_REGISTRY(3) — 다른 프로그램이 레지스트리에 crx 파일을 적어 깐 것.</summary>
        public const int ExternalRegistry = 3;
        /// <summary>EXTERNAL_PREF_DOWNLOAD(6) — 다른 프로그램이 레지스트리·설정 파일에 적어 스토어 주소로 받게 한 것.</summary>
        public const int ExternalPrefDownload = 6;
        /// <summary>EXTERNAL_PREF(2) — 다른 프로그램이 브라우저 폴더에 설정 파일을 두어 깐 것.</summary>
        public const int ExternalPref = 2;
    }
}
