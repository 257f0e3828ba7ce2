/*
 * Keeps a set of finding ids reported as handled by a fix run, each stored with its fix kind and
 * category, with ids compared ordinally. AddFromRun matches each run result to its planned finding
 * by id. It records successful results that were verified, whose kind
 * FixRunner.StaysVisibleInRescan accepts, or whose message contains a fixed phrase. Refresh prunes
 * after a rescan: kinds that stay visible are kept only while their id is still among the live
 * findings, and other kinds only while their category is in the unread set.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PCSolver.Core
{
    public class HandledLines
    {
        public int Count { get { return _kinds.Count; } }

        public bool Contains(string findingId)
        {
            return findingId != null && _kinds.ContainsKey(findingId);
        }

        public ISet<string> Ids()
        {
            // Builds a new set from the keys, so changing the returned set leaves the stored
            // entries untouched.
            return new HashSet<string>(_kinds.Keys, StringComparer.Ordinal);
        }

        public string KindOf(string findingId)
        {
            Entry entry;
            return findingId != null && _kinds.TryGetValue(findingId, out entry) ? entry.Kind : null;
        }

        public void AddFromRun(IEnumerable<PlannedFix> plan, IEnumerable<FixResult> results)
        {
            // A null plan or result list leaves the recorded ids unchanged.
            if (plan == null || results == null) { return; }

            // If two planned fixes share an id, the later one wins; null entries and findings
            // without an id are skipped.
            Dictionary<string, Finding> byId = new Dictionary<string, Finding>(StringComparer.Ordinal);
            foreach (PlannedFix p in plan)
            {
                if (p != null && p.Finding != null && p.Finding.Id != null)
                {
                    byId[p.Finding.Id] = p.Finding;
                }
            }

            foreach (FixResult r in results)
            {
                Finding f;
                // Failed results, results without an id and results matching no planned finding
                // are ignored.
                if (r == null || !r.Ok || r.FindingId == null || !byId.TryGetValue(r.FindingId, out f))
                {
                    continue;
                }

                // Ordinal search for a fixed Korean phrase in the result message.
                bool disclosedUnverified =
                    r.Message != null && r.Message.IndexOf("다시 살펴보지 못해 확인하지 못했습니다", StringComparison.Ordinal) >= 0;
                if ((r.Verified || FixRunner.StaysVisibleInRescan(f.FixKind)) || disclosedUnverified)
                {
                    // Recording an id that is already present replaces its kind and category.
                    _kinds[r.FindingId] = new Entry { Kind = f.FixKind, Category = f.Category };
                }
            }
        }

        public void Refresh(IEnumerable<Finding> findings, IEnumerable<Category> unread)
        {
            HashSet<string> liveIds = new HashSet<string>(StringComparer.Ordinal);
            if (findings != null)
            {
                foreach (Finding f in findings)
                {
                    if (f != null && f.Id != null) { liveIds.Add(f.Id); }
                }
            }
            // A null unread list counts as empty, so every entry of a kind that doesn't stay
            // visible is dropped below.
            HashSet<Category> unreadSet = new HashSet<Category>(unread ?? new Category[0]);

            // The keys are copied to a list first because entries are removed while looping.
            foreach (string id in _kinds.Keys.ToList())
            {
                Entry entry = _kinds[id];
                bool isLive = liveIds.Contains(id);
                if (FixRunner.StaysVisibleInRescan(entry.Kind))
                {
                    if (!isLive) { _kinds.Remove(id); }
                }
                else if (!unreadSet.Contains(entry.Category))
                {
                    _kinds.Remove(id);
                }
            }
        }

        public void Clear() { _kinds.Clear(); }

        private readonly Dictionary<string, Entry> _kinds = new Dictionary<string, Entry>(StringComparer.Ordinal);

        private sealed class Entry
        {
            public string Kind;
            public Category Category;
        }
    }
}
