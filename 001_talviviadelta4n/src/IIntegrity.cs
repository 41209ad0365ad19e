namespace talvivia.delta4n
{
  /// <summary>
  /// File or directory checks against a signature.
  /// </summary>
  public interface IIntegrity
  {
    /// <summary>
    /// Each Save method writes a signature to pOutputPath that the matching Check method later
    /// compares against.
    /// </summary>
    void SaveFileSignature(string pFilePath, string pOutputPath);
    void SaveDirectorySignature(string pDirPath, string pOutputPath);
    void CheckFile(string pFilePath, string pSignaturePath);
    void CheckDirectory(string pDirPath, string pSignaturePath);
    /// <summary>
    /// Returns the computed hash as a string rather than writing it to a file.
    /// </summary>
    string HashFile(string pFilePath);
    string HashDirectory(string pDirPath);
  }
}
