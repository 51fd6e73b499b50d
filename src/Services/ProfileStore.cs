/*
 * Loads and saves a Profile as indented JSON in one file under a directory. Load returns a new
 * profile when the file is absent; when reading fails, it copies the damaged file aside, then
 * tries the .bak copy, reporting what happened through warning. Read rejects structurally unusable
 * data with InvalidDataException, then repairs the rest by clamping numbers, filling nulls and
 * dropping duplicate hotkeys and conflicting MIDI mappings. Save writes a .tmp file and swaps it
 * in, and File.Replace keeps the previous file as the .bak that Load falls back to.
 */
using System.Text.Json;
using Zallalia.JinglePlayer.Models;
namespace Zallalia.JinglePlayer.Services;
public sealed class ProfileStore
{
 private static readonly JsonSerializerOptions Options=new(){WriteIndented=true};
 public string DirectoryPath{get;}
 public string FilePath=>Path.Combine(DirectoryPath,"profile.json");
 public ProfileStore(string? directory=null){DirectoryPath=directory??Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"Zallalia","JinglePlayerTrial");}
 public Profile Load(out string? warning)
 {
  warning=null;
  if(!File.Exists(FilePath))return new();
  // Only the listed exception types lead to recovery; any other exception propagates to the
  // caller.
  try{return Read(FilePath);}
  catch(Exception ex)when(ex is IOException or UnauthorizedAccessException or JsonException or InvalidDataException or System.Text.DecoderFallbackException)
  {
   warning="Instellingen konden niet worden gelezen. "+ex.Message;
   // If the damaged file cannot be copied, Load throws instead of opening another profile, so the
   // unreadable file is never left as the only copy.
   try{File.Copy(FilePath,FilePath+".damaged-"+DateTime.Now.ToString("yyyyMMddHHmmss"),true);}
   catch(Exception copy){throw new IOException("Kan beschadigde instellingen niet veiligstellen.",copy);}
   // The backup goes through the same validation in Read; any failure there yields a fresh
   // profile.
   try{var recovered=Read(FilePath+".bak");warning+=" Back-up hersteld.";return recovered;}
   catch{warning+=" Een nieuw profiel is geopend; het oorspronkelijke bestand is bewaard.";return new();}
  }
 }
 private static Profile Read(string path)
 {
  // A JSON literal null deserializes to null and is rejected here.
  var p=JsonSerializer.Deserialize<Profile>(InputSafety.ReadJson(path),Options)??throw new InvalidDataException("Leeg profiel.");
  if(p.SchemaVersion!=1)throw new InvalidDataException("Onbekende profielversie.");
  // A valid layout has 1 to 1000 banks, each with exactly 24 non-null carts.
  if(p.Banks is null||p.Banks.Count==0||p.Banks.Count>1000||p.Banks.Any(b=>b is null||b.Carts is null||b.Carts.Count!=24||b.Carts.Any(c=>c is null)))throw new InvalidDataException("Ongeldige bankindeling.");
  // Bank ids must be unique, and cart ids must be unique across all banks, not just within one
  // bank.
  if(p.Banks.Select(b=>b.Id).Distinct().Count()!=p.Banks.Count||
    p.Banks.SelectMany(b=>b.Carts).GroupBy(c=>c.Id).Any(g=>g.Count()>1))
   throw new InvalidDataException("Dubbele identificaties.");
  // NaN or infinity becomes 0.8; a finite value is clamped, so 1.5 becomes 1.
  p.MasterVolume=float.IsFinite(p.MasterVolume)?Math.Clamp(p.MasterVolume,0f,1f):.8f;
  p.OutputDeviceId??="";
  foreach(var b in p.Banks)if(string.IsNullOrWhiteSpace(b.Name))b.Name="Bank";
  if(!p.Banks.Any(b=>b.Id==p.StartBankId))p.StartBankId=p.Banks[0].Id;
  var hotkeys=new HashSet<int>();
  // Carts are visited in bank order, so the first cart keeps a hotkey and any later duplicate, or
  // any unsupported hotkey, is reset to 0.
  foreach(var c in p.Banks.SelectMany(b=>b.Carts))
  {c.Name??="";c.FilePath??="";c.Color??="#b21f57";c.Volume=float.IsFinite(c.Volume)?Math.Clamp(c.Volume,0f,1f):1f;c.FadeOutMs=Math.Clamp(c.FadeOutMs,0,10000);if(c.Hotkey!=0&&(!HotkeyRules.IsSupported(c.Hotkey)||!hotkeys.Add(c.Hotkey)))c.Hotkey=0;}
  p.Midi??=new();p.ProppFrexx??=new();p.Midi.Mappings??=[];p.Midi.DeviceKey??="";p.ProppFrexx.Host??="127.0.0.1";p.ProppFrexx.ProtectedPassword??="";
  p.Midi.Mappings.RemoveAll(m=>m is null||!MidiMappingManager.Valid(m));
  var mappings=new List<MidiMapping>();
  // Order decides which mapping survives: a mapping is dropped when an earlier kept one has the
  // same Id or conflicts with it.
  foreach(var m in p.Midi.Mappings)
   if(!mappings.Any(a=>a.Id==m.Id||MidiMappingManager.Conflicts(a,m)))mappings.Add(m);
  p.Midi.Mappings=mappings;
  // An out-of-range port disables the integration rather than rejecting the whole profile.
  if(p.ProppFrexx.Port is<1 or>65535)p.ProppFrexx.Enabled=false;
  foreach(var c in p.Banks.SelectMany(b=>b.Carts))c.ExternalActionId??="";
  return p;
 }
 public void Save(Profile profile)
 {
  Directory.CreateDirectory(DirectoryPath);
  string backup=FilePath+".pre-1.4.0";
  // Taken at most once and never overwritten; only a parseable file whose root is an object without
  // a "Midi" property is copied.
  if(File.Exists(FilePath)&&!File.Exists(backup))
  {
   // Only JsonException is swallowed; a read error here propagates out of Save before the new file
   // is written.
   try{using var before=JsonDocument.Parse(File.ReadAllText(FilePath));if(before.RootElement.ValueKind==JsonValueKind.Object&&!before.RootElement.TryGetProperty("Midi",out _))File.Copy(FilePath,backup);}
   catch(JsonException){}
  }
  string temp=FilePath+".tmp";
  // Flush(true) pushes the data to disk before the file is swapped into place.
  using(var stream=new FileStream(temp,FileMode.Create,FileAccess.Write,FileShare.None))
  {JsonSerializer.Serialize(stream,profile,Options);stream.Flush(true);}
  if(File.Exists(FilePath))File.Replace(temp,FilePath,FilePath+".bak");
  else File.Move(temp,FilePath);
 }
}
