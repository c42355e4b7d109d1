namespace IxvaRen.Secrets;

/// <summary>
/// Holds secrets by key.
/// </summary>
public interface ISecretStore
{
    /// <summary>
    /// What Get does for a missing key depends on the implementation.
    /// </summary>
    string Get(string key);
    void Set(string key, string value);

    /// <summary>
    /// Removes every secret whose key starts with the prefix.
    /// </summary>
    void RemovePrefix(string prefix);
}
