/*
 * Turns per-entry extraction notifications into a whole-number percentage passed to a callback.
 */
using System;

namespace SolbeTec.Core.Utils
{
    public sealed class EntriesProgressListener
    {
        private int extracted;
        private readonly int entryCount;
        private readonly Action<int> progressCallback;


        public EntriesProgressListener(int entryCount, Action<int> progressCallback)
        {
            this.progressCallback = progressCallback;
            this.entryCount = entryCount;
        }

        public void OnEntryExtracted()
        {
            // With no callback the counter is not advanced either.
            if (progressCallback == null)
            {
                return;
            }

            extracted++;
            // The percentage is truncated: 3 of 8 entries gives 37.5, reported as 37.
            float progress = (extracted * 100f) / entryCount;
            progressCallback((int)progress);
        }
    }
}
