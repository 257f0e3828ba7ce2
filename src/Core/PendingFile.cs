namespace PCSolver.Core
{
    /// <summary>대기함에 있는 보낼 파일 하나.</summary>
    public class PendingFile
    {
        /// <summary>
        /// Full path of the file inside the pending folder.
        /// </summary>
        public string Path { get; set; }

        /// <summary>
        /// File name alone; used to match the window's selection and as the name under
        /// sent/rejected.
        /// </summary>
        public string Name { get; set; }

        /// <summary>고친 결과 파일이면 true.</summary>
        public bool IsFix { get; set; }
    }
}
