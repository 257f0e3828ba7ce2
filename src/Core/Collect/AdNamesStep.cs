using System;
using System.Linq;

namespace PCSolver.Core.Collect
{
    /// <summary>
    /// 광고 목록 받기 — 프로그램의 서버에서 광고 프로그램 이름 목록을 받아 판정에 보탠다.
    /// 받지 못하면 내장 목록만으로 판정한다(단계는 실패로 남는다).
    /// </summary>
    public sealed class AdNamesStep : ICollectStep
    {
        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(15);
        private readonly string _serverUrl;

        public AdNamesStep(string serverUrl) { _serverUrl = serverUrl; }

        public string Name => "광고 목록 받기";

        public void Run(ScanContext ctx)
        {
            var answer = new HttpTransport(_serverUrl).PostJson("/api/ad-names", "{}", null, Timeout);
            if (answer.Status != 200)
                throw new InvalidOperationException("광고 목록을 받지 못함: " + (answer.Error ?? "응답 " + answer.Status));
            // Names that are too short or belong to security programs never reach the judge.
            ctx.Adware.ExtraDangerNames = AdNamesList.Parse(answer.Body).Where(AdNamesList.IsAcceptable).ToList();
            Log.Write("점검 - " + Name, "서버 목록 이름 " + ctx.Adware.ExtraDangerNames.Count + "개");
        }
    }
}
