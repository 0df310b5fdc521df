/*
 * Stores per-game executable or ROM paths in a JSON file and checks each path before saving it,
 * alongside small desktop UI and data types. GameLaunchStore reads the file once, in its
 * constructor. A read failure is kept in LoadError rather than thrown. Save and SaveRom each copy
 * the in-memory map, write a temp file, put it in place of the real file, and only then adopt the
 * copy. ConnectionGlow paints a status dot, and the profile and listing classes hold values in
 * readonly fields.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Net.Sockets;
using System.Security;
using System.Text;
using System.Windows.Forms;
using System.Web.Script.Serialization;
namespace ViewerControl.Desktop{
public sealed class GameLaunchStore{
 /// <summary>
 /// paths starts empty, so Read still works when the file is missing or cannot be read.
 /// </summary>
 readonly string file; Dictionary<string,string> paths=new Dictionary<string,string>(); public string LoadError{get;private set;}
 /// <summary>
 /// A null result from deserialising falls back to the empty map. Any exception leaves the map
 /// empty and sets LoadError instead of failing construction.
 /// </summary>
 public GameLaunchStore(string path){file=path;try{if(File.Exists(file))paths=new JavaScriptSerializer().Deserialize<Dictionary<string,string>>(File.ReadAllText(file))??paths;}catch(Exception e){LoadError="Saved game paths could not be read: "+e.Message;}}
 /// <summary>
 /// Returns an empty string, never null, for a null game or an unknown key.
 /// </summary>
 public string Read(string game){string p;return game!=null&&paths.TryGetValue(game,out p)?p:"";}
 /// <summary>
 /// Rejects blank, relative or non-.exe paths before touching the disk, so "game.exe" fails as not
 /// rooted. The working directory is set to the executable's folder.
 /// </summary>
 public static ProcessStartInfo StartInfo(string path){if(string.IsNullOrWhiteSpace(path)||!Path.IsPathRooted(path)||!string.Equals(Path.GetExtension(path),".exe",StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("Choose the game's Windows executable (.exe).");path=Path.GetFullPath(path);if(!File.Exists(path))throw new FileNotFoundException("Game executable was moved or deleted. Choose Game to update its path.",path);return new ProcessStartInfo{FileName=path,WorkingDirectory=Path.GetDirectoryName(path),UseShellExecute=false,WindowStyle=ProcessWindowStyle.Normal};}
 /// <summary>
 /// Edits a copy, so a failed write leaves paths unchanged. If the earlier load failed, the
 /// unreadable file is first copied aside with a tick-count suffix rather than silently
 /// overwritten. The value stored is the normalised full path from StartInfo.
 /// </summary>
 public void Save(string game,string path){if(string.IsNullOrWhiteSpace(game))throw new InvalidDataException("Select a game first.");var start=StartInfo(path);var next=new Dictionary<string,string>(paths);next[game]=start.FileName;Directory.CreateDirectory(Path.GetDirectoryName(file));if(LoadError!=null&&File.Exists(file))File.Copy(file,file+".unreadable-"+DateTime.UtcNow.Ticks,false);var temp=file+".tmp";File.WriteAllText(temp,new JavaScriptSerializer().Serialize(next));
  // File.Replace needs an existing target, so Move is used when none exists. LoadError is cleared
  // only after the write succeeds.
  if(File.Exists(file))File.Replace(temp,file,null);else File.Move(temp,file);paths=next;LoadError=null;}
 public static string RomPath(string path){
  // Extension and existence are checked before the file is opened.
  if(string.IsNullOrWhiteSpace(path)||!Path.IsPathRooted(path)||!string.Equals(Path.GetExtension(path),".nds",StringComparison.OrdinalIgnoreCase)||!File.Exists(path))throw new InvalidDataException("Choose your own extracted HeartGold or SoulSilver .nds ROM.");
  // Header-only validation only: identity, not effect authorization, is what this selector proves.
  using(var stream=File.OpenRead(path)){if(stream.Length<512)throw new InvalidDataException("The ROM header is incomplete.");stream.Position=12;var code=new byte[4];if(stream.Read(code,0,4)!=4)throw new InvalidDataException("Cannot read ROM header.");var game=Encoding.ASCII.GetString(code);if(game!="IPGE"&&game!="IPKE")throw new InvalidDataException("Choose a HeartGold or SoulSilver ROM; effects still require a verified full-file hash.");}
  // Callers receive and store the normalised full path, not the text they supplied.
  return Path.GetFullPath(path);
 }
 /// <summary>
 /// Same copy, backup and temp-file write as Save, but accepted only for the key "pokemon_hgss".
 /// </summary>
 public void SaveRom(string game,string path){if(game!="pokemon_hgss")throw new InvalidDataException("ROM selection is only available for HGSS.");path=RomPath(path);var next=new Dictionary<string,string>(paths);next[game]=path;Directory.CreateDirectory(Path.GetDirectoryName(file));if(LoadError!=null&&File.Exists(file))File.Copy(file,file+".unreadable-"+DateTime.UtcNow.Ticks,false);var temp=file+".tmp";File.WriteAllText(temp,new JavaScriptSerializer().Serialize(next));if(File.Exists(file))File.Replace(temp,file,null);else File.Move(temp,file);paths=next;LoadError=null;}
 /// <summary>
 /// Matches candidates by process name, then compares each main module path case-insensitively, so
 /// the argument needs to be a full path. Processes whose module cannot be read are skipped, and
 /// every process is disposed.
 /// </summary>
 public static bool IsRunning(string path){foreach(var process in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(path))){using(process){try{if(string.Equals(process.MainModule.FileName,path,StringComparison.OrdinalIgnoreCase))return true;}catch(Win32Exception){}catch(InvalidOperationException){}}}return false;}
}
// A signal light, not a button.
internal sealed class ConnectionGlow:RalmevelSurface{bool connected;public ConnectionGlow(){TabStop=false;Size=new Size(14,14);Connected=false;}
 /// <summary>
 /// Keeps the accessible name in step with the colour state and repaints.
 /// </summary>
 public bool Connected{get{return connected;}set{connected=value;AccessibleName=value?"Game connected: green":"Game not connected: red";Invalidate();}}
 Color tone=RalmevelUi.Coral;public Color Tone{get{return tone;}set{if(tone==value)return;tone=value;Invalidate();}}
 /// <summary>
 /// The 14-pixel halo is drawn only when connected. The 8-pixel core is always drawn, centred on
 /// the control.
 /// </summary>
 protected override void OnPaint(PaintEventArgs e){var g=e.Graphics;RalmevelUi.Smooth(g);var cx=Width/2f;var cy=Height/2f;if(connected)using(var halo=new SolidBrush(Color.FromArgb(60,tone)))g.FillEllipse(halo,cx-7,cy-7,14,14);using(var core=new SolidBrush(tone))g.FillEllipse(core,cx-4,cy-4,8,8);}}
public sealed class StreamerAccountProfile{public readonly string StreamerId,DisplayName,Avatar,ChannelId,Provider;public readonly Dictionary<string,object>[] Accounts;public readonly bool Linked,Verified,Ambiguous,Available,Checked;
 public StreamerAccountProfile(string streamerId,string displayName,string avatar,string channelId,bool linked,bool verified,bool ambiguous,bool available,bool checkedAccount,string provider="twitch",Dictionary<string,object>[] accounts=null){StreamerId=streamerId;DisplayName=displayName;Avatar=avatar;ChannelId=channelId;Provider=provider;Accounts=accounts??new Dictionary<string,object>[0];Linked=linked;Verified=verified;Ambiguous=ambiguous;Available=available;Checked=checkedAccount;}
 /// <summary>
 /// Copies every value except Available, which becomes false, and Checked, which becomes true.
 /// </summary>
 public StreamerAccountProfile Offline(){return new StreamerAccountProfile(StreamerId,DisplayName,Avatar,ChannelId,Linked,Verified,Ambiguous,false,true,Provider,Accounts);}}
public sealed class DirectoryListingStatus{public readonly string StreamerId,Reason,DirectoryUrl;public readonly bool Listed,Eligible;internal readonly string Context;internal DirectoryListingStatus(string identity,bool listed,bool eligible,string reason,string url,string context){StreamerId=identity;Listed=listed;Eligible=eligible;Reason=reason;DirectoryUrl=url;Context=context;}}
}
