namespace PCSolver.Core
{
    /// <summary>
    /// AI 회신을 보낸 결과. Ok 가 false 면 Status(닿지 못했으면 0)와 Error 에 까닭이 있다.
    /// </summary>
    public class AiFeedbackResult
    {
        public bool Ok { get; set; }
        public int Status { get; set; }
        public string Error { get; set; }
    }
}
