namespace PrivoTra.Core.Interfaces
{
    /// <summary>
    /// Abstraction for settings file protection/encryption operations.
    /// </summary>
    public interface ISettingsProtector
    {
        /// <summary>
        /// Protect plaintext content
        /// </summary>
        string Protect(string plainJson);

        /// <summary>
        /// Unprotect content
        /// </summary>
        string Unprotect(string protectedContent);
    }
}
