/*
 * Builds the installed-program list from the registry Uninstall keys, one Source per hive and
 * view, each read by Read and appended to ctx.Adware.Programs. Run fixes the order of the sources,
 * counts what each source added, and keeps failures per source, so one unreadable place does not
 * lose the others. Read skips single entries it cannot open, or that lack a usable name or are
 * hidden components, and reports the hidden and unreadable counts back through ref counters shared
 * across all sources. Entries are only appended: the same program found in two places appears
 * twice.
 */
using System;
using System.Collections.Generic;
using Microsoft.Win32;

namespace PCSolver.Core.Collect
{
    public sealed partial class ProgramStep
    {
        /// <summary>
        /// 제거 목록 세 곳(모든 사용자 64비트 · 32비트, 이 사용자)을 읽어 ctx.Adware.Programs 에 더한다.
        /// 윈도우의 "앱 목록" 처럼 이름이 없거나 숨긴 구성 요소(SystemComponent=1)는 뺀다.
        /// </summary>
        public void Run(ScanContext ctx)
        {
            // KeyPathPrefix is only a label. Each program's RegistryKey becomes prefix plus subkey
            // name, so the prefix must name the place the View really reads, which is why the
            // 32-bit source names WOW6432Node.
            var sources = new List<Source>
            {
                new Source { Label = "모든 사용자", Hive = RegistryHive.LocalMachine, View = RegistryView.Registry64, KeyPathPrefix = @"HKLM\" + UninstallKey + @"\" },
            };
            // On 32-bit Windows there is only one view, and reading it twice would list every
            // program twice.
            if (Environment.Is64BitOperatingSystem)
                sources.Add(new Source { Label = "모든 사용자(32비트)", Hive = RegistryHive.LocalMachine, View = RegistryView.Registry32,
                    KeyPathPrefix = @"HKLM\Software\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall\" });
            // The current user's list is read in the default view.
            sources.Add(new Source { Label = "이 사용자", Hive = RegistryHive.CurrentUser, View = RegistryView.Default, KeyPathPrefix = @"HKCU\" + UninstallKey + @"\" });

            var counts = new List<string>();
            int failed = 0, unreadable = 0, hidden = 0;
            foreach (var s in sources)
            {
                ctx.Cancel.ThrowIfCancellationRequested();
                // The per-source count is the growth of the shared list: 120 before and 150 after
                // logs "이 사용자 30". A source that throws partway still shows the entries it added
                // first.
                int before = ctx.Adware.Programs.Count;
                // unreadable and hidden add up over every source.
                try { Read(s, ctx, ref unreadable, ref hidden); }
                catch (Exception ex) when (!(ex is OperationCanceledException))
                {
                    failed++;
                    // Only the exception type name is logged.
                    Log.Write("점검 - 설치된 프로그램", s.Label + " 목록을 읽지 못함: " + ex.GetType().Name);
                }
                counts.Add(s.Label + " " + (ctx.Adware.Programs.Count - before));
            }

            Log.Write("점검 - 설치된 프로그램", "프로그램 " + ctx.Adware.Programs.Count + "개 (" + string.Join(", ", counts) + ")"
                + ", 숨긴 구성 요소 " + hidden + "개 뺌" + (unreadable > 0 ? ", 못 읽은 항목 " + unreadable + "개" : ""));

            // 한 곳이라도 못 읽었으면 목록이 잘린 것이다 — 읽은 만큼은 남기고 단계는 실패로 둔다.
            if (failed > 0)
                throw new InvalidOperationException("설치된 프로그램 목록 " + failed + "곳을 읽지 못함");
        }

        private static void Read(Source s, ScanContext ctx, ref int unreadable, ref int hidden)
        {
            using (var root = RegistryKey.OpenBaseKey(s.Hive, s.View))
            using (var list = root.OpenSubKey(UninstallKey, false))
            {
                // No Uninstall key at all (common for the user's own list) is an empty list.
                if (list == null) return;
                // Each subkey has its own try, so one unreadable entry is counted and the rest of
                // the list is still read.
                foreach (var sub in list.GetSubKeyNames())
                {
                    try
                    {
                        using (var k = list.OpenSubKey(sub, false))
                        {
                            if (k == null) continue;
                            string name = Text(k.GetValue("DisplayName"));
                            // Entries without a name are dropped without being counted as hidden
                            // or unreadable.
                            if (name == null) continue;
                            // hidden counts only entries that have a name.
                            if (ToInt(k.GetValue("SystemComponent")) == 1) { hidden++; continue; }
                            ctx.Adware.Programs.Add(new InstalledProgram
                            {
                                Name = name,
                                Publisher = Text(k.GetValue("Publisher")),
                                InstallDate = Text(k.GetValue("InstallDate")),
                                Version = Text(k.GetValue("DisplayVersion")),
                                UninstallString = Text(k.GetValue("UninstallString")),
                                QuietUninstallString = Text(k.GetValue("QuietUninstallString")),
                                RegistryKey = s.KeyPathPrefix + sub,
                            });
                        }
                    }
                    catch (Exception ex) when (ex is System.Security.SecurityException || ex is UnauthorizedAccessException || ex is System.IO.IOException)
                    {
                        // Only these three exception types are absorbed here; any other one
                        // reaches Run and marks the whole source as failed.
                        unreadable++;
                    }
                }
            }
        }
    }
}
