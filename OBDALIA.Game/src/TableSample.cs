using System.Collections.Generic;

namespace OBDALIA.Game
{
    /// <summary>
    /// Which cases of a level's table fit on the band.
    /// </summary>
    public static class TableSample
    {
        /// <summary>
        /// Fills <paramref name="columns"/> with the indexes of the cases shown, at most
        /// <paramref name="maxColumns"/> of them: every case when all fit, otherwise the first
        /// ones, then -1 for the elided run, then the last case, so the table still ends where the
        /// level does.
        /// </summary>
        public static void Of(int caseCount, int maxColumns, List<int> columns)
        {
            columns.Clear();
            if (caseCount <= maxColumns)
            {
                for (int i = 0; i < caseCount; i++) columns.Add(i);
                return;
            }
            for (int i = 0; i < maxColumns - 2; i++) columns.Add(i);
            if (maxColumns >= 2) columns.Add(-1);
            columns.Add(caseCount - 1);
        }
    }
}
