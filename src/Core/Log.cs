/*
 * Appends one-line entries of the form "time | what | result" to a log file and reads back its
 * last lines. All file access runs under one lock, so concurrent writes and reads do not
 * interleave. Writing never throws: any failure silently drops the entry. Before each append the
 * file is rotated once it exceeds the size limit, leaving at most one older file beside it.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;

namespace PCSolver.Core
{
    // 한 줄씩 쌓는 작업 기록 — 1MB 를 넘으면 이전 파일로 넘긴다.
    public static class Log
    {
        /// <summary>
        /// This is 1 MiB. A file is rotated only once it is strictly larger and only before the
        /// next write, so the write that crosses the limit still lands in the current file.
        /// </summary>
        const long MaxBytes = 1048576L;
        const string FileName = "log.txt";
        const string OldFileName = "log.old.txt";
        static readonly object Gate = new object();
        static string _dir;

        public static string Dir
        {
            get { lock (Gate) return CurrentDir; }
            internal set { lock (Gate) _dir = value; }
        }

        static string CurrentDir
        {
            get { return _dir ?? DataDir.Sub("logs"); }
        }

        public static void Write(string what, string result)
        {
            try
            {
                var line = Kst.FormatWithSeconds(Kst.Now()) + " | " + Clean(what) + " | " + Clean(result) + "\r\n";
                lock (Gate)
                {
                    // Only the default location is prepared through DataDir; a directory set
                    // through Dir is just created on the next line.
                    if (_dir == null) DataDir.EnsureData("logs");
                    var dir = CurrentDir;
                    Directory.CreateDirectory(dir);
                    var path = Path.Combine(dir, FileName);
                    Rotate(dir, path);
                    // A new file gets a UTF-8 byte order mark followed by the first line; later
                    // appends write without one, so the mark appears only at the start.
                    if (!File.Exists(path))
                    {
                        using (var fs = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read))
                        {
                            var bom = Encoding.UTF8.GetPreamble();
                            fs.Write(bom, 0, bom.Length);
                            var body = new UTF8Encoding(false).GetBytes(line);
                            fs.Write(body, 0, body.Length);
                        }
                    }
                    else
                    {
                        File.AppendAllText(path, line, new UTF8Encoding(false));
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        public static string Tail(int lines)
        {
            try
            {
                lock (Gate)
                {
                    var path = Path.Combine(CurrentDir, FileName);
                    if (!File.Exists(path)) return "";
                    var all = File.ReadAllLines(path, Encoding.UTF8);
                    // With 10 lines and lines = 3, Skip(7) keeps the last three; a count of zero
                    // or below skips everything and returns empty text.
                    return string.Join("\n", all.Skip(Math.Max(0, all.Length - lines)));
                }
            }
            catch (Exception)
            {
                return "";
            }
        }

        static void Rotate(string dir, string cur)
        {
            if (!File.Exists(cur) || new FileInfo(cur).Length <= MaxBytes) return;
            var old = Path.Combine(dir, OldFileName);
            if (File.Exists(old)) File.Delete(old);
            File.Move(cur, old);
        }

        static string Clean(string s)
        {
            // Line breaks become spaces, so one call always produces exactly one line in the file.
            return Scrub.UserPaths((s ?? "").Replace("\r\n", " ").Replace('\r', ' ').Replace('\n', ' '));
        }
    }
}
