// Stand-in for the Standard.Licensing package: only the members Torridor calls. Keys are ECDSA
// P-256: the private key as base64 encrypted PKCS#8 (AES-256-CBC, SHA-256), the public key as
// base64 SubjectPublicKeyInfo.
using System.Security.Cryptography;

namespace Standard.Licensing.Security.Cryptography;

public sealed class KeyGenerator
{
    private KeyGenerator()
    {
    }

    public static KeyGenerator Create() => new();

    public KeyPair GenerateKeyPair() => new(ECDsa.Create(ECCurve.NamedCurves.nistP256));
}

public sealed class KeyPair
{
    private readonly ECDsa key;

    internal KeyPair(ECDsa key) => this.key = key;

    public string ToEncryptedPrivateKeyString(string passPhrase) =>
        Convert.ToBase64String(key.ExportEncryptedPkcs8PrivateKey(passPhrase,
            new PbeParameters(PbeEncryptionAlgorithm.Aes256Cbc, HashAlgorithmName.SHA256, 100_000)));

    public string ToPublicKeyString() => Convert.ToBase64String(key.ExportSubjectPublicKeyInfo());
}
