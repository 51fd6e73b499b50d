/*
 * Guards file input for the player. ReadJson reads a file into a string with an 8 MiB cap and
 * strict UTF-8 decoding. NeedsPathConsent flags paths on network shares, on drives other than
 * fixed (3) or behind reparse points. DemandPaths expands and deduplicates a set of paths, and
 * throws unless a consent callback approves every flagged one.
 */
using System.Runtime.InteropServices;
namespace Zallalia.JinglePlayer.Services;
internal static class InputSafety
{
    internal const int JsonLimit=8 * 1024 * 1024;
    [DllImport("kernel32.dll",CharSet=CharSet.Unicode)]static extern uint GetDriveType(string root);
    /// <summary>
    /// The size is checked up front and again while copying, so a file that grows during the read
    /// still stops at the cap. The decoder throws on invalid bytes, and a leading byte order mark
    /// is removed from the text.
    /// </summary>
    internal static string ReadJson(string path){using var f=File.OpenRead(path);if(f.Length>JsonLimit)throw new InvalidDataException("JSON-bestand groter dan 8 MB; origineel is niet gewijzigd.");using var ms=new MemoryStream();var b=new byte[8192];int r;while((r=f.Read(b))>0){if(ms.Length+r>JsonLimit)throw new InvalidDataException("JSON-bestand te groot.");ms.Write(b,0,r);}return new System.Text.UTF8Encoding(false,true).GetString(ms.ToArray()).TrimStart('\uFEFF');}
    /// <summary>
    /// Checks each segment from the root down. The first missing segment ends the walk without
    /// asking for consent. Access denied on any segment, or a path starting with two backslashes,
    /// always needs consent.
    /// </summary>
    internal static bool NeedsPathConsent(string path){string full=Path.GetFullPath(path);if(full.StartsWith(@"\\",StringComparison.Ordinal))return true;string root=Path.GetPathRoot(full)!;if(GetDriveType(root)!=3)return true;string cur=root,rel=full[root.Length..];foreach(var part in rel.Split(Path.DirectorySeparatorChar)){cur=Path.Combine(cur,part);try{if((File.GetAttributes(cur)&FileAttributes.ReparsePoint)!=0)return true;}catch(FileNotFoundException){break;}catch(DirectoryNotFoundException){break;}catch(UnauthorizedAccessException){return true;}}return false;}
    /// <summary>
    /// Paths are compared case-insensitively after expansion, so each is checked once. A null
    /// callback or any answer other than true throws OperationCanceledException.
    /// </summary>
    internal static void DemandPaths(IEnumerable<string> paths,Func<IReadOnlyList<string>,bool>? consent){var unsafePaths=paths.Select(Path.GetFullPath).Distinct(StringComparer.OrdinalIgnoreCase).Where(NeedsPathConsent).ToArray();if(unsafePaths.Length>0&&consent?.Invoke(unsafePaths)!=true)throw new OperationCanceledException("Netwerk-/gekoppeld pad niet toegestaan; huidige playlist behouden.");}
}
