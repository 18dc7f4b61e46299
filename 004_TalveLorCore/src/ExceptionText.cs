namespace TalveLor.Core;

/// <summary>Short, log-safe descriptions of failures.</summary>
public static class ExceptionText
{
    /// <summary>Walk an exception chain (and any AggregateException part) and fold it into at most <paramref name="maxLines"/> short lines: each is the nesting, the type name, then the message.</summary>
    public static string Describe(Exception? ex, int maxLines = 5)
    {
        if (ex is null) return "";
        if (maxLines < 1) maxLines = 1;

        var lines = new List<string>();
        // Without this set, an exception that is its own inner exception would recurse forever.
        var visited = new HashSet<Exception>();   // reference identity: one line per node, even on a cyclic chain
        var stopped = false;
        string lastIndent = "";

        void Walk(Exception e, int depth)
        {
            if (stopped) return;
            if (!visited.Add(e)) return;
            // Once the limit is reached, one marker line is added past it, so the output can hold
            // maxLines + 1 lines. Walking then stops for the rest of the tree.
            if (lines.Count >= maxLines)
            {
                lines.Add(lastIndent + "… (더 있음)");
                stopped = true;
                return;
            }
            string indent = new string(' ', depth * 2);
            string msg = string.IsNullOrEmpty(e.Message) ? "" : ": " + e.Message;
            lines.Add(indent + (depth == 0 ? "" : "← ") + e.GetType().Name + msg);
            // The marker uses the indent of the last line written, so it sits in line with the
            // branch it cuts off.
            lastIndent = indent;   // the "더 있음" marker keeps the depth of the chain it truncates
            // An AggregateException's children are walked from InnerExceptions only. Its
            // InnerException is the first of them, so it is not walked a second time.
            if (e is AggregateException agg)
                foreach (var inner in agg.InnerExceptions)
                {
                    Walk(inner, depth + 1);
                    // Returning here stops the remaining siblings as soon as the limit is hit
                    // deeper down.
                    if (stopped) return;
                }
            else if (e.InnerException is { } inner)
                Walk(inner, depth + 1);
        }

        Walk(ex, 0);
        return string.Join('\n'.ToString(), lines);
    }
}
