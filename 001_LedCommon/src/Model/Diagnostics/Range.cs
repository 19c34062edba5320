namespace Led.Common.Model.Diagnostics
{
    /// <summary>
    /// Inclusive range of event-log indexes, from StartIndex to EndIndex.
    /// </summary>
    public class Range
    {
        public Range(int start, int end)
        {
            StartIndex = start;
            EndIndex = end;
        }

        public int StartIndex { get; }
        public int EndIndex { get; }
    }
}
