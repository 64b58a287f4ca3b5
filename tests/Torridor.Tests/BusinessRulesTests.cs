/*
 * Checks two business rules that need no server: whether a layout projection counts as metres, and
 * that a licence whose signature no configured key verifies is refused, both as raw XML and as
 * Base64.
 */
using Torridor.Business.Helpers;
using Torridor.Business.Services.Licensing;
using Torridor.Common.Extensions;

namespace Torridor.Tests;

public class BusinessRulesTests
{
    [Fact]
    public void PathLayoutsNeedAMetreProjection()
    {
        const string utmMetres = "+proj=utm +zone=18 +datum=WGS84 +units=m +no_defs";
        const string stateplaneFeet = "+proj=lcc +lat_1=38.3 +lat_2=39.45 +lat_0=37.66 +lon_0=-77 +x_0=400000 +y_0=0 +datum=NAD83 +units=us-ft +no_defs";

        Assert.True(PathLayoutCheck.ProjectionIsMetres(32618, utmMetres));
        Assert.False(PathLayoutCheck.ProjectionIsMetres(2248, stateplaneFeet));
        // A metre proj string paired with EPSG 3857, Web Mercator, still fails, so the SRID is
        // checked as well as the units.
        Assert.False(PathLayoutCheck.ProjectionIsMetres(3857, utmMetres));
    }

    [Fact]
    public void LicencesThatNoConfiguredKeySignedAreRefused()
    {
        var service = new LicenseCreationService();
        const string forged = "<License><Id>7d6c1a52-5c55-4b8e-9f0e-3d8f2a1b0c9d</Id><Type>Standard</Type>" +
            "<Expiration>2099-01-01T00:00:00.0000000Z</Expiration><Quantity>50</Quantity>" +
            "<Customer><Name>Forger</Name><Email>f@example.com</Email></Customer>" +
            "<Attributes><Attribute name=\"MaxEditors\">50</Attribute></Attributes>" +
            "<Signature>AAAA</Signature></License>";
        var noKey = service.ValidateLicense(forged, "");
        // The Base64 form is still decoded, as the licensee name read back shows, yet it is not
        // valid either.
        var base64 = service.ValidateLicense(forged.ToBase64(), "");

        Assert.False(noKey.IsValid);
        Assert.False(noKey.IsSignatureValid);
        Assert.Equal("Forger", base64.LicenseeName);
        Assert.False(base64.IsValid);
    }
}
