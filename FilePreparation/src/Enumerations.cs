namespace FilePreparation
{
    /// <summary>
    /// NoError comes first, so an unset field of this type reads as NoError.
    /// </summary>
    public enum FilePreparationStatus
    {
        NoError,
        NotInitialized,
        MultipleError,
        ServerError,
        FtpError,
        ErrorInLoadingOneOfPluginItem
    }

    public enum UserType
    {
        Admin,
        Regular
    }

    /// <summary>
    /// This versions are used to determine which version must be called in preparation, provider and etc.
    /// </summary>
    public enum AutomationVersion
    {
        V2,
        V3
    }
}
