namespace BelneZa
{
    /// <summary>
    /// Percentage is 0, so an unset field of this type means Percentage.
    /// </summary>
    public enum ProgressBarDisplayText
    {
        Percentage,   /// Display the percentage (how much has been completed) as a text string.
        CustomText    /// Displays a custom text as a text string.
    }
}
