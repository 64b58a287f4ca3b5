/*
 * Holds the lowercase string keys for three Microsoft cloud types: commercial, GCC High and DoD.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Torridor.Business.DomainEntities.Sso;

namespace Torridor.Api.Services.auth;

public static class MsftCloudType
{
    public const string Commercial = "commercial";
    public const string GccHigh = "gcchigh";
    public const string DoD = "dod";
}
