/*
 * Captures a spool job's release, job and track identifiers, its two release-time print-rule flags
 * and a caller-supplied state when constructed, then exposes them only through read-only getters.
 */
namespace Spooler
{
    using System;
    public class SpoolerEventArgs : EventArgs
    {
        private string releaseID;
        private string JobID;
        private string trackId;
        private spoolJobState state;
        /// <summary>
        /// Private auto-properties whose setters are used only by the constructor, so these flags
        /// stay fixed after construction.
        /// </summary>
        private bool bwPrintRuleAppliedAtRelease { get; set; }
        private bool duplexPrintRuleAppliedAtRelease { get; set; }

        /// <summary>
        /// Values are copied from the job once here, so later changes to the job's fields do not
        /// show in these arguments, and a null job throws.
        /// </summary>
        public SpoolerEventArgs(Spool.spoolJob _job, spoolJobState _state)
        {
            releaseID = _job.releaseId;
            JobID = _job.JobID;
            trackId = _job.trackId;
            bwPrintRuleAppliedAtRelease = _job.bwPrintRuleAppliedAtRelease;
            duplexPrintRuleAppliedAtRelease = _job.duplexPrintRuleAppliedAtRelease;
            state = _state;
        }

        public string GetReleaseID
        {
            get
            {
                return (releaseID);
            }
        }
        public string GetJobID
        {
            get
            {
                return (JobID);
            }
        }
        public string GetTrackID
        {
            get
            {
                return (trackId);
            }
        }
        /// <summary>
        /// Returns the state passed to the constructor, not one read from the job.
        /// </summary>
        public spoolJobState GetState
        {
            get
            {
                return (state);
            }
        }
        public bool GetBWPrintRuleAppliedAtRelease
        {
            get
            {
                return (bwPrintRuleAppliedAtRelease);
            }
        }
        public bool GetDuplexPrintRuleAppliedAtRelease
        {
            get
            {
                return (duplexPrintRuleAppliedAtRelease);
            }
        }
    }
}
