namespace GalteNo.Common.Security;

/// <summary>Protects secrets at rest (API keys, session tokens, download URLs).</summary>
public interface ISecretProtector
{
    string Protect(string plainText);

    /// <summary>The plain text, or null when the value is empty or not this protector's output.</summary>
    string? Unprotect(string? protectedText);

    /// <summary>True when the value carries this protector's marker.</summary>
    bool IsProtected(string? value);
}
