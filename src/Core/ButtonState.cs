/*
 * Settable flags, one each for rescan, fix all, fix row, undo, cancel and opening the menu, plus
 * strings for a fix-blocked reason and three tips.
 */
namespace PCSolver.Core
{
    public class ButtonState
    {
        public bool CanRescan { get; set; }
        public bool CanFixAll { get; set; }
        public bool CanFixRow { get; set; }
        public bool CanUndo { get; set; }
        public bool CanCancel { get; set; }
        public bool CanOpenMenu { get; set; }
        public string FixBlockedReason { get; set; }
        public string FixAllTip { get; set; }
        public string FixRowTip { get; set; }
        public string UndoTip { get; set; }
    }
}
