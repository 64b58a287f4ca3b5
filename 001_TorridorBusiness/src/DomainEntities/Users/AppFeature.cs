namespace Torridor.Business.DomainEntities.Users
{
    // Application-owned capabilities a tenant may be entitled to use. Distinct from
    // UserLoginType (authentication) and SystemRole (authorization/admin).
    [Flags]
    public enum AppFeature : long
    {
        /// <summary>
        /// A 64-bit long, so shifts up to 1L &lt;&lt; 62 fit; bit 0 is unused.
        /// </summary>
        None = 0,

        // Analysis engines
        DcmaEngine = 1L << 1,   // 2
        NatoEngine = 1L << 2,   // 4

        // Server-backed basemaps, unlocked per provider
        AzureMaps = 1L << 32,
        GoogleMaps = 1L << 33,
        CustomMaps = 1L << 34   // 17179869184
    }
}
