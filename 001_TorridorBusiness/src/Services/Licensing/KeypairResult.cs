/*
 * Generated key pair, with the passphrase that decrypts its private key.
 */
namespace Torridor.Business.Services.Licensing;

public class KeypairResult
{
    public required string PrivateKey { get; set; }
    public required string PublicKey { get; set; }
    public required string Passphrase { get; set; }
}
