/*
 * Holds one fix's undo data: identifying fields, plus Before, a string map whose keys are chosen
 * by each fixer and read back by its own Undo.
 */
using System;
using System.Collections.Generic;

namespace PCSolver.Core
{
    /// <summary>고친 일 하나의 되돌리기 기록.</summary>
    public class UndoRecord
    {
        public string Id { get; set; }
        public string FixKind { get; set; }
        public string FindingTitle { get; set; }
        public DateTimeOffset AtKst { get; set; }
        public bool Undone { get; set; }
        public Dictionary<string, string> Before { get; set; } = new Dictionary<string, string>();
    }
}
