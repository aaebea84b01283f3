namespace ComponentLibrary
{
    /// <summary>
    /// Raised when an export or import has finished: the summary message and the errors met on the way.
    /// </summary>
    public delegate void SuccessHandler(string message, string[] errors);

    /// <summary>
    /// Raised as an export or import proceeds, with the running counts.
    /// </summary>
    public delegate void ProgressHandler(int[] counts);

    /// <summary>
    /// Raised with a message for the user.
    /// </summary>
    public delegate void MessageHandler(string message);
}
