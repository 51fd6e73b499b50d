/*
 * Immutable description of an external command whose ToString returns only Name.
 */
namespace Zallalia.JinglePlayer.Services;
public sealed record ExternalCommand(string Id,string Name,string WireCommand,string Source,
    string Condition="")
{
 public override string ToString()=>Name;
}
