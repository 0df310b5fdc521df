/*
 * Persists two kinds of streamer configuration as JSON files: one Sparks preference record, and a
 * dictionary of per-effect preferences keyed "game/effect". Each store keeps an in-memory snapshot
 * under a private lock and validates incoming values. Writes go to a ".tmp" file, which then
 * replaces or is moved onto the real file before the snapshot is swapped. The public Save methods
 * hold SyncGate while they run the optional BeforeSave hook, write, and raise Changed. Restore is
 * split in two: RestoreContent only builds JSON text, and AcceptRestore only swaps memory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using ViewerControl.Contracts;
using ViewerControl.Core;

namespace ViewerControl.Desktop {
public sealed class SparksPreferences {
 public int StartingSparks { get; set; }
 public bool RefillEnabled { get; set; }
 public int RefillAmount { get; set; }
 public int IntervalMinutes { get; set; }
 public string Mode { get; set; }
 /// <summary>
 /// These defaults pass Validate: 50 is inside 50–300, the refill equals the start, 30 is inside
 /// 15–120, and the mode is "add".
 /// </summary>
 public SparksPreferences(){StartingSparks=50;RefillEnabled=true;RefillAmount=50;IntervalMinutes=30;Mode="add";}
}
public sealed class SparksSettings {
 /// <summary>
 /// All ranges are inclusive and shared by the loader and Validate.
 /// </summary>
 public const int MinimumAmount=50,MaximumAmount=300,MinimumInterval=15,MaximumInterval=120;
 private readonly object gate=new object();internal object SyncGate=new object();private readonly string file;
 private SparksPreferences value=new SparksPreferences();internal Action BeforeSave;internal event Action Changed;
 /// <summary>
 /// Loading repairs rather than rejects. An out-of-range start resets to 50 (400 becomes 50), while
 /// the interval is clamped (200 becomes 120, 5 becomes 15). Refill and mode are then forced, so
 /// the loaded snapshot passes Validate. A missing file keeps the defaults, and the file is not
 /// rewritten here.
 /// </summary>
 public SparksSettings(string path){file=path;if(File.Exists(file)){var loaded=new JavaScriptSerializer().Deserialize<SparksPreferences>(File.ReadAllText(file));if(loaded==null)throw new InvalidDataException("Missing Sparks settings.");loaded.StartingSparks=loaded.StartingSparks>=MinimumAmount&&loaded.StartingSparks<=MaximumAmount?loaded.StartingSparks:MinimumAmount;loaded.RefillAmount=loaded.StartingSparks;loaded.IntervalMinutes=Math.Max(MinimumInterval,Math.Min(MaximumInterval,loaded.IntervalMinutes));loaded.Mode="add";value=loaded;}}
 /// <summary>
 /// Refill must equal the starting amount, so StartingSparks 100 with RefillAmount 120 is rejected.
 /// </summary>
 internal static void Validate(SparksPreferences preferences){if(preferences==null||preferences.StartingSparks<MinimumAmount||preferences.StartingSparks>MaximumAmount||preferences.RefillAmount!=preferences.StartingSparks||preferences.IntervalMinutes<MinimumInterval||preferences.IntervalMinutes>MaximumInterval||preferences.Mode!="add")throw new ArgumentException("Use one amount of 50–300 Sparks for starting claims and additive refills, with an interval of 15–120 minutes.");}
 /// <summary>
 /// Field-by-field copy keeps callers from mutating the stored snapshot through a returned or
 /// passed object.
 /// </summary>
 private static SparksPreferences Copy(SparksPreferences preferences){return new SparksPreferences{StartingSparks=preferences.StartingSparks,RefillEnabled=preferences.RefillEnabled,RefillAmount=preferences.RefillAmount,IntervalMinutes=preferences.IntervalMinutes,Mode=preferences.Mode};}
 /// <summary>
 /// RestoreContent validates and serializes without touching disk or memory. AcceptRestore neither
 /// validates nor writes; it only replaces the in-memory copy.
 /// </summary>
 public SparksPreferences Read(){lock(gate)return Copy(value);} internal string RestoreContent(SparksPreferences next){Validate(next);return new JavaScriptSerializer().Serialize(Copy(next));} internal void AcceptRestore(SparksPreferences next){lock(gate)value=Copy(next);}
 /// <summary>
 /// BeforeSave runs before the write, while the old file is still in place. If ReplaceSnapshot
 /// throws, Changed is not raised.
 /// </summary>
 public void Save(SparksPreferences preferences){lock(SyncGate){if(BeforeSave!=null)BeforeSave();ReplaceSnapshot(preferences);var handler=Changed;if(handler!=null)handler();}}
 internal void ReplaceSnapshot(SparksPreferences preferences){
  // The null check comes first because Copy dereferences its argument.
  if(preferences==null)throw new ArgumentException("Missing Sparks settings.");var copy=Copy(preferences);Validate(copy);
  // The snapshot changes only after the file operation succeeds, so a failed write leaves memory
  // matching the last saved file. CreateDirectory covers the first run.
  lock(gate){Directory.CreateDirectory(Path.GetDirectoryName(file));File.WriteAllText(file+".tmp",new JavaScriptSerializer().Serialize(copy));if(File.Exists(file))File.Replace(file+".tmp",file,null);else File.Move(file+".tmp",file);value=copy;}}
}
public sealed class EffectPreferences { public int Price { get; set; } public int CooldownMs { get; set; } public bool Enabled { get; set; } public Dictionary<string,object> Parameters { get; set; } }
public sealed class EffectProfile { public int Schema { get; set; } public string GameId { get; set; } public Dictionary<string,EffectPreferences> Effects { get; set; } }
public sealed class StreamerSettings {
 private readonly object gate=new object(); internal object SyncGate=new object(); private readonly string file; private Dictionary<string,EffectPreferences> entries=new Dictionary<string,EffectPreferences>(); internal Action BeforeSave;
 internal event Action Changed;
 /// <summary>
 /// Revision increments after each successful batch save, AcceptRestore and ReplaceSnapshot, so
 /// readers can compare values to detect changes.
 /// </summary>
 public int Revision { get { lock(gate)return revision; } }
 /// <summary>
 /// Only keys with this prefix are exported or accepted from a snapshot. Other keys are always
 /// carried over from the current entries.
 /// </summary>
 internal const string ReleasedPrefix="twilight_princess_dusklight/";
 public const int MinimumPrice=1,MaximumPrice=1000000;private int revision;
 /// <summary>
 /// A file that deserializes to null leaves the dictionary empty. Prices below 1 become 1. The
 /// tp_tiny_army fix is applied in memory only and flagged as pending for PersistPendingMigrations.
 /// </summary>
 public StreamerSettings(string path){file=path;if(File.Exists(file))entries=new JavaScriptSerializer().Deserialize<Dictionary<string,EffectPreferences>>(File.ReadAllText(file))??entries;foreach(var e in entries.Values){if(e!=null&&e.Price<1)e.Price=1;}pendingTinyArmyMigration=NormalizeTinyArmySnapshot(entries);}
 /// <summary>
 /// True while memory differs from disk only by the tp_tiny_army amount. Any full write or restore
 /// clears it.
 /// </summary>
 private bool pendingTinyArmyMigration;
 /// <summary>
 /// For example, game "g" and effect "e" give "g/e".
 /// </summary>
 private static string Key(string game,string effect){return game+"/"+effect;}
 private static bool NormalizeTinyArmy(string key,EffectPreferences value){
  if(key!="twilight_princess_dusklight/tp_tiny_army"||value==null||value.Parameters==null)return false;
  // object.Equals matches only a boxed int 1, so a long 1 or the string "1" is overwritten. A
  // missing amount is added. Returns true only when something changed.
  object raw;if(value.Parameters.TryGetValue("amount",out raw)&&object.Equals(raw,1))return false;value.Parameters["amount"]=1;return true;
 }
 private static bool NormalizeTinyArmySnapshot(Dictionary<string,EffectPreferences> values){
  EffectPreferences value;return values.TryGetValue("twilight_princess_dusklight/tp_tiny_army",out value)&&NormalizeTinyArmy("twilight_princess_dusklight/tp_tiny_army",value);
 }
 public EffectPreferences Read(string game,EffectDefinition effect){
  // A missing entry reads as enabled, price 1, with the effect's own cooldown. Each schema field
  // takes its stored value if Valid, otherwise the default. Stored parameters not in the schema
  // are dropped. The result is always a fresh object.
  lock(gate){EffectPreferences stored;entries.TryGetValue(Key(game,effect.EffectId),out stored);var result=new EffectPreferences{Enabled=stored==null||stored.Enabled,Price=stored==null?1:Math.Max(1,stored.Price),CooldownMs=stored==null?effect.CooldownMs:stored.CooldownMs,Parameters=new Dictionary<string,object>()};foreach(var field in ParameterSchemaReader.Read(effect.ParameterSchema)){object raw=null;if(stored!=null&&stored.Parameters!=null)stored.Parameters.TryGetValue(field.Name,out raw);if(!Valid(field,raw))raw=field.Type=="integer"?(object)field.DefaultInteger:field.DefaultChoice;result.Parameters[field.Name]=raw;}NormalizeTinyArmy(Key(game,effect.EffectId),result);return result;}
 }
 private static bool Valid(ParameterField field,object value){
  // The value must be a boxed int inside the inclusive range and divisible by MultipleOf. With
  // 1–10 and multiple 2, 4 passes, 5 fails, and a long 4 fails.
  if(field.Type=="integer")return value is int&&(int)value>=field.Minimum&&(int)value<=field.Maximum&&(int)value%field.MultipleOf==0;
  return value is string&&field.Choices.Any(c=>c.Value==(string)value);
 }
 /// <summary>
 /// Unlike Read, this throws instead of substituting defaults. Because the parameter count must
 /// equal the field count, extra keys are rejected. The cooldown ceiling of 86,400,000 ms is 24
 /// hours.
 /// </summary>
 private static void Validate(EffectDefinition effect,EffectPreferences value){
  if(value==null)throw new InvalidDataException("Missing effect settings.");
  if(value.Price<MinimumPrice||value.Price>MaximumPrice)throw new InvalidDataException("Price must be a whole number from 1 to 1,000,000.");
  if(value.CooldownMs<0||value.CooldownMs>86400000)throw new InvalidDataException("Cooldown is outside the supported range.");
  var fields=ParameterSchemaReader.Read(effect.ParameterSchema);
  if(value.Parameters==null||value.Parameters.Count!=fields.Count||fields.Any(f=>!value.Parameters.ContainsKey(f.Name)||!Valid(f,value.Parameters[f.Name])))throw new InvalidDataException("Effect parameters must match the game's supported limits.");
 }
 public void Save(string game,EffectDefinition effect,EffectPreferences value){SaveBatch(game,new[]{effect},new Dictionary<string,EffectPreferences>{{effect.EffectId,value}});}
 /// <summary>
 /// Same ordering as the Sparks Save: hook, write, then Changed only on success.
 /// </summary>
 public void SaveBatch(string game,IEnumerable<EffectDefinition> catalog,Dictionary<string,EffectPreferences> changes){lock(SyncGate){if(BeforeSave!=null)BeforeSave();SaveBatchCore(game,catalog,changes);var handler=Changed;if(handler!=null)handler();}}
 private void SaveBatchCore(string game,IEnumerable<EffectDefinition> catalog,Dictionary<string,EffectPreferences> changes){
  if(string.IsNullOrWhiteSpace(game)||changes==null||changes.Count==0)throw new InvalidDataException("Choose at least one effect.");
  // ToDictionary throws if the catalog repeats an EffectId.
  var known=catalog.ToDictionary(e=>e.EffectId);
  // A JSON round trip deep-copies the changes, so normalization never mutates the caller's objects
  // and they are never aliased into entries.
  var copy=new JavaScriptSerializer().Deserialize<Dictionary<string,EffectPreferences>>(new JavaScriptSerializer().Serialize(changes));
  // Every change is checked before any write, so one bad entry rejects the whole batch.
  // Normalization runs before Validate, so tp_tiny_army must accept amount 1.
  foreach(var c in copy){EffectDefinition e;if(!known.TryGetValue(c.Key,out e))throw new InvalidDataException("Unknown effect in this game: "+c.Key);NormalizeTinyArmy(Key(game,c.Key),c.Value);Validate(e,c.Value);}
  // Entries are reloaded from the written file, so memory holds exactly what the serializer
  // produced. Clearing the flag is correct because the merged copy already carried the normalized
  // in-memory entry.
  lock(gate){var next=new Dictionary<string,EffectPreferences>(entries);foreach(var c in copy)next[Key(game,c.Key)]=c.Value;Directory.CreateDirectory(Path.GetDirectoryName(file));var tmp=file+".tmp";File.WriteAllText(tmp,new JavaScriptSerializer().Serialize(next));if(File.Exists(file))File.Replace(tmp,file,null);else File.Move(tmp,file);entries=new JavaScriptSerializer().Deserialize<Dictionary<string,EffectPreferences>>(File.ReadAllText(file));pendingTinyArmyMigration=false;revision++;}}
 internal Dictionary<string,EffectPreferences> ExportSnapshot(){lock(gate)return Clone(entries.Where(p=>p.Key.StartsWith(ReleasedPrefix,StringComparison.Ordinal)).ToDictionary(p=>p.Key,p=>p.Value));}
 /// <summary>
 /// The result is the validated incoming released entries plus the current unreleased ones,
 /// serialized. No state changes.
 /// </summary>
 internal string RestoreContent(Dictionary<string,EffectPreferences> source){var next=ValidateSnapshot(source);lock(gate){foreach(var kv in entries)if(!kv.Key.StartsWith(ReleasedPrefix,StringComparison.Ordinal))next[kv.Key]=kv.Value;return new JavaScriptSerializer{MaxJsonLength=1048576}.Serialize(next);}}
 internal void AcceptRestore(Dictionary<string,EffectPreferences> source){var next=ValidateSnapshot(source);lock(gate){foreach(var kv in entries)if(!kv.Key.StartsWith(ReleasedPrefix,StringComparison.Ordinal))next[kv.Key]=kv.Value;entries=next;pendingTinyArmyMigration=false;revision++;}}
 private static Dictionary<string,EffectPreferences> Clone(Dictionary<string,EffectPreferences> source){var s=new JavaScriptSerializer{MaxJsonLength=1048576};return s.Deserialize<Dictionary<string,EffectPreferences>>(s.Serialize(source));}
 /// <summary>
 /// This applies structural limits only, with no schema: at most 1000 entries, keys up to 180
 /// characters, at most 12 parameters, parameter names up to 80 characters, and int or string
 /// values with strings up to 256 characters. The count is checked again because normalization may
 /// add "amount", so 12 parameters without it become 13 and fail.
 /// </summary>
 internal static Dictionary<string,EffectPreferences> ValidateSnapshot(Dictionary<string,EffectPreferences> source){if(source==null||source.Count>1000)throw new InvalidDataException("Invalid account effect settings.");var next=Clone(source);foreach(var kv in next){var e=kv.Value;if(!kv.Key.StartsWith(ReleasedPrefix,StringComparison.Ordinal)||kv.Key.Length>180||e==null||e.Price<MinimumPrice||e.Price>MaximumPrice||e.CooldownMs<0||e.CooldownMs>86400000||e.Parameters==null||e.Parameters.Count>12)throw new InvalidDataException("Invalid account effect settings.");foreach(var p in e.Parameters)if(p.Key.Length>80||(!(p.Value is int)&&!(p.Value is string))||(p.Value is string&&((string)p.Value).Length>256))throw new InvalidDataException("Invalid account effect parameters.");NormalizeTinyArmy(kv.Key,e);if(e.Parameters.Count>12)throw new InvalidDataException("Invalid account effect parameters.");}return next;}
 /// <summary>
 /// Keys are looked up in the catalog as they stand. Null or unknown entries are dropped. Price and
 /// cooldown are clamped rather than rejected, and parameters are rebuilt from the schema with
 /// defaults.
 /// </summary>
 internal static Dictionary<string,EffectPreferences> NormalizeLegacySnapshot(Dictionary<string,EffectPreferences> source,Dictionary<string,EffectDefinition> catalog){var next=new Dictionary<string,EffectPreferences>();foreach(var kv in source){EffectDefinition e;if(kv.Value==null||!catalog.TryGetValue(kv.Key,out e))continue;var legacy=kv.Value;var result=new EffectPreferences{Price=Math.Max(1,Math.Min(MaximumPrice,legacy.Price)),CooldownMs=Math.Max(0,Math.Min(86400000,legacy.CooldownMs)),Enabled=legacy.Enabled,Parameters=new Dictionary<string,object>()};foreach(var field in ParameterSchemaReader.Read(e.ParameterSchema)){object raw=null;if(legacy.Parameters!=null)legacy.Parameters.TryGetValue(field.Name,out raw);result.Parameters[field.Name]=Valid(field,raw)?raw:field.Type=="integer"?(object)field.DefaultInteger:field.DefaultChoice;}next[kv.Key]=result;}NormalizeTinyArmySnapshot(next);return next;}
 /// <summary>
 /// Edits the raw JSON as generic dictionaries, so only the amount changes and every other stored
 /// field is kept. It throws if the entry or its parameters are missing on disk.
 /// </summary>
 internal void PersistPendingMigrations(){
  lock(gate){
   if(!pendingTinyArmyMigration)return;var serializer=new JavaScriptSerializer{MaxJsonLength=1048576};
   var root=serializer.Deserialize<Dictionary<string,object>>(File.ReadAllText(file));
   object raw;if(root==null||!root.TryGetValue("twilight_princess_dusklight/tp_tiny_army",out raw))throw new InvalidDataException("Tiny Army settings changed before migration.");
   var effect=raw as Dictionary<string,object>;if(effect==null||!effect.TryGetValue("Parameters",out raw))throw new InvalidDataException("Tiny Army parameters changed before migration.");
   var parameters=raw as Dictionary<string,object>;if(parameters==null)throw new InvalidDataException("Invalid Tiny Army parameters.");
   // If the file already holds amount 1, the flag is cleared without writing.
   if(parameters.TryGetValue("amount",out raw)&&object.Equals(raw,1)){pendingTinyArmyMigration=false;return;}
   parameters["amount"]=1;
   Directory.CreateDirectory(Path.GetDirectoryName(file));var tmp=file+".tmp";File.WriteAllText(tmp,serializer.Serialize(root));
   if(File.Exists(file))File.Replace(tmp,file,null);else File.Move(tmp,file);
   pendingTinyArmyMigration=false;
  }
 }
 /// <summary>
 /// Works like RestoreContent and AcceptRestore combined, but also writes the merged result to disk
 /// before swapping memory.
 /// </summary>
 internal void ReplaceSnapshot(Dictionary<string,EffectPreferences> source){var next=ValidateSnapshot(source);lock(gate){foreach(var kv in entries)if(!kv.Key.StartsWith(ReleasedPrefix,StringComparison.Ordinal))next[kv.Key]=kv.Value;Directory.CreateDirectory(Path.GetDirectoryName(file));var tmp=file+".tmp";File.WriteAllText(tmp,new JavaScriptSerializer{MaxJsonLength=1048576}.Serialize(next));if(File.Exists(file))File.Replace(tmp,file,null);else File.Move(tmp,file);entries=next;pendingTinyArmyMigration=false;revision++;}}
 /// <summary>
 /// Read re-enters gate, which Monitor allows. Every catalog effect is exported with its effective
 /// values, defaults included.
 /// </summary>
 public string ExportProfile(string game,IEnumerable<EffectDefinition> catalog){lock(gate){var s=new JavaScriptSerializer();return s.Serialize(new EffectProfile{Schema=1,GameId=game,Effects=catalog.ToDictionary(e=>e.EffectId,e=>Read(game,e))});}}
 public static Dictionary<string,EffectPreferences> ReadProfile(string json,string game,IEnumerable<EffectDefinition> catalog){
  // Rejects blank text or text longer than 1,000,000 characters.
  if(string.IsNullOrWhiteSpace(json)||json.Length>MaximumPrice)throw new InvalidDataException("Choose a Viewer Link profile smaller than 1 MB.");
  // Any deserialization failure is reported as InvalidDataException.
  EffectProfile profile;try{profile=new JavaScriptSerializer().Deserialize<EffectProfile>(json);}catch(Exception){throw new InvalidDataException("This is not a valid Viewer Link effect profile.");}
  if(profile==null||profile.Schema!=1||profile.GameId!=game||profile.Effects==null||profile.Effects.Count==0)throw new InvalidDataException("The profile must be for this game and use Viewer Link profile format 1.");
  var known=catalog.ToDictionary(e=>e.EffectId);EffectDefinition effect;
  foreach(var kv in profile.Effects){if(!known.TryGetValue(kv.Key,out effect))throw new InvalidDataException("Profile includes an unknown effect: "+kv.Key);NormalizeTinyArmy(Key(game,kv.Key),kv.Value);Validate(effect,kv.Value);}
  // Returns the profile's own dictionary after in-place normalization; nothing is saved here.
  return profile.Effects;
 }
 /// <summary>
 /// Mode 0 sets the price, 1 adds to it, 2 takes a percentage and 3 multiplies. Any other mode
 /// yields -1, which fails the range check. For example, with 150: mode 2 at 10 gives 15, and mode
 /// 3 at 1.5 gives 225. A midpoint rounds away from zero, so 5 × 0.5 gives 3. Mode 1 at 0.5 gives
 /// 150.5 and throws.
 /// </summary>
 public static int AdjustPrice(int current,int mode,decimal amount){if((mode==2||mode==3)&&amount<=0)throw new InvalidDataException("Multiplier must be greater than zero.");decimal value=mode==3?decimal.Round(current*amount,0,MidpointRounding.AwayFromZero):mode==2?decimal.Round(current*amount/100m,0,MidpointRounding.AwayFromZero):mode==1?current+amount:mode==0?amount:-1;if(value<MinimumPrice||value>MaximumPrice||value!=decimal.Truncate(value))throw new InvalidDataException("Every resulting price must be a whole number from 1 to 1,000,000.");return (int)value;}
 /// <summary>
 /// Checks duration_seconds, then duration_ms, then duration, falling back to DurationMs. The
 /// checked multiply throws OverflowException past int range, for example at 3,000,000 seconds.
 /// </summary>
 public static int Duration(EffectDefinition effect,Dictionary<string,object> parameters){object raw;if(parameters.TryGetValue("duration_seconds",out raw))return checked(Convert.ToInt32(raw)*1000);if(parameters.TryGetValue("duration_ms",out raw))return Convert.ToInt32(raw);if(parameters.TryGetValue("duration",out raw))return checked(Convert.ToInt32(raw)*1000);return effect.DurationMs;}
}
}
