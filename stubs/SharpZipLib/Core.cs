// Stand-in for the launcher's fork of SharpZipLib (ICSharpCode.SharpZipLib), which no package registry
// serves: the event arguments that FastZip raises while it extracts.
using System;

namespace ICSharpCode.SharpZipLib.Core
{
    public class ScanEventArgs : EventArgs
    {
        public ScanEventArgs(string name)
        {
            Name = name;
        }

        public string Name { get; }

        public bool ContinueRunning { get; set; } = true;
    }

    public class ScanFailureEventArgs : ScanEventArgs
    {
        public ScanFailureEventArgs(string name, Exception exception) : base(name)
        {
            Exception = exception;
        }

        public Exception Exception { get; }
    }

    public class ProgressEventArgs : EventArgs
    {
        public ProgressEventArgs(long processed, long target)
        {
            // With nothing to extract, this stub reports 100 percent; SharpZipLib's
            // ProgressEventArgs reports 0 when the target is zero or less.
            PercentComplete = target > 0 ? 100f * processed / target : 100f;
        }

        public float PercentComplete { get; }

        public bool ContinueRunning { get; set; } = true;
    }

    public class ExtractionStartEventArgs : EventArgs
    {
        public ExtractionStartEventArgs(long fileCount)
        {
            FileCount = fileCount;
        }

        public long FileCount { get; }
    }
}
