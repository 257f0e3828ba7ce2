/*
 * For each Chromium-family browser in Browsers, lists its profile folders under local app data and
 * parses each profile's Preferences and Secure Preferences into one merged view. From that view it
 * adds the profile's startup, home and search settings and its non-built-in extensions to
 * ctx.Adware. It then reads the browser's ExtensionInstallForcelist from HKLM and adds any forced
 * ID not already recorded as a policy extension for that browser. Folder-listing, file and policy
 * read failures are logged and counted, and after the summary log line any such failure makes Run
 * throw, with the collected entries already stored.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.Win32;
using PCSolver.Core.Parse;

namespace PCSolver.Core.Collect
{
    /// <summary>
    /// 브라우저 설정 — 크롬 · 엣지 · 웨일의 프로필마다 시작 페이지 · 홈 주소 · 검색 주소와
    /// 설치된 확장, 그리고 확장 설치를 강제하는 정책 목록(ExtensionInstallForcelist).
    ///
    /// ★ 여기서 다루는 것은 **자기 계정 설정**이다 (Preferences · Secure Preferences).
    ///   다른 계정의 파일은 읽지 않으며, 아무 값도 바꾸지 않는다.
    /// </summary>
    public sealed class BrowserStep : ICollectStep
    {
        /// <summary>
        /// One browser: Display labels log lines and fills the Browser field of results,
        /// DataRelative is joined to LocalApplicationData, and PolicyKey is opened under HKLM in
        /// ReadForcelist.
        /// </summary>
        internal sealed class BrowserDef
        {
            public string   Display;
            public string   DataRelative;   // LOCALAPPDATA 아래
            public string   PolicyKey;      // LocalMachine 아래
        }

        /// <summary>
        /// The array order sets the order in which browsers are scanned and summarised in the log.
        /// </summary>
        internal static readonly BrowserDef[] Browsers = {
            new BrowserDef { Display = "크롬", DataRelative = @"Google\Chrome\User Data",     PolicyKey = @"SOFTWARE\Policies\Google\Chrome" },
            new BrowserDef { Display = "엣지", DataRelative = @"Microsoft\Edge\User Data",     PolicyKey = @"SOFTWARE\Policies\Microsoft\Edge" },
            new BrowserDef { Display = "웨일", DataRelative = @"Naver\Naver Whale\User Data",  PolicyKey = @"SOFTWARE\Policies\Naver\Whale" },
        };

        public string Name { get { return "브라우저 설정"; } }

        public void Run(ScanContext ctx)
        {
            SessionUser.Check(ctx.Result, "점검 - 브라우저 설정");

            string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            int profiles = 0, skipped = 0, browsersPresent = 0;
            // 브라우저별 요약 (로그에 붙인다)
            var whatFound = new List<string>();

            foreach (var def in Browsers)
            {
                ctx.Cancel.ThrowIfCancellationRequested();
                // Per-browser counts of profiles, profile extensions and policy-only additions,
                // used only for the whatFound summary.
                int bp = 0, be = 0, bpol = 0;

                string dataDir = Path.Combine(localAppData, def.DataRelative);
                // A missing data folder skips only the profile part; the policy list below is
                // still read for this browser.
                if (Directory.Exists(dataDir))
                {
                    browsersPresent++;
                    List<string> profileDirs;
                    try
                    {
                        // Only Default and "Profile N" folders are kept, sorted case-insensitively
                        // so results come in a stable order.
                        profileDirs = Directory.GetDirectories(dataDir)
                            .Where(d => IsProfileFolder(Path.GetFileName(d)))
                            .OrderBy(d => Path.GetFileName(d), StringComparer.OrdinalIgnoreCase)
                            .ToList();
                    }
                    catch (Exception ex)
                    {
                        // This continue also skips the policy list of this browser, so a listing
                        // failure leaves it with no policy entries.
                        skipped++;
                        Log.Write("점검 - 브라우저 설정", def.Display + " 프로필 폴더 목록 읽기 실패: " + ex.GetType().Name);
                        continue;
                    }

                    foreach (var prDir in profileDirs)
                    {
                        ctx.Cancel.ThrowIfCancellationRequested();
                        string name = Path.GetFileName(prDir);
                        ChromiumPrefs merged;
                        int fileFail;
                        // any is true when at least one of the two files exists; parse failures
                        // are added to skipped even if the profile is still recorded from the
                        // other file.
                        bool any = ReadProfile(prDir, def.Display, out merged, out fileFail);
                        skipped += fileFail;
                        if (!any || merged == null) continue;

                        profiles++; bp++;
                        ctx.Adware.Homes.Add(new BrowserHome
                        {
                            Browser     = def.Display, Profile = name,
                            StartupUrls = merged.ActiveStartupUrls,
                            HomePage    = merged.ActiveHomePage,
                            SearchUrl   = merged.SearchUrl
                        });

                        foreach (var x in merged.Extensions)
                        {
                            // Built-in extensions are left out, so the counts reflect only
                            // extensions that were added to the browser.
                            if (x.IsBuiltIn) continue;
                            ctx.Adware.Extensions.Add(new BrowserExtension
                            {
                                Browser = def.Display, Profile = name, Id = x.Id,
                                Name = x.Name, FromPolicy = x.IsPolicy, FromStore = x.FromWebstore,
                                Disabled = x.Disabled, Location = x.Location
                            });
                            be++;
                        }
                    }
                }

                try
                {
                    foreach (var f in ReadForcelist(def.PolicyKey))
                    {
                        // A forced ID already added from some profile of this browser as a policy
                        // install, compared case-insensitively, is not added again as a
                        // profile-less entry.
                        if (ctx.Adware.Extensions.Any(x => x.Browser == def.Display
                                                        && x.FromPolicy
                                                        && string.Equals(x.Id, f.Id, StringComparison.OrdinalIgnoreCase)))
                            continue;
                        // Profile null marks an entry known only from the registry; there is no
                        // name, and Location is 0.
                        ctx.Adware.Extensions.Add(new BrowserExtension
                        {
                            Browser = def.Display, Profile = null, Id = f.Id,
                            Name = null, FromPolicy = true,
                            FromStore = ExtensionPolicy.IsStoreUpdateUrl(f.UpdateUrl),
                            Location = 0
                        });
                        bpol++;
                    }
                }
                catch (OperationCanceledException) when (ctx.Cancel.IsCancellationRequested) { throw; }
                catch (Exception ex) { skipped++; Log.Write("점검 - 브라우저 설정", def.Display + " 정책 목록 읽기 실패: " + ex.GetType().Name); }

                // A browser appears in the summary only if it yielded a profile or a policy-only
                // entry.
                if (bp > 0 || bpol > 0) whatFound.Add(def.Display + " 프로필 " + bp + "·확장 " + be + (bpol > 0 ? "·정책 목록에서 " + bpol : ""));
            }

            var h = ctx.Adware.Homes;
            Log.Write("점검 - 브라우저 설정",
                "브라우저 " + browsersPresent + "종, 프로필 " + profiles + "곳"
                + (whatFound.Count > 0 ? " (" + string.Join(", ", whatFound) + ")" : "")
                + ", 확장 " + ctx.Adware.Extensions.Count + "개 (정책 설치 " + ctx.Adware.Extensions.Count(x => x.FromPolicy)
                + ", 꺼짐 " + ctx.Adware.Extensions.Count(x => x.Disabled)
                + "), 시작 페이지 지정 " + h.Count(x => x.StartupUrls.Count > 0)
                + "곳, 홈 주소 " + h.Count(x => x.HomePage != null)
                + "곳, 검색 주소 " + h.Count(x => x.SearchUrl != null) + "곳"
                + (skipped > 0 ? ", 읽다 실패 " + skipped : ""));

            // The throw comes after logging and after ctx.Adware is filled, so partial results are
            // kept while the step still reports that some reads failed.
            if (skipped > 0)
                throw new InvalidOperationException("브라우저 설정 " + skipped + "곳을 읽지 못함");
        }

        /// <summary>프로필 폴더 — Default 또는 Profile N. 나머지(Guest Profile · System Profile · Crashpad…)는 계정이 아니다.</summary>
        internal static bool IsProfileFolder(string name)
        {
            // For example "Default" and "Profile 3" pass, while "Guest Profile", "System Profile"
            // and "Crashpad" do not.
            if (string.IsNullOrEmpty(name)) return false;
            return string.Equals(name, "Default", StringComparison.OrdinalIgnoreCase)
                || name.StartsWith("Profile ", StringComparison.OrdinalIgnoreCase);
        }

        // ---------------------------------------------------------------
        // 파일

        private static bool ReadProfile(string dir, string browser,
                                         out ChromiumPrefs merged, out int fileFailed)
        {
            fileFailed = 0;
            bool any = false;
            ChromiumPrefs pref = null, secure = null;

            // Both files are tried; the merge below combines whatever was parsed from each.
            foreach (string file in new[] { "Preferences", "Secure Preferences" })
            {
                string path = Path.Combine(dir, file);
                if (!File.Exists(path)) continue;
                any = true;
                try
                {
                    // Reads with sharing so a running browser's open file can still be read.
                    var parsed = ChromiumPrefsParser.Parse(ReadAllShared(path));
                    if (file == "Preferences") pref = parsed; else secure = parsed;
                }
                catch (Exception ex)
                {
                    fileFailed++;
                    Log.Write("점검 - 브라우저 설정", browser + " " + file + " 읽기 실패: " + ex.GetType().Name);
                }
            }

            // A missing or unparseable file reaches Merge as null.
            merged = ChromiumPrefsParser.Merge(pref, secure);
            return any;
        }

        /// <summary>
        /// The reader assumes UTF-8 without a byte order mark but detects one if present;
        /// FileShare.Delete also lets the browser replace or remove the file while it is open.
        /// </summary>
        private static string ReadAllShared(string path)
        {
            // 브라우저가 쓰는 중일 수 있다 — FileShare.ReadWrite 로 연다.
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read,
                                            FileShare.ReadWrite | FileShare.Delete))
            using (var sr = new StreamReader(fs, new UTF8Encoding(false), true))
                return sr.ReadToEnd();
        }

        // ---------------------------------------------------------------
        // 정책

        private static List<ForcedExtension> ReadForcelist(string policyKey)
        {
            var list = new List<ForcedExtension>();
            // seenIds removes IDs repeated across the two views or value names, keeping the first
            // found, which is the 64-bit view when both exist.
            var seenIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // On a 64-bit OS both registry views are read so a policy under the 32-bit view is
            // seen too; on a 32-bit OS only Registry64 is used.
            foreach (var view in Environment.Is64BitOperatingSystem
                ? new[] { RegistryView.Registry64, RegistryView.Registry32 }
                : new[] { RegistryView.Registry64 })
            using (var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
            using (var k = root.OpenSubKey(policyKey + @"\ExtensionInstallForcelist", false))
            {
                if (k == null) continue;
                foreach (string name in k.GetValueNames())
                {
                    // A value that is not a string becomes null before parsing; entries that
                    // ParseEntry returns as null are dropped.
                    var f = ExtensionPolicy.ParseEntry(k.GetValue(name) as string);
                    if (f != null && seenIds.Add(f.Id)) list.Add(f);
                }
            }
            return list;
        }
    }
}
