/*
 * Data contract with three string members whose serialized names are exactly email, azp and name.
 */
using System.Runtime.Serialization;

namespace Torridor.Api.Services.auth;

[DataContract]
internal class GoogleLoginInfo
{
    [DataMember]
    public string email { get; set; }

    [DataMember]
    public string azp { get; set; }

    [DataMember]
    public string name { get; set; }
}
