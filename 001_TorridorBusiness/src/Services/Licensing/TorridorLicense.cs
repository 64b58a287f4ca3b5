/*
 * Holds a license's validity, trial flag, expiry, code, plan and editor cap as init-only values,
 * with settable lists of current editor and user ids; PlanName defaults to empty.
 */
using System;
using System.Collections.Generic;

namespace Torridor.Business.Services.licensing;

public class TorridorLicense
{
    public bool   IsValid        { get; init; }
    public bool   IsTrial        { get; init; }
    public DateTime? ExpiresAtUtc  { get; init; }
    public string?  LicenseCode   { get; init; }
    public string   PlanName      { get; init; } = "";
    public int      MaxEditors    { get; init; }
    public List<Guid> CurrentEditors { get; set; }
    public List<Guid> CurrentUsers { get; set; }
}
