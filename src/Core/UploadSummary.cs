using System.Collections.Generic;

namespace PCSolver.Core
{
    /// <summary>대기함을 보낸 결과.</summary>
    public class UploadSummary
    {
        public int Sent { get; set; }

        /// <summary>보내지 못한 건수 — 대기함에 남았으니 나중에 다시 보냅니다. 서버가 받지 않은 것은 따로 셉니다.</summary>
        public int Failed { get; set; }

        /// <summary>첫 실패의 설명 — 창이 알릴 때 씁니다.</summary>
        public string FirstError { get; set; }

        /// <summary>마지막으로 올린 점검 결과에 서버가 준 답. 올린 점검 결과가 없으면 null.</summary>
        public UploadAnswer LatestScan { get; set; }

        /// <summary>올린 점검 아이디들(올린 차례).</summary>
        public List<string> SentScanIds { get; } = new List<string>();

        /// <summary>이번에 보낼 파일 수.</summary>
        public int Total { get; set; }

        /// <summary>도중에 그만두었으면 true.</summary>
        public bool Cancelled { get; set; }

        /// <summary>그만둘 때 남은 파일 수.</summary>
        public int Remaining { get; set; }

        /// <summary>서버가 받지 않았거나 읽지 못해 따로 치운 건수.</summary>
        public int Rejected { get; set; }
    }
}
