/*
 * Builds a replay report that keeps its product, content and runtime strings and its checkpoint
 * list as given.
 */
using System.Collections.Generic;

namespace Conflux.FixedValidation
{
    public sealed partial class ReplayReport
    {
        public ReplayReport(string product, string content, string runtime, IReadOnlyList<ReplayCheckpoint> points)
        {
            Product = product;
            Content = content;
            Runtime = runtime;
            Points = points;
        }
    }
}
