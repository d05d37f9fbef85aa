namespace IPPSharp
{
    /// <summary>
    /// Values of the job-state enum (RFC 8011 section 5.3.7); Canceled, Aborted and Completed are
    /// the terminal states.
    /// </summary>
    public enum IPPJobState
    {
        Pending = 3,
        Processing = 5,
        Canceled = 7,
        Aborted = 8,
        Completed = 9
    }
}
