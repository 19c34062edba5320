/*
 * Merges and complements lists of inclusive index ranges. Join sorts ranges by start and fuses
 * overlapping or touching ones. Invert expects that sorted, non-overlapping output and returns the
 * gaps between the ranges up to maxIndex.
 */
using System.Collections.Generic;
using System.Linq;
using Led.Common.Model.Diagnostics;

namespace Led.Common.Helper
{
    public static class IndexRangeHelper
    {
        public static List<Range> Join(List<Range> ranges)
        {
            // Count=0 Ranges. 
            if (!ranges.Any())
            {
                // GetRangesForGroup reads the first element without checking, so the empty case
                // has to be handled here.
                return new List<Range>();
            }

            return GetRangesForGroup(ranges).ToList();
        }

        /// <summary>
        /// Example: maxIndex 12 and ranges (0,6), (9,10) give (7,8) and (11,12); an empty list
        /// gives the whole span (0, maxIndex).
        /// </summary>
        public static List<Range> Invert(int maxIndex, List<Range> ranges)
        {
            List<Range> result = new List<Range>();
            if (!ranges.Any())
            {
                result.Add(new Range(0, maxIndex));
                return result;
            }

            if (ranges.First().StartIndex != 0)
            {
                result.Add(new Range(0, ranges.First().StartIndex - 1));
            }

            // Each pair of neighbours contributes the gap between them; touching ranges would give
            // a start larger than the end, which Join's merging prevents.
            for (var i = 0; i < ranges.Count - 1; i++)
            {
                result.Add(new Range(ranges[i].EndIndex + 1, ranges[i + 1].StartIndex - 1));
            }

            if (ranges.Last().EndIndex < maxIndex)
            {
                result.Add(new Range(ranges.Last().EndIndex + 1, maxIndex));
            }

            return result;
        }

        private static IEnumerable<Range> GetRangesForGroup(List<Range> group)
        {
            // Ranges whose start is at most the current end plus one are absorbed, e.g. (0,3),
            // (4,6), (9,10) yield (0,6) and (9,10); the last open range is emitted after the loop.
            var studentEnumerator = group.OrderBy(s => s.StartIndex).GetEnumerator();
            studentEnumerator.MoveNext();
            var rangeStart = studentEnumerator.Current.StartIndex;
            var lastItem = studentEnumerator.Current.EndIndex;

            while (studentEnumerator.MoveNext())
            {
                // Если текущий Start меньше или равен чем последний конец+1
                if (studentEnumerator.Current.StartIndex <= lastItem + 1)
                {
                    // Значит выходим за рамки
                    if (studentEnumerator.Current.EndIndex > lastItem)
                    {
                        lastItem = studentEnumerator.Current.EndIndex;
                    }
                }
                else
                {
                    // Start = предыдущий Start
                    // Конец = последний конец
                    yield return new Range(rangeStart, lastItem);
                    // А Старт, конец = новый текущий.
                    rangeStart = studentEnumerator.Current.StartIndex;
                    lastItem = studentEnumerator.Current.EndIndex;
                }
            }

            yield return new Range(rangeStart, lastItem);
        }
    }
}
