using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace PCSolver.Core
{
    /// <summary>
    /// 서버에 올리기를 기다리는 점검 결과 — 고친 결과(FixReportStore)와 같은 대기함 폴더에 남긴다.
    /// </summary>
    public static class PendingStore
    {
        private const string SubFolder = "pending";

        /// <summary>점검 결과 하나를 대기함 폴더에 새 파일로 남기고 그 위치를 돌려준다</summary>
        public static string Save(ScanResult r)
        {
            if (r == null) throw new ArgumentNullException("r");
            // 고친 결과와 같은 길 — 같은 초면 -2, -3 … 을 붙이고, .tmp 에 다 쓴 뒤 옮긴다.
            return FixReportStore.SaveNew(Kst.FileStamp(r.AtKst), r);
        }

        /// <summary>대기함에 남은 점검 결과 파일들(고친 결과 파일은 빼고, 이름 순)</summary>
        public static List<string> List()
        {
            string dir = DataDir.EnsureData(SubFolder);
            return Uploader.ListQueue(dir).Where(f => !f.IsFix).Select(f => f.Path).ToList();
        }

        /// <summary>
        /// Save 가 남긴 그 파일을 새 내용으로 다시 쓴다. 파일이 이미 대기함을 떠났으면(올렸거나 치움)
        /// 새로 만들지 않고 false.
        /// </summary>
        public static bool Overwrite(string path, ScanResult r)
        {
            if (r == null) throw new ArgumentNullException("r");
            if (!File.Exists(path)) return false;
            string tmp = path + ".tmp";
            Json.WriteFile(tmp, r, false);
            try
            {
                // Replace 는 대상이 없으면 실패한다 — 그사이 올라가 옮겨진 파일을 되살리지 않는다.
                File.Replace(tmp, path, null);
                return true;
            }
            catch (FileNotFoundException)
            {
                File.Delete(tmp);
                return false;
            }
        }
    }
}
