using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace PCSolver.Core
{
    /// <summary>
    /// hosts 파일의 글 쪽 — 줄 읽기, 줄 끄기(주석), 해시. 파일 읽기·쓰기는 NetTamperOps 가 한다.
    /// Lines are worked on as bytes split at '\n', so every byte of a line that is not turned off
    /// stays as it was, whatever the file's encoding.
    /// </summary>
    public static class HostsFile
    {
        public sealed class Entry
        {
            public string Address { get; set; }
            public List<string> Names { get; set; }
            /// <summary>The whole line as written, without its line ending.</summary>
            public string Line { get; set; }
        }

        private static readonly byte[] Bom = { 0xEF, 0xBB, 0xBF };
        private static readonly byte[] CommentMark = Encoding.ASCII.GetBytes("# ");

        /// <summary>주소 줄만 — 빈 줄·주석 줄·이름 없는 줄은 뺀다.</summary>
        public static List<Entry> Parse(byte[] hosts)
        {
            var list = new List<Entry>();
            if (hosts == null) return list;
            foreach (var line in Lines(hosts).Select(TextOf))
            {
                int hash = line.IndexOf('#');
                var parts = (hash >= 0 ? line.Substring(0, hash) : line)
                    .Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length < 2) continue;
                list.Add(new Entry { Address = parts[0], Names = parts.Skip(1).ToList(), Line = line });
            }
            return list;
        }

        /// <summary>
        /// Puts "# " before each line whose text equals one of <paramref name="lines"/> (ignoring
        /// surrounding blanks); changed counts the lines turned off. Already commented lines are
        /// left alone.
        /// </summary>
        public static byte[] CommentOut(byte[] orig, IList<string> lines, out int changed)
        {
            changed = 0;
            if (orig == null) return null;
            var wanted = new HashSet<string>((lines ?? new List<string>()).Select(l => l.Trim()), StringComparer.Ordinal);
            var output = new List<byte>(orig.Length + 16);
            foreach (var seg in Lines(orig))
            {
                string text = TextOf(seg).Trim();
                if (text.Length > 0 && !text.StartsWith("#", StringComparison.Ordinal) && wanted.Contains(text))
                {
                    // After a BOM the mark goes behind it, so the file keeps its encoding mark.
                    int at = seg.Offset == 0 && StartsWithBom(orig) ? Bom.Length : 0;
                    output.AddRange(seg.Take(at));
                    output.AddRange(CommentMark);
                    output.AddRange(seg.Skip(at));
                    changed++;
                }
                else output.AddRange(seg);
            }
            return output.ToArray();
        }

        /// <summary>SHA-256, 64 lower-case hex digits.</summary>
        public static string Hash(byte[] content)
        {
            using (var sha = SHA256.Create())
                return string.Concat(sha.ComputeHash(content ?? new byte[0]).Select(b => b.ToString("x2")));
        }

        public static byte[] Encode(string text)
        {
            return new UTF8Encoding(false).GetBytes(text ?? "");
        }

        /// <summary>UTF-8, with a leading byte-order mark dropped.</summary>
        public static string Decode(byte[] bytes)
        {
            if (bytes == null) return null;
            int skip = StartsWithBom(bytes) ? Bom.Length : 0;
            return new UTF8Encoding(false).GetString(bytes, skip, bytes.Length - skip);
        }

        private static bool StartsWithBom(byte[] b)
        {
            return b.Length >= 3 && b[0] == Bom[0] && b[1] == Bom[1] && b[2] == Bom[2];
        }

        // 줄마다 끝의 '\n' 까지 포함한 조각.
        private static IEnumerable<ArraySegment<byte>> Lines(byte[] b)
        {
            int start = 0;
            for (int i = 0; i < b.Length; i++)
            {
                if (b[i] != (byte)'\n') continue;
                yield return new ArraySegment<byte>(b, start, i + 1 - start);
                start = i + 1;
            }
            if (start < b.Length) yield return new ArraySegment<byte>(b, start, b.Length - start);
        }

        private static string TextOf(ArraySegment<byte> seg)
        {
            int skip = seg.Offset == 0 && StartsWithBom(seg.Array) ? Bom.Length : 0;
            return new UTF8Encoding(false).GetString(seg.Array, seg.Offset + skip, seg.Count - skip).TrimEnd('\r', '\n');
        }
    }
}
