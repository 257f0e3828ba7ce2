using System;
using System.Collections.Generic;
using System.Threading;

namespace PCSolver.Core
{
    /// <summary>
    /// 수집 → 판정 → 결과. UI 와 분리된 엔진이라 IProgress 와 CancellationToken 을 받는다.
    /// 한 단계가 실패해도 멈추지 않고 살피지 못한 항목으로 결과에 담는다.
    /// </summary>
    public static class Scan
    {
        /// <summary>
        /// 판정 단계 하나 — (이름, 판정 함수). 이름은 오류 기록의 라벨로 쓴다.
        /// </summary>
        internal sealed class JudgeStep
        {
            /// <summary>오류 기록의 라벨.</summary>
            public string Name { get; }
            /// <summary>판정 함수.</summary>
            public Func<ScanContext, List<Finding>> Judge { get; }
            public JudgeStep(string name, Func<ScanContext, List<Finding>> judge) { Name = name; Judge = judge; }
        }

        /// <summary>
        /// 이름을 알 수 없는 단계를 가리킬 때 쓰는 말.
        /// </summary>
        private const string UnknownStepName = "일부 항목";

        /// <summary>
        /// 실행 — 수집 단계를 차례로 돌린 뒤 기본 판정기로 판정한다.
        /// 취소되면 판정 없이 그때까지의 결과를 돌려준다.
        /// </summary>
        public static ScanResult Run(IReadOnlyList<ICollectStep> steps, IProgress<(int done, int total, string name)>? progress,
            CancellationToken ct, bool isAdmin = false)
        {
            return RunWith(steps, progress, ct, isAdmin, DefaultJudges());
        }

