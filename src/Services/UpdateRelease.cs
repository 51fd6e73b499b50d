/*
 * Describes an update release; the signed envelope is kept out of JSON.
 */
using System.Text.Json.Serialization;

namespace Zallalia.JinglePlayer.Services;

internal sealed record UpdateRelease(string Version,string Url,string Sha256,long Size,string? Notes)
{
    [JsonIgnore] public string? SignedEnvelope {get;init;}
}
