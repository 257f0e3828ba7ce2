/*
 * Holds the outcome of an upload as settable properties. Reasons starts as an empty list, and the
 * other fields keep their type defaults until set.
 */
namespace PCSolver.Core
{
    public class UploadAnswer
    {
        public bool Ok { get; set; }
        public string Match { get; set; }
        public string LastVisitText { get; set; }
        public int OtherCustomerCount { get; set; }
        public string Error { get; set; }
        public int Status { get; set; }
        public bool Unreachable { get; set; }
        public bool Refused { get; set; }
        public System.Collections.Generic.List<string> Reasons { get; set; } = new System.Collections.Generic.List<string>();
    }
}