        /// <summary>
        /// 판정기 묶음을 바꿔 끼울 수 있는 실행 본체. 운영에서는 &lt;see cref="DefaultJudges"/> 를 쓴다.
        /// </summary>
        internal static ScanResult RunWith(IReadOnlyList<ICollectStep> steps, IProgress<(int done, int total, string name)>? progress,
            CancellationToken ct, bool isAdmin, IReadOnlyList<JudgeStep> judges)
        {
            if (steps == null) throw new ArgumentNullException(nameof(steps));
            var result = new ScanResult
            {
                ScanId = Guid.NewGuid().ToString(),
                AtKst = Kst.Now(),
                IsAdmin = isAdmin,
                AppVersion = AppInfo.Version,
            };
            var ctx = new ScanContext { Result = result, Cancel = ct };

            // 단계 수는 처음에 한 번만 센다 — 진행 알림의 전체 수가 흔들리지 않게
            int total = steps.Count;
            // The list is indexed by position, so an empty slot still counts toward the total and
            // gets its own progress report.
            for (int i = 0; i < total; i++)
            {
                if (ct.IsCancellationRequested) break;
                var step = steps[i];
                // 단계 이름은 한 번만 읽어 진행 알림과 오류 기록에 함께 쓴다
                string? stepName = step == null ? null : SafeName(step);
                SafeReport(progress, i, total, stepName);     // step==null 이어도 i/N 은 보낸다
                try
                {
                    if (step == null) Log.Write("점검", $"단계 목록 {i + 1}번째가 비어 있어 건너뜀");
                    else step.Run(ctx);
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
                // 한 콜렉터가 실패해도 이어 돌리고, 무엇을 살피지 못했는지 이름으로 적는다
                catch (Exception ex)
                {
                    Log.Write("점검 - " + (stepName ?? "이름 모르는 단계"), "살피지 못함: " + ex);
                    // A step with no usable name is still reported, and because a null name is not
                    // in the coverage table, every category is marked unread.
                    result.CollectorErrors.Add(NotLooked(stepName ?? UnknownStepName));
                    // 이 단계가 증거를 대는 카테고리를 읽지 못함으로 표시
                    ScanCoverage.MarkUnread(result, stepName);
                }
            }

            // Stops before judging, because judges running on half-collected data would report "no
            // problem" for things never checked.
            if (ct.IsCancellationRequested) return result;       // 빈 판정으로 "문제 없음"(오판)을 내지 않는다

            // done == total with a null name tells the receiver that collection is finished and
            // judging has begun.
            SafeReport(progress, total, total, null);
            // 판정
            JudgeAll(ctx, judges);
            return result;
        }

        /// <summary>
        /// 단계 이름을 읽는다. 비어 있거나 읽다가 던지면 null.
        /// </summary>
        private static string SafeName(ICollectStep step)
        {
            try { var n = step.Name; return string.IsNullOrWhiteSpace(n) ? null : n; }
            catch (Exception ex) { Log.Write("점검", $"단계 이름을 읽지 못함: {ex}"); return null; }
        }

        /// <summary>
        /// 진행 알림 1건. 받는 쪽이 던져도 기록만 하고 넘어간다.
        /// </summary>
        private static void SafeReport(IProgress<(int done, int total, string name)>? progress, int done, int total, string? name)
        {
            if (progress == null) return;
            // The name may be null; the receiver has to cope with a step that has no name.
            try { progress.Report((done, total, name!)); }
            catch (Exception ex) { Log.Write("점검", $"진행 알림을 받는 쪽이 던짐: {ex}"); }
        }

        /// <summary>
        /// 판정기를 하나씩 돌린다 — 한 판정기가 실패해도 나머지는 이어 간다.
        /// </summary>
        private static void JudgeAll(ScanContext ctx, IReadOnlyList<JudgeStep> judges)
        {
            foreach (var j in judges) AddJudged(ctx, j);
        }

        /// <summary>
        /// 판정기 하나를 돌려 결과를 &lt;see cref="ScanResult.Findings"/> 에 더한다. 던지면
        /// "하지 못했습니다" 를 &lt;see cref="ScanResult.CollectorErrors"/> 에 적고 그 카테고리를 읽지 못함으로 표시한다.
        /// </summary>
        private static void AddJudged(ScanContext ctx, JudgeStep j)
        {
            try
            {
                var list = j.Judge(ctx);
                // A judge returning null adds nothing and is not counted as a failure.
                if (list != null) ctx.Result.Findings.AddRange(list);
            }
            catch (Exception ex)
            {
                Log.Write("점검 - " + j.Name, "판정하지 못함: " + ex);
                // A judge name is used as its coverage key, so it must match an entry in the
                // ScanCoverage table to mark only its own category.
                ctx.Result.CollectorErrors.Add(j.Name + Josa(j.Name, "을", "를") + " 하지 못했습니다");
                ScanCoverage.MarkUnread(ctx.Result, j.Name);
            }
        }

        /// <summary>
        /// 광고 판정 규칙 — 내장 자원에서 처음 쓸 때 한 번만 읽는다.
        /// </summary>
        private static readonly Lazy<AdwareRules> AdwareRulesOnce = new(AdwareRules.LoadEmbedded);

        /// <summary>
        /// A new array on each call, so callers never share or change one list of judges.
        /// </summary>
        private static IReadOnlyList<JudgeStep> DefaultJudges() => new[]
        {
            new JudgeStep("광고·악성코드 판정", c => AdwareJudge.Judge(c.Adware, AdwareRulesOnce.Value)),
            new JudgeStep("인터넷 설정 변조 판정", c => TamperJudge.Judge(c.Tamper)),
            new JudgeStep("프린터 판정", c => PrinterJudge.Judge(c.Printer)),
            new JudgeStep("PC 상태 판정", c => HealthJudge.Judge(c.Health)),
            new JudgeStep("백업 판정", c => BackupJudge.Judge(c.Backup, DateTime.UtcNow)),
            new JudgeStep("저장공간 판정", c => SpaceJudge.Judge(c.Space, c.Health.Drives)),
            new JudgeStep("외부 연결 판정", c => ConnectionJudge.Judge(c.Connections)),
        };

        /// <summary>"…을(를) 살피지 못했습니다" 문장.</summary>
        private static string NotLooked(string name) => name + Josa(name, "을", "를") + " 살피지 못했습니다";

        /// <summary>
        /// 낱말 끝 받침에 맞는 조사를 고른다. 끝 글자가 완성형 한글이 아니면 "을(를)" 처럼 둘 다 쓴다.
        /// </summary>
        private static string Josa(string word, string withBatchim, string without)
        {
            if (string.IsNullOrEmpty(word)) return withBatchim + "(" + without + ")";
            char last = word[word.Length - 1];
            if (last < '\uAC00' || last > '\uD7A3') return withBatchim + "(" + without + ")";   // 완성형 한글 범위 밖이면 결정하지 않는다
            // Hangul syllables come in blocks of 28 final-consonant forms; offset % 28 == 0 means
            // no final consonant, e.g. "판정" gives "을".
            return (last - '\uAC00') % 28 == 0 ? without : withBatchim;                          // 끝 받침이 없으면 없는 쪽
        }
    }
}
