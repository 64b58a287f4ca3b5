using Torridor.Business.DomainEntities.Projects;
using Torridor.Business.DTO.Projects;

namespace Torridor.Business.Services;

/// <summary>
/// Enough room that no real contact is turned away, while a value floods neither the admin inbox, the Stripe metadata the webhooks resolve ownership from, nor an export row.
/// </summary>
public static class SubmittalContactLimits
{
    /// <summary>
    /// Every accessor set in Fields takes its bound from these constants, so changing one moves the
    /// check for the DTO, the entity and the metadata at once.
    /// </summary>
    public const int NameMaxLength = 200;
    public const int TitleMaxLength = 200;
    public const int PhoneMaxLength = 50;
    /// <summary>
    /// 254 is the longest address that SMTP paths allow.
    /// </summary>
    public const int EmailMaxLength = 254;
    public const int MailingAddressMaxLength = 1000;

    /// <summary>
    /// Every submittal-contact field, once. The notification email, the audit export, and the single-field writer all walk this, so a sixth field is added in one place — not to an email template, a CSV writer, and a route that never learned its name.
    /// </summary>
    public static readonly IReadOnlyList<SubmittalContactField> Fields = new List<SubmittalContactField>
    {
        new("Submittal Contact Name", NameMaxLength, false,
            d => d.SubmittalContactName, (d, v) => d.SubmittalContactName = v,
            p => p.SubmittalContactName, (p, v) => p.SubmittalContactName = v,
            m => m.SubmittalContactName, (m, v) => m.SubmittalContactName = v),

        new("Submittal Contact Title", TitleMaxLength, false,
            d => d.SubmittalContactTitle, (d, v) => d.SubmittalContactTitle = v,
            p => p.SubmittalContactTitle, (p, v) => p.SubmittalContactTitle = v,
            m => m.SubmittalContactTitle, (m, v) => m.SubmittalContactTitle = v),

        new("Submittal Contact Phone", PhoneMaxLength, false,
            d => d.SubmittalContactPhone, (d, v) => d.SubmittalContactPhone = v,
            p => p.SubmittalContactPhone, (p, v) => p.SubmittalContactPhone = v,
            m => m.SubmittalContactPhone, (m, v) => m.SubmittalContactPhone = v),

        new("Submittal Contact Email", EmailMaxLength, false,
            d => d.SubmittalContactEmail, (d, v) => d.SubmittalContactEmail = v,
            p => p.SubmittalContactEmail, (p, v) => p.SubmittalContactEmail = v,
            m => m.SubmittalContactEmail, (m, v) => m.SubmittalContactEmail = v),

        new("Submittal Mailing Address", MailingAddressMaxLength, true,
            d => d.SubmittalMailingAddress, (d, v) => d.SubmittalMailingAddress = v,
            p => p.SubmittalMailingAddress, (p, v) => p.SubmittalMailingAddress = v,
            m => m.SubmittalMailingAddress, (m, v) => m.SubmittalMailingAddress = v),
    };

    /// <summary>
    /// Normalises and validates every field on a submitted template in place. A limit breach is a 400 before any persistence, not a SQL error that leaves the save half-done.
    /// </summary>
    public static void NormaliseAndValidate(ProjectDetailsDto template)
    {
        // Fields run in list order, and the first one over its limit throws. Fields written before
        // it stay normalised on the template, so the template is partly rewritten when the
        // exception leaves.
        foreach (var field in Fields)
            field.ToDto(template, field.NormaliseAndValidate(field.FromDto(template)));
    }
}
