namespace IxvaRen.Secrets;

/// <summary>
/// Storage for passwords and tokens, behind one small interface so the
/// platform decides where they live.
/// </summary>
public interface ISecretStore
{
    string? Get(string key);

    void Set(string key, string? value);

    void RemovePrefix(string prefix);
}
