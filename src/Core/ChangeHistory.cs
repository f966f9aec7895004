using System.Collections.Generic;

namespace UltimateSCM.Core
{
    // Undo history for GUI edits. One entry = one batch (a single change, or a
    // preset/bulk application). Capped at 50 steps, oldest dropped first.
    public static class ChangeHistory
    {
        public struct Change
        {
            public string Id;
            public string OldValue;
            public string NewValue;
        }

        private const int Max = 50;
        private static readonly LinkedList<List<Change>> Stack = new LinkedList<List<Change>>();

        public static bool CanUndo => Stack.Count > 0;

        public static void Push(List<Change> batch)
        {
            // Empty batches are ignored, so undo never pops a no-op step.
            if (batch == null || batch.Count == 0) return;
            Stack.AddLast(batch);
            while (Stack.Count > Max) Stack.RemoveFirst();
        }

        public static List<Change> Pop()
        {
            // Returns null when empty; otherwise the newest batch first.
            if (Stack.Count == 0) return null;
            var last = Stack.Last.Value;
            Stack.RemoveLast();
            return last;
        }

        public static void Clear() => Stack.Clear();
    }
}
