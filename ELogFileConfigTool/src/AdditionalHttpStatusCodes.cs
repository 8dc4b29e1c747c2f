namespace ELogFileConfigTool
{
    /// <summary>An enum for storing status codes not already defined in HttpStatusCode</summary>
    public enum AdditionalHttpStatusCodes
    {
        /// <summary>
        /// HttpStatusCode in .NET Framework has no 308; cast this value when comparing.
        /// </summary>
        PermanentRedirect = 308,
    };
}
