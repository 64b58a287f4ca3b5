// Stand-in for the Standard.Licensing package: only the members Torridor calls. Signs and
// verifies for real with ECDSA P-256.
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;

namespace Standard.Licensing;

public enum LicenseType
{
    Trial,
    Standard
}

public sealed class Customer
{
    public string Name { get; init; }
    public string Email { get; init; }
}

public sealed class LicenseAttributes
{
    private readonly Dictionary<string, string> values;

    internal LicenseAttributes(Dictionary<string, string> values) => this.values = values;

    public string? Get(string name) => values.TryGetValue(name, out var value) ? value : null;
}

/// <summary>
/// A licence held as XML:
/// &lt;License&gt;&lt;Id/&gt;&lt;Type/&gt;&lt;Expiration/&gt;&lt;Quantity/&gt;&lt;Customer&gt;&lt;Name/&gt;&lt;Email/&gt;&lt;/Customer&gt;
/// &lt;Attributes&gt;&lt;Attribute name=".."&gt;..&lt;/Attribute&gt;&lt;/Attributes&gt;&lt;Signature/&gt;&lt;/License&gt;.
/// The signature (base64, IEEE P1363) covers the element serialised without formatting and without
/// its Signature child.
/// </summary>
public sealed class License
{
    internal readonly XElement Xml;

    private License(XElement xml)
    {
        Xml = xml;
        Id = Guid.TryParse((string?)xml.Element("Id"), out var id) ? id : Guid.Empty;
        Type = Enum.TryParse<LicenseType>((string?)xml.Element("Type"), out var type) ? type : LicenseType.Trial;
        var expiration = (string?)xml.Element("Expiration");
        Expiration = expiration == null
            ? DateTime.MaxValue
            : DateTime.Parse(expiration, CultureInfo.InvariantCulture,
                             DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);
        var customer = xml.Element("Customer");
        Customer = customer == null
            ? null
            : new Customer { Name = (string?)customer.Element("Name"), Email = (string?)customer.Element("Email") };
        var attributes = new Dictionary<string, string>();
        foreach (var attribute in xml.Element("Attributes")?.Elements("Attribute") ?? [])
            attributes[(string?)attribute.Attribute("name") ?? ""] = attribute.Value;
        AdditionalAttributes = new LicenseAttributes(attributes);
    }

    public Guid Id { get; }
    public LicenseType Type { get; }
    public DateTime Expiration { get; }
    public Customer? Customer { get; }
    public LicenseAttributes AdditionalAttributes { get; }

    public static LicenseBuilder New() => new();

    public static License Load(string xml) => new(XElement.Parse(xml));

    public override string ToString() => Xml.ToString();

    internal static byte[] SignedBytes(XElement xml)
    {
        var copy = new XElement(xml);
        copy.Element("Signature")?.Remove();
        return Encoding.UTF8.GetBytes(copy.ToString(SaveOptions.DisableFormatting));
    }

    internal static License Sign(XElement unsigned, string privateKey, string passPhrase)
    {
        // Round-trip through text first, so the signed bytes are exactly what Load will see.
        var xml = XElement.Parse(unsigned.ToString());
        using var key = ECDsa.Create();
        key.ImportEncryptedPkcs8PrivateKey(passPhrase, Convert.FromBase64String(privateKey), out _);
        var signature = key.SignData(SignedBytes(xml), HashAlgorithmName.SHA256);
        xml.Add(new XElement("Signature", Convert.ToBase64String(signature)));
        return new License(xml);
    }
}

public sealed class LicenseBuilder
{
    private Guid id;
    private LicenseType type;
    private DateTime expiration = DateTime.MaxValue;
    private int quantity;
    private string customerName = "";
    private string customerEmail = "";
    private readonly Dictionary<string, string> attributes = new();

    internal LicenseBuilder()
    {
    }

    public LicenseBuilder WithUniqueIdentifier(Guid id)
    {
        this.id = id;
        return this;
    }

    public LicenseBuilder As(LicenseType type)
    {
        this.type = type;
        return this;
    }

    public LicenseBuilder ExpiresAt(DateTime date)
    {
        expiration = date.Kind == DateTimeKind.Local ? date.ToUniversalTime() : DateTime.SpecifyKind(date, DateTimeKind.Utc);
        return this;
    }

    public LicenseBuilder WithMaximumUtilization(int utilization)
    {
        quantity = utilization;
        return this;
    }

    public LicenseBuilder WithAdditionalAttributes(IDictionary<string, string> additionalAttributes)
    {
        foreach (var kv in additionalAttributes)
            attributes[kv.Key] = kv.Value;
        return this;
    }

    public LicenseBuilder LicensedTo(string name, string email)
    {
        customerName = name;
        customerEmail = email;
        return this;
    }

    public License CreateAndSignWithPrivateKey(string privateKey, string passPhrase)
    {
        var xml = new XElement("License",
            new XElement("Id", id),
            new XElement("Type", type),
            new XElement("Expiration", expiration.ToString("o", CultureInfo.InvariantCulture)),
            new XElement("Quantity", quantity),
            new XElement("Customer", new XElement("Name", customerName), new XElement("Email", customerEmail)),
            new XElement("Attributes",
                attributes.Select(kv => new XElement("Attribute", new XAttribute("name", kv.Key), kv.Value))));
        return License.Sign(xml, privateKey, passPhrase);
    }
}
