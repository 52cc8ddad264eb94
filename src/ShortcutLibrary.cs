/*
 * Maintains the organizer's library: the entries, the ordered groups, each group's layout and
 * page, the role-to-group map, launch counts and panel flags. The constructor loads all of it from
 * library.xml and upgrades older group schemes. Save rewrites the whole file after each change.
 * Mutating methods copy the current collection, change the copy, call Save, and only then swap the
 * copy into the field, so a failed write leaves memory unchanged; most of them lock the instance.
 * An entry refers to an outside source, a copy or link in the store, or an item moved off a
 * desktop, and LaunchPath resolves each to the path actually opened.
 */
using Microsoft.Win32.SafeHandles;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Text;
using System.Windows.Input;
using System.Xml.Linq;
using Trash = Microsoft.VisualBasic.FileIO.FileSystem;

namespace MelmeNo {
 sealed class ShortcutLibrary {
  /// <summary>
  /// Save writes GroupScheme as the groupScheme attribute unless an upgrade is in progress.
  /// FrequentRole is the sortGroups key that names the pinned frequent group.
  /// </summary>
  const string GroupScheme="7",
   FrequentRole="@frequent";
  /// <summary>
  /// These are the Win32 DELETE access right and the flag that opens a reparse point itself rather
  /// than its target, so a deletion removes the link and not what it points to.
  /// </summary>
  const uint DeleteAccess=0x00010000,OpenReparsePoint=0x00200000;
  /// <summary>
  /// Value of the FileDispositionInfo member of FILE_INFO_BY_HANDLE_CLASS, used to mark an open
  /// file for deletion.
  /// </summary>
  const int FileDispositionInfo=4;
  /// <summary>
  /// Used only by DeleteMatchingSource, to hold a delete handle on the exact file that was
  /// compared.
  /// </summary>
  [DllImport("kernel32.dll",CharSet=CharSet.Unicode,SetLastError=true)]
  static extern SafeFileHandle CreateFile(string name,uint access,[MarshalAs(UnmanagedType.U4)] FileShare share,
   IntPtr security,[MarshalAs(UnmanagedType.U4)] FileMode mode,uint flags,IntPtr template);
  /// <summary>
  /// With FileDispositionInfo, sets a one-byte flag that deletes the file when its last handle
  /// closes.
  /// </summary>
  [DllImport("kernel32.dll",SetLastError=true)]
  static extern bool SetFileInformationByHandle(SafeFileHandle file,int infoClass,ref byte info,uint size);
  /// <summary>
  /// Name of the hidden folder created beside desktop items on another volume. Items with this name
  /// are never offered for tidying.
  /// </summary>
  const string RedirectedArchive=".dalleRix-桌面收纳";

  /// <summary>
  /// library.xml inside the folder given to the constructor. Save writes beside it through a .tmp
  /// file.
  /// </summary>
  readonly string storageFile;
  /// <summary>
  /// Root of the store. Each entry with a stored file gets its own subfolder here, named by its id.
  /// </summary>
  readonly string copyFolder;
  /// <summary>
  /// Full desktop paths without a trailing separator, compared case-insensitively, so they match
  /// Path.GetDirectoryName of an item lying directly on a desktop.
  /// </summary>
  readonly HashSet<string> desktopFolders;
  /// <summary>
  /// First desktop path passed in. Items are released back here, and it may be null or empty.
  /// </summary>
  readonly string userDesktop;
  /// <summary>
  /// Set once the browser-shortcut restore has run, and persisted as edgeDesktopRestored.
  /// </summary>
  bool desktopBrowserRestored;
  /// <summary>
  /// When set, Save writes this older scheme number, so a crash during an upgrade makes the next
  /// load run the upgrade again.
  /// </summary>
  string incompleteScheme;
  /// <summary>
  /// Replaced, never edited, after construction, so an enumeration that already holds the list sees
  /// a stable snapshot.
  /// </summary>
  volatile List<ShortcutEntry> entries=new List<ShortcutEntry>();
  /// <summary>
  /// Group name to page. Groups missing here belong to the 应用 page.
  /// </summary>
  volatile Dictionary<string,string> groupPages=new Dictionary<string,string>();
  /// <summary>
  /// Starts from the classifier's default groups and is kept when the saved file lists none.
  /// </summary>
  volatile List<string> categories=DesktopClassifier.Groups.ToList();
  Dictionary<string,string> sortGroups=new Dictionary<string,string>();
  /// <summary>
  /// Launch counts keyed by whatever string callers pass to RecordLaunch. Only positive counts
  /// survive a reload.
  /// </summary>
  volatile Dictionary<string,long> launchCounts=new Dictionary<string,long>();
  volatile Dictionary<string,GroupView> views=new Dictionary<string,GroupView>();
  /// <summary>
  /// Entry id to file name inside AlbumFolder, used by StoredFilePath once a picture has moved
  /// there.
  /// </summary>
  volatile Dictionary<Guid,string> albumFiles=new Dictionary<Guid,string>();

  /// <summary>
  /// Compares the two read buffers in StreamsMatch. It is only called with a count no larger than
  /// either buffer.
  /// </summary>
  [DllImport("msvcrt.dll",CallingConvention=CallingConvention.Cdecl)]
  static extern int memcmp(byte[] first,byte[] second,UIntPtr count);

  /// <summary>
  /// The current user's desktop comes first, so it becomes userDesktop. The shared desktop is only
  /// scanned.
  /// </summary>
  public ShortcutLibrary(string folder):
   this(folder,Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
    Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory)) {}
  /// <summary>
  /// Defaults set here hold for a new library and for a file missing the matching attributes, for
  /// example volume keys on.
  /// </summary>
  internal ShortcutLibrary(string folder,params string[] desktopPaths) {
   userDesktop=desktopPaths.FirstOrDefault();
   VolumeKeysEnabled=true;
   // For example "D:\Desk\" and "d:\desk" collapse to one entry, because trailing separators are
   // trimmed and comparison ignores case.
   desktopFolders=new HashSet<string>(desktopPaths.Where(path=>!string.IsNullOrEmpty(path))
    .Select(path=>new DirectoryInfo(path).FullName.TrimEnd(Path.DirectorySeparatorChar)),
    StringComparer.OrdinalIgnoreCase);
   storageFile=Path.Combine(folder,"library.xml");
   copyFolder=Path.Combine(folder,"Shortcuts");
   Gesture=ShortcutGesture.Default;
   // A new library saves nothing yet. Every default group maps its own role to itself, the
   // frequent group is pinned first, and the file groups are added.
   if(!File.Exists(storageFile)) {
    desktopBrowserRestored=true;
    sortGroups=categories.ToDictionary(name=>name);
    AddFrequentGroup(categories,sortGroups);
    ConfigureFileGroups();
    return;
   }

   // Malformed XML or a wrong root element throws out of the constructor, and no partial library
   // is built.
   XElement document=XElement.Load(storageFile);
   if(document.Name!="library")
    throw new InvalidDataException("快捷方式库的格式无法识别。");

   // Elements on a sequence yields nothing when usage is missing. Keys that are empty and counts
   // that are unparsable, zero or negative are dropped.
   foreach(var app in (document.Elements("usage")).Elements("app")) {
    string key=(string)app.Attribute("key");
    long count;
    if(!string.IsNullOrEmpty(key) && long.TryParse((string)app.Attribute("count"),out count) && count>0)
     launchCounts[key]=count;
   }
   // Each flag is on only for one exact value, so a missing attribute gives the default. Volume
   // keys are the exception and stay on unless "off".
   desktopBrowserRestored=(string)document.Attribute("edgeDesktopRestored")=="yes";
   StartupInitialized=(string)document.Attribute("startupConfigured")=="yes";
   DesktopHintMuted=(string)document.Attribute("desktopHint")=="off";
   WebsiteHintMuted=(string)document.Attribute("websiteHint")=="off";
   GuideSeen=(string)document.Attribute("shortcutGuide")=="seen";
   MinimizeAfterOpen=(string)document.Attribute("afterOpen")=="tray";
   VolumeKeysEnabled=(string)document.Attribute("volumeKeys")!="off";
   ExitOnClose=(string)document.Attribute("closeMode")=="exit";
   // Names are trimmed, and empty or case-insensitively repeated names are dropped, keeping the
   // first. An empty result keeps the default groups.
   var savedCategories=((document.Element("categories")??new XElement("categories"))
    .Elements("category").Select(node=>node.Value.Trim()).Where(name=>name.Length!=0).Distinct(StringComparer.OrdinalIgnoreCase)
    ).ToList();
   if(savedCategories.Count!=0) categories=savedCategories;
   // Each category node also carries its layout, an optional page (only 文件 or 网址 are accepted),
   // and sortAs. sortAs holds '|'-joined role keys that now point at this group.
   foreach(var categoryNode in document.Descendants("category")) {
    views[categoryNode.Value.Trim()]=GroupView.Read(categoryNode);
    string page=(string)categoryNode.Attribute("page");
    if(page=="文件" || page=="网址") groupPages[categoryNode.Value.Trim()]=page;
    string originalGroups=(string)categoryNode.Attribute("sortAs");
    if(!string.IsNullOrEmpty(originalGroups) && categories.Contains(categoryNode.Value.Trim()))
     foreach(string role in originalGroups.Split('|')) sortGroups[role]=categoryNode.Value.Trim();
   }

   var gesture=document.Element("gesture");
   ModifierKeys modifiers;
   int virtualKey;
   // The saved gesture is used only when the modifiers parse and contain nothing but Alt, Control
   // and Shift; otherwise the default stays.
   if(gesture!=null && Enum.TryParse((string)gesture.Attribute("modifiers"),out modifiers)
    && (modifiers & ~(ModifierKeys.Alt|ModifierKeys.Control|ModifierKeys.Shift))==0) {
    int.TryParse((string)gesture.Attribute("key"),out virtualKey);
    // A keyboard key is kept only with at least one modifier and a supported key. Otherwise the
    // key is 0, which Save records as the middle mouse button.
    Gesture=new ShortcutGesture(modifiers,modifiers!=default(ModifierKeys) && LaunchHotkey.Supported(virtualKey)?virtualKey:0);
   }
   foreach(var item in document.Elements("shortcut")) {
    string name=(string)item.Attribute("name"),source=(string)item.Attribute("source"),
     preserved=(string)item.Attribute("copy"),stored=(string)item.Attribute("file");
    // A missing or unknown category falls back to the first group instead of failing the load.
    string category=FindCategory((string)item.Attribute("category")) ?? categories[0];
    Guid id;
    // One bad shortcut element fails the whole load. Without a file attribute, only .lnk or .url
    // copies are accepted; with one, any copy marker is allowed.
    if(!Guid.TryParse((string)item.Attribute("id"),out id) || string.IsNullOrWhiteSpace(name)
     || string.IsNullOrWhiteSpace(source)
     || stored!=null && !ValidFileName(stored)
     || stored==null && preserved!=null && preserved!=".lnk" && preserved!=".url")
     throw new InvalidDataException("快捷方式库包含无法读取的项目。");
    string album=(string)item.Attribute("album");
    // An album name is kept only for entries that have a stored file, and only when it is a valid
    // file name.
    if(stored!=null && ValidFileName(album)) albumFiles[id]=album;
    entries.Add(new ShortcutEntry(id,name,source,preserved,category,stored));
   }
   // Schemes 1 and 2 rebuild the groups and scheme 3 adds the frequent group. Both then fall
   // through to UpgradeFileGroups, because their scheme is not 5 to 7.
   string scheme=(string)document.Attribute("groupScheme");
   if(scheme==null || scheme=="1" || scheme=="2") {
    UpgradeGroups();
   } else if(scheme=="3") {
    AddFrequentGroup(categories,sortGroups);
    Save(entries,Gesture);
   }
   // For example, scheme "6" with every file kind mapped only re-checks item kinds. Scheme "4", an
   // unknown scheme, or a missing file role triggers UpgradeFileGroups.
   if((scheme=="5" || scheme=="6" || scheme=="7") && FileKinds.Groups.All(kind=>sortGroups.ContainsKey("@file:"+kind))) {
    if(scheme=="5" || scheme=="6") UpgradeItemKinds();
    return;
   }
   UpgradeFileGroups();
  }

  /// <summary>
  /// Moves 常用软件 to the front, or adds it there when absent because Remove then does nothing, and
  /// maps FrequentRole to it.
  /// </summary>
  static void AddFrequentGroup(List<string> ordered,Dictionary<string,string> roles) {
   ordered.Remove("常用软件");
   ordered.Insert(0,"常用软件");
   roles[FrequentRole]="常用软件";
  }

  /// <summary>
  /// Null when no group holds the frequent role.
  /// </summary>
  internal string FrequentGroup {
   get {
    string group;
    return sortGroups.TryGetValue(FrequentRole,out group)?group:null;
   }
  }

  /// <summary>
  /// Maps a group name from an older default set to the role that replaces it. A current role maps
  /// to itself, and any other name returns null and is treated as custom.
  /// </summary>
  static string RecommendedRole(string name) {
   switch(name) {
    case "聊天工具":
    case "沟通协作": return "聊天沟通";
    case "网络软件":
    case "浏览与网络": return "网络工具";
    case "设计软件":
    case "办公与创作":
    case "美工": return "美工设计";
    case "影音游戏":
    case "娱乐工具": return "游戏娱乐";
    case "常用软件":
    case "软件工具": return "系统工具";
    case "其他文件":
    case "其他项目":
    case "文件资料": return "其他应用";
   }
   return DesktopClassifier.Groups.Contains(name)?name:null;
  }

  /// <summary>
  /// Works on copies and publishes them only after the backup and Save succeed. Custom groups that
  /// hold no entries disappear, and other entries are reclassified by their launch path.
  /// </summary>
  void UpgradeGroups() {
   // A custom group that still holds items survives migration; old default groups map to their new roles.
   var ordered=new List<string>(DesktopClassifier.Groups);
   var names=ordered.ToDictionary(role=>role,role=>role);
   var occupied=new HashSet<string>(entries.Select(entry=>entry.Category));
   var custom=categories.Where(group=>RecommendedRole(group)==null && occupied.Contains(group)).ToList();
   ordered.AddRange(custom);
   var moved=entries.Select(entry=>{
    if(custom.Contains(entry.Category)) return entry;
    string role=DesktopClassifier.Classify(LaunchPath(entry),Path.GetFileName(entry.Source));
    return role==entry.Category?entry:entry.WithCategory(role);
   }).ToList();
   var mapped=new Dictionary<string,GroupView>();
   // Groups already named after a role are visited first, so their layout wins over an older group
   // mapping to the same role. Later claimants are skipped.
   foreach(string category in categories.OrderByDescending(name=>names.ContainsKey(name))) {
    string role=custom.Contains(category)?category:RecommendedRole(category);
    GroupView oldLayout;
    if(role!=null && !mapped.ContainsKey(role) && views.TryGetValue(category,out oldLayout))
     mapped[role]=oldLayout;
   }
   // The backup is written only once, so a rerun never overwrites the pre-upgrade copy.
   string backup=Path.Combine(Path.GetDirectoryName(storageFile),"library.before-seven-groups.xml");
   if(!File.Exists(backup)) File.Copy(storageFile,backup);
   AddFrequentGroup(ordered,names);
   Save(moved,Gesture,ordered,names,mapped);
   categories=ordered;
   entries=moved;
   sortGroups=names;
   views=mapped;
  }

  public IEnumerable<ShortcutEntry> Entries { get { return entries; } }
  /// <summary>
  /// Wraps the current list; a later change swaps in a new list rather than altering the wrapped
  /// one.
  /// </summary>
  public IReadOnlyList<string> Categories { get { return categories.AsReadOnly(); } }
  public ShortcutGesture Gesture { get; private set; }
  internal bool StartupInitialized { get; private set; }
  internal bool GuideSeen { get; private set; }
  internal bool DesktopHintMuted { get; private set; }
  internal bool WebsiteHintMuted { get; private set; }
  public bool MinimizeAfterOpen { get; private set; }
  public bool VolumeKeysEnabled { get; private set; }
  public bool ExitOnClose { get; private set; }

  /// <summary>
  /// Unknown keys count as 0.
  /// </summary>
  public long LaunchCount(string key) {
   long value;
   return launchCounts.TryGetValue(key,out value)?value:0;
  }

  /// <summary>
  /// Counting stops at long.MaxValue instead of overflowing. The new map is published only after it
  /// is saved.
  /// </summary>
  [MethodImpl(MethodImplOptions.Synchronized)]
  public void RecordLaunch(string key) {
   long current=LaunchCount(key);
   if(current==long.MaxValue) return;
   var updated=new Dictionary<string,long>(launchCounts);
   updated[key]=current+1;
   Save(entries,Gesture,null,null,null,null,updated);
   launchCounts=updated;
  }

  /// <summary>
  /// True for any existing file or folder; kind checks happen elsewhere.
  /// </summary>
  public static bool Supports(string path) {
   return File.Exists(path) || Directory.Exists(path);
  }

  /// <summary>
  /// Three cases: an entry with a stored file uses its own folder or album name, and an older copy
  /// without a file name sits flat in the store as id plus extension. Anything else opens its
  /// source directly.
  /// </summary>
  public string LaunchPath(ShortcutEntry entry) {
   if(entry.FileName!=null) return StoredFilePath(entry);
   if(entry.ManagedExtension!=null)
    return Path.Combine(copyFolder,entry.Id.ToString("N")+entry.ManagedExtension);
   return entry.Source;
  }

  static bool IsShortcutFile(string path) {
   string extension=Path.GetExtension(path);
   return string.Equals(extension,".lnk",StringComparison.OrdinalIgnoreCase)
    || string.Equals(extension,".url",StringComparison.OrdinalIgnoreCase);
  }

  /// <summary>
  /// Acts only on a .lnk or .url lying directly in a desktop folder, and returns false otherwise.
  /// The desktop original is deleted only if its bytes equal the stored copy.
  /// </summary>
  public bool ArchiveDesktopSource(string path,ShortcutEntry saved) {
   string fullPath=Path.GetFullPath(path);
   if(!File.Exists(fullPath) || !IsShortcutFile(fullPath)
    || !desktopFolders.Contains(Path.GetDirectoryName(fullPath))) return false;
   DeleteMatchingSource(fullPath,LaunchPath(saved));
   return true;
  }

  /// <summary>
  /// The delete handle is opened first and shares only reading, so no one can write, rename or
  /// delete the file between the comparison and the deletion. The file disappears when the handles
  /// close.
  /// </summary>
  static void DeleteMatchingSource(string source,string restored) {
   using(var handle=CreateFile(source,DeleteAccess,FileShare.Read,IntPtr.Zero,FileMode.Open,
    OpenReparsePoint,IntPtr.Zero)) {
    if(handle.IsInvalid) throw new Win32Exception(Marshal.GetLastWin32Error());
    using(var original=new FileStream(source,FileMode.Open,FileAccess.Read,
     FileShare.Read|FileShare.Delete))
    using(var copy=File.OpenRead(restored)) {
     // On a mismatch nothing is deleted, and the IOException says the original was kept.
     if(!StreamsMatch(original,copy)) throw new IOException("两份文件内容不一致，已保留原件。");
     byte deletePending=1;
     if(!SetFileInformationByHandle(handle,FileDispositionInfo,ref deletePending,1))
      throw new Win32Exception(Marshal.GetLastWin32Error());
    }
   }
  }

  /// <summary>
  /// Also rejects names ending in a dot or space, which Windows would silently trim; for example
  /// "report." fails.
  /// </summary>
  static bool ValidFileName(string name) {
   return !string.IsNullOrWhiteSpace(name) && name!="." && name!=".."
    && name.IndexOfAny(Path.GetInvalidFileNameChars())<0 && !name.EndsWith(".") && !name.EndsWith(" ");
  }

  public string StorageDirectory { get { return copyFolder; } }

  public string IconDirectory {
   get { return Path.Combine(Path.GetDirectoryName(storageFile),"Icons"); }
  }

  public IEnumerable<string> DesktopFolders { get { return desktopFolders; } }

  /// <summary>
  /// Groups without a saved layout get GroupView.Default.
  /// </summary>
  public GroupView ViewFor(string group) {
   GroupView layout;
   return views.TryGetValue(group,out layout)?layout:GroupView.Default;
  }

  // Keep grid/list and sorting local to one group.
  [MethodImpl(MethodImplOptions.Synchronized)]
  public void SetView(string group,GroupView view) {
   // An unknown group is ignored.
   if(FindCategory(group)==null) return;
   var current=ViewFor(group);
   var updated=entries;
   // Leaving automatic order fixes the order currently shown. The group's entries are stored in
   // arranged order after all other entries, so the manual layout starts from what the user saw.
   if(current.Automatic && !view.Automatic)
    updated=entries.Where(e=>e.Category!=group).ToList()
     .Concat(current.Arrange(entries.Where(e=>e.Category==group),LaunchPath)).ToList();
   CommitLayout(group,view,updated);
  }

  /// <summary>
  /// The layout map and entry list are saved together and published together.
  /// </summary>
  void CommitLayout(string group,GroupView view,List<ShortcutEntry> updated) {
   var layouts=new Dictionary<string,GroupView>(views);
   layouts[group]=view;
   Save(updated,Gesture,layout:layouts);
   entries=updated;
   views=layouts;
  }

  [MethodImpl(MethodImplOptions.Synchronized)]
  public void PlaceEntries(ShortcutEntry[] moved,string group,ShortcutEntry anchor,bool after) {
   if(FindCategory(group)==null || moved.Length==0) return;
   var ids=new HashSet<Guid>(moved.Select(e=>e.Id));
   if(anchor!=null && ids.Contains(anchor.Id)) return;
   var current=entries.Where(e=>ids.Contains(e.Id)).ToDictionary(e=>e.Id);
   if(current.Count!=ids.Count) return;
   ValidateMove(current.Values,group);
   var layout=ViewFor(group);
   var visible=layout.Arrange(entries.Where(e=>e.Category==group && !ids.Contains(e.Id)),LaunchPath).ToList();
   // A null anchor appends. For example, visible [A,B,C], anchor B, after true, moving [X] gives
   // [A,B,X,C].
   int anchorIndex=anchor==null?visible.Count:visible.FindIndex(e=>e.Id==anchor.Id);
   if(anchorIndex<0) return;
   visible.InsertRange(anchorIndex+(anchor==null || !after?0:1),
    moved.Select(e=>current[e.Id].Category==group?current[e.Id]:current[e.Id].WithCategory(group)));
   var updated=entries.Where(e=>e.Category!=group && !ids.Contains(e.Id)).ToList();
   updated.AddRange(visible);
   // Dropping on gap slots becomes a deliberate arrangement, like rearranging icons.
   CommitLayout(group,new GroupView(layout.Size,layout.Sort,false,layout.Descending),updated);
  }

  [MethodImpl(MethodImplOptions.Synchronized)]
  public void PlaceCategory(string group,string anchor,bool after) {
   if(anchor==group || !categories.Contains(group) || !categories.Contains(anchor)) return;
   var updated=new List<string>(categories);
   updated.Remove(group);
   updated.Insert(updated.IndexOf(anchor)+(after?1:0),group);
   if(updated.SequenceEqual(categories)) return;
   Save(entries,Gesture,updated);
   categories=updated;
  }

  /// <summary>
  /// Lists items directly in each desktop folder that may be tidied. A missing desktop is skipped
  /// silently; other failures are reported as "folder：message" and the scan continues.
  /// </summary>
  public List<string> DesktopFiles(List<string> errors) {
   var result=new List<string>();
   foreach(string folder in desktopFolders) {
    try {
     foreach(var item in new DirectoryInfo(folder).EnumerateFileSystemInfos())
      if(CanTidyDesktopItem(item)) result.Add(item.FullName);
    } catch(DirectoryNotFoundException) {
    } catch(Exception error) {
     errors.Add(folder+"："+error.Message);
    }
   }
   return result;
  }

  [MethodImpl(MethodImplOptions.Synchronized)]
  public string SortGroup(string role) {
   string group;
   if(sortGroups.TryGetValue(role,out group)) return group;
   group=FindCategory(role) ?? role;
   var updatedCategories=categories.Contains(group)?categories:new List<string>(categories){group};
   var updatedRoles=new Dictionary<string,string>(sortGroups){{role,group}};
   Save(entries,Gesture,updatedCategories,updatedRoles);
   sortGroups=updatedRoles;
   categories=updatedCategories;
   return group;
  }

  /// <summary>
  /// Pictures that still exist, in the picture group's display order.
  /// </summary>
  internal List<ShortcutEntry> OrderedPictures() {
   string group=FileGroup(FileKinds.Images);
   return ViewFor(group).Arrange(
    VisibleEntries().Where(e=>e.Category==group),LaunchPath).ToList();
  }

  /// <summary>
  /// Entries without a stored file always show; those with one show only while that file or folder
  /// exists.
  /// </summary>
  public IEnumerable<ShortcutEntry> VisibleEntries() {
   return entries.Where(item=>item.FileName==null || Supports(LaunchPath(item)));
  }

  [MethodImpl(MethodImplOptions.Synchronized)]
  public ShortcutEntry Import(string path,string category,out bool changed) {
   string source=Path.GetFullPath(path);
   bool folder=Directory.Exists(source);
   // A trailing separator is trimmed from folders but not from a drive root, so "D:\Work\" becomes
   // "D:\Work" while "D:\" stays.
   if(folder && source.Length>Path.GetPathRoot(source).Length) source=source.TrimEnd(Path.DirectorySeparatorChar);
   if(!Supports(source)) throw new FileNotFoundException("请选择文件或文件夹。",source);
   // Anything equal to or inside the store is refused, so the store never imports itself.
   if(string.Equals(source.TrimEnd(Path.DirectorySeparatorChar),copyFolder,
      StringComparison.OrdinalIgnoreCase) || source.StartsWith(copyFolder+Path.DirectorySeparatorChar,
      StringComparison.OrdinalIgnoreCase))
    throw new IOException("这个文件已经在整理器的存储目录内。");
   // The item's kind can override the requested group; for example a picture always goes to the
   // picture file group.
   category=ImportGroup(source,category);
   // .lnk and .url files are copied byte for byte; every other item, folders included, gets a new
   // .lnk pointing at it.
   bool copyLink=!folder && IsShortcutFile(source);

   // Candidates share the source, hold no moved desktop data and still have their stored file.
   var old=entries.Where(e=>string.Equals(e.Source,source,StringComparison.OrdinalIgnoreCase)
    && !e.HoldsOriginalData && File.Exists(LaunchPath(e))).ToList();
   // A copied link matches only an identical stored copy; any other item matches an existing
   // reference. A match means nothing new is stored.
   var match=old.FirstOrDefault(e=>copyLink?FilesMatch(source,LaunchPath(e)):e.IsReference);
   changed=match==null;
   if(match!=null) {
    // A duplicate in a group that no longer accepts its kind is moved to the import group, and the
    // updated entry is returned.
    if(!AcceptsKind(match.Category,FileKinds.Of(source,folder))) {
     MoveToCategory(new[]{match},category);
     changed=true;
     return entries.First(e=>e.Id==match.Id);
    }
    return match;
   }
   // A non-matching older entry for the same source is replaced in place, keeping its name and
   // position, and its old file is deleted after the commit.
   var previous=old.FirstOrDefault();
   string name=!folder && (copyLink || Path.GetExtension(source).Equals(".exe",StringComparison.OrdinalIgnoreCase))
    ?Path.GetFileNameWithoutExtension(source):Path.GetFileName(source);
   // A drive root such as "D:\" has no file name even after trimming, so it falls through to its
   // letter plus 盘.
   if(string.IsNullOrEmpty(name)) name=Path.GetFileName(source.TrimEnd('\\'));
   if(string.IsNullOrEmpty(name)) name=source.Substring(0,1)+"盘";
   // 251 characters plus ".lnk" stays within the 255-character file name limit.
   string fileName=copyLink?Path.GetFileName(source):(name.Length<=251?name:name.Substring(0,251))+".lnk";
   var entry=new ShortcutEntry(Guid.NewGuid(),previous==null?name:previous.Name,source,ShortcutEntry.ReferenceMarker,
    FindCategory(category) ?? categories[0],fileName);
   StoreFile(entry,source,!copyLink,previous);
   if(previous!=null) DeleteCopy(previous);
   return entry;
  }

  [MethodImpl(MethodImplOptions.Synchronized)]
  public ShortcutEntry Materialize(ShortcutEntry entry) {
   entry=entries.First(e=>e.Id==entry.Id);
   if(entry.FileName!=null) return entry;
   string extension=entry.ManagedExtension ?? ".lnk";
   // An entry name that cannot be a file name falls back to the source's base name.
   string fileName=ValidFileName(entry.Name)?entry.Name+extension
    :Path.GetFileNameWithoutExtension(entry.Source)+extension;
   // An old library can contain two entries targeting one path. Keep the newer row discoverable
   // instead of overwriting it; the first materialization must win the canonical file name.
   var stored=new ShortcutEntry(entry.Id,entry.Name,entry.Source,entry.ManagedExtension,entry.Category,fileName);
   // If the id's folder already holds that file, a fresh id gives a fresh folder instead of
   // overwriting it.
   if(File.Exists(LaunchPath(stored)))
    stored=new ShortcutEntry(Guid.NewGuid(),entry.Name,entry.Source,entry.ManagedExtension,entry.Category,fileName);
   // Without a managed copy, LaunchPath(entry) is the source itself, so a new link to it is made;
   // otherwise the older copy is duplicated.
   StoreFile(stored,LaunchPath(entry),entry.ManagedExtension==null,entry);
   DeleteCopy(entry);
   return stored;
  }

  /// <summary>
  /// The file is written before the library records it. Any failure removes what was written,
  /// including the then empty entry folder, and rethrows.
  /// </summary>
  void StoreFile(ShortcutEntry entry,string source,bool createLink,ShortcutEntry previous) {
   string path=LaunchPath(entry);
   string folder=Path.GetDirectoryName(path);
   Directory.CreateDirectory(folder);
   if(File.Exists(path)) throw new IOException("存储目录内有同名文件。");
   try {
    if(createLink) CreateShellLink(source,path);
    else File.Copy(source,path);
    CommitFile(entry,previous);
   } catch {
    DeleteCopy(entry);
    throw;
   }
  }

  [MethodImpl(MethodImplOptions.Synchronized)]
  void CommitFile(ShortcutEntry entry,ShortcutEntry previous) {
   var updated=new List<ShortcutEntry>(entries);
   if(!categories.Contains(entry.Category) || (previous!=null && !updated.Contains(previous)))
    throw new IOException("分组或条目已更改，请重新拖入。");
   if(previous==null) updated.Add(entry);
   else updated[updated.IndexOf(previous)]=entry;
   Save(updated,Gesture);
   entries=updated;
  }

  /// <summary>
  /// Uses the shell's scripting COM object through late binding. A folder target is its own working
  /// directory; a file's working directory is the folder containing it.
  /// </summary>
  static void CreateShellLink(string target,string path) {
   object shell=Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell",true));
   try {
    object link=shell.GetType().InvokeMember("CreateShortcut",System.Reflection.BindingFlags.InvokeMethod,
     null,shell,new object[]{path});
    try {
     link.GetType().InvokeMember("TargetPath",System.Reflection.BindingFlags.SetProperty,null,link,
      new object[]{target});
     link.GetType().InvokeMember("WorkingDirectory",System.Reflection.BindingFlags.SetProperty,null,link,
      new object[]{Directory.Exists(target)?target:Path.GetDirectoryName(target)});
     link.GetType().InvokeMember("Save",System.Reflection.BindingFlags.InvokeMethod,null,link,null);
    } finally {
     Marshal.FinalReleaseComObject(link);
    }
   } finally {
    Marshal.FinalReleaseComObject(shell);
   }
  }

  [MethodImpl(MethodImplOptions.Synchronized)]
  public void Rename(ShortcutEntry entry,string name) {
   entry=Materialize(entry);
   string extension=Path.GetExtension(entry.FileName);
   bool link=!entry.IsFolder && (extension.Equals(".lnk",StringComparison.OrdinalIgnoreCase)
    || extension.Equals(".url",StringComparison.OrdinalIgnoreCase));
   // Link files keep their extension, so "Notes" becomes "Notes.lnk". Other files take the name as
   // typed, which may change their type.
   string fileName=link?name.Trim()+extension:name.Trim();
   if(!ValidFileName(fileName)) throw new ArgumentException("文件名包含 Windows 不支持的字符。");
   if(entry.FileName==fileName) return;
   var renamed=entry.WithName(name.Trim(),fileName);
   string before=LaunchPath(entry),
    after=Path.Combine(EntryDirectory(entry),fileName);
   Directory.CreateDirectory(Path.GetDirectoryName(after));
   var movedAlbum=new Dictionary<Guid,string>(albumFiles);
   movedAlbum.Remove(entry.Id);
   // The item moves on disk before the save. If the save or regrouping fails, it is moved back and
   // the error rethrown.
   if(entry.IsFolder) Directory.Move(before,after);
   else File.Move(before,after);
   try {
    // Naming photo.ico or program.pdf must not strand it in the old type's group.
    renamed=renamed.WithCategory(GroupForItem(
     FileKinds.Of(after,renamed.IsFolder),entry.Category,after));
    var updated=entries.Select(e=>e.Id==entry.Id?renamed:e).ToList();
    Save(updated,Gesture,album:movedAlbum);
    albumFiles=movedAlbum;
    entries=updated;
   } catch {
    if(entry.IsFolder) Directory.Move(after,before);
    else File.Move(after,before);
    throw;
   }
   // Runs only after everything is saved; its IOException reports links it could not update, not a
   // failed rename.
   if(entry.IsDesktopArchive) RetargetLibraryLinks(before,after,entry.IsFolder);
  }

  [MethodImpl(MethodImplOptions.Synchronized)]
  internal void MarkStartupInitialized() {
   if(StartupInitialized) return;
   Save(entries,Gesture,startupInitialized:true);
   StartupInitialized=true;
  }

  [MethodImpl(MethodImplOptions.Synchronized)]
  internal void MuteActionHint(bool website) {
   bool desktop=DesktopHintMuted || !website, site=WebsiteHintMuted || website;
   Save(entries,Gesture,desktopHint:desktop,websiteHint:site);
   DesktopHintMuted=desktop;
   WebsiteHintMuted=site;
  }

  [MethodImpl(MethodImplOptions.Synchronized)]
  public void SetPanelSettings(ShortcutGesture gesture,bool exitOnClose,bool minimizeAfterOpen,bool volumeKeys) {
   if(gesture.VirtualKey!=0 && gesture.Modifiers==default(ModifierKeys))
    throw new ArgumentException("键盘触发键需要搭配 Ctrl、Alt 或 Shift。");
   Save(entries,gesture,exitOnClose:exitOnClose,minimizeAfterOpen:minimizeAfterOpen,volumeKeys:volumeKeys);
   MinimizeAfterOpen=minimizeAfterOpen;
   VolumeKeysEnabled=volumeKeys;
   Gesture=gesture;
   ExitOnClose=exitOnClose;
  }

  [MethodImpl(MethodImplOptions.Synchronized)]
  public void MoveToCategory(IEnumerable<ShortcutEntry> items,string category) {
   string target=FindCategory(category);
   if(target==null) throw new ArgumentException("找不到这个分组。");
   var ids=new HashSet<Guid>(items.Select(entry=>entry.Id));
   ValidateMove(entries.Where(item=>ids.Contains(item.Id)),target);
   var updated=entries.Select(item=>ids.Contains(item.Id)?item.WithCategory(target):item).ToList();
   Save(updated,Gesture);
   entries=updated;
  }

  [MethodImpl(MethodImplOptions.Synchronized)]
  public string AddCategory(string name,string page="应用") {
   name=ValidateCategoryName(name,null);
   var updated=new List<string>(categories){name};
   var pages=new Dictionary<string,string>(groupPages);
   if(page!="应用") pages[name]=page;
   Save(entries,Gesture,updated,pages:pages);
   groupPages=pages;
   categories=updated;
   return name;
  }

  [MethodImpl(MethodImplOptions.Synchronized)]
  public string RenameCategory(string category,string name) {
   category=FindCategory(category);
   if(category==null) throw new ArgumentException("找不到这个分组。");
   name=ValidateCategoryName(name,category);
   var updatedCategories=categories.Select(item=>item==category?name:item).ToList();
   SaveCategoryChanges(updatedCategories,category,name);
   return name;
  }

  [MethodImpl(MethodImplOptions.Synchronized)]
  public void RemoveCategory(string category) {
   category=FindCategory(category);
   if(category==null) return;
   if(categories.Count==1) throw new InvalidOperationException("至少要保留一个分组。");
   // A file kind's group is fixed, because FileGroup needs its role.
   if(FileKindOfGroup(category)!=null) throw new InvalidOperationException("文件类型分组不能移除。");
   var updatedCategories=categories.Where(item=>item!=category).ToList();
   // Entries move to the first group left on the same page, so each still fits its kind.
   string replacement=updatedCategories.FirstOrDefault(item=>CategoryPage(item)==CategoryPage(category));
   if(replacement==null) throw new InvalidOperationException("每页至少要保留一个分组。");
   SaveCategoryChanges(updatedCategories,category,replacement);
  }

  /// <summary>
  /// An equal group count means a rename, so roles, layout and page move to the new name. A smaller
  /// count means removal, and they are dropped. Entries move to the replacement either way.
  /// </summary>
  void SaveCategoryChanges(List<string> updated,string category,string replacement) {
   var moved=entries.Select(item=>item.Category==category?item.WithCategory(replacement):item).ToList();
   var updatedRoles=new Dictionary<string,string>(sortGroups);
   foreach(string role in sortGroups.Where(pair=>pair.Value==category).Select(pair=>pair.Key)) {
    if(updated.Count==categories.Count) updatedRoles[role]=replacement;
    else updatedRoles.Remove(role);
   }
   var mapped=new Dictionary<string,GroupView>(views);
   if(mapped.Remove(category) && updated.Count==categories.Count) mapped[replacement]=ViewFor(category);
   var pages=new Dictionary<string,string>(groupPages);
   string page;
   if(pages.TryGetValue(category,out page)) {
    pages.Remove(category);
    if(updated.Count==categories.Count) pages[replacement]=page;
   }
   Save(moved,Gesture,updated,updatedRoles,mapped,pages:pages);
   groupPages=pages;
   views=mapped;
   sortGroups=updatedRoles;
   categories=updated;
   entries=moved;
  }

  /// <summary>
  /// Groups without a page belong to 应用.
  /// </summary>
  internal string CategoryPage(string category) {
   string page;
   return groupPages.TryGetValue(category,out page)?page:"应用";
  }

  [MethodImpl(MethodImplOptions.Synchronized)]
  internal string PageGroup(string page) {
   if(page=="文件") return FileGroup(FileKinds.Documents);
   string existing=categories.FirstOrDefault(c=>CategoryPage(c)==page);
   if(existing!=null) return existing;
   string[] importing=page=="网址"?new[]{"工作收藏","学习资源","休闲浏览"}
    :new[]{"资料文件","图片素材","项目归档"};
   var updatedCategories=new List<string>(categories);
   var pages=new Dictionary<string,string>(groupPages);
   string first=null;
   foreach(string label in importing) {
    string name=label;
    // Clashing names get suffixes 2, 3 and so on, ignoring case; for example 工作收藏 becomes 工作收藏2.
    for(int suffix=2;updatedCategories.Contains(name,StringComparer.OrdinalIgnoreCase);suffix++)
     name=label+suffix;
    if(first==null) first=name;
    updatedCategories.Add(name);
    pages[name]=page;
   }
   Save(entries,Gesture,updatedCategories,pages:pages);
   groupPages=pages;
   categories=updatedCategories;
   return first;
  }

  /// <summary>
  /// Only absolute http or https addresses are accepted. The entry's source is its own .url file
  /// name, and the group must match exactly or CommitFile throws and the file is removed.
  /// </summary>
  internal void AddWebsite(string name,Uri address,string category) {
   if(!address.IsAbsoluteUri || (address.Scheme!="https" && address.Scheme!="http"))
    throw new ArgumentException("请输入 HTTP 或 HTTPS 网址。");
   string file=name.Trim()+".url";
   if(!ValidFileName(file) || name.Trim().Length==0) throw new ArgumentException("请输入有效的收藏名称。");
   var entry=new ShortcutEntry(Guid.NewGuid(),name.Trim(),file,".url",category,file);
   string path=LaunchPath(entry);
   Directory.CreateDirectory(Path.GetDirectoryName(path));
   // An IRI may carry a non-ASCII host, but a .url must contain the DNS labels as ASCII.
   try {
    // Only DNS hosts with non-ASCII characters are rewritten to their IdnHost form; IP hosts and
    // ASCII hosts are written as given.
    var asciiAddress=address.HostNameType==UriHostNameType.Dns && address.Host.Any(c=>c>127)
     ?new UriBuilder(address){Host=address.IdnHost}.Uri:address;
    File.WriteAllText(path,"[InternetShortcut]\r\nURL="+asciiAddress.AbsoluteUri+"\r\n",
     Encoding.ASCII);
    CommitFile(entry,null);
   } catch {
    DeleteCopy(entry);
    throw;
   }
  }

  /// <summary>
  /// Returns the stored spelling of a group, ignoring case, or null.
  /// </summary>
  string FindCategory(string name) {
   return categories.FirstOrDefault(item=>string.Equals(item,name,StringComparison.OrdinalIgnoreCase));
  }

  /// <summary>
  /// current is the group being renamed, so keeping its own name passes.
  /// </summary>
  string ValidateCategoryName(string name,string current) {
   name=name.Trim();
   if(name.Length==0) throw new ArgumentException("请填写分组名称。");
   string existing=FindCategory(name);
   if(existing!=null && existing!=current) throw new ArgumentException("这个分组名称已经存在。");
   return name;
  }

  /// <summary>
  /// Builds the whole document from the arguments, using the current field for each one left null.
  /// It writes to a .tmp file and replaces library.xml, and callers publish their copies only after
  /// it returns.
  /// </summary>
  void Save(IEnumerable<ShortcutEntry> updated,ShortcutGesture gesture,IEnumerable<string> updatedCategories=null,
   Dictionary<string,string> mapping=null,Dictionary<string,GroupView> layout=null,bool? exitOnClose=null,
   Dictionary<string,long> counts=null,Dictionary<string,string> pages=null,bool? minimizeAfterOpen=null,
   bool? volumeKeys=null,bool? startupInitialized=null,Dictionary<Guid,string> album=null,
   bool? desktopHint=null,bool? websiteHint=null,bool? restoredBrowser=null) {
   Directory.CreateDirectory(Path.GetDirectoryName(storageFile));
   string temp=storageFile+".tmp";
   // LINQ to XML skips null content, so flags that are off add no attribute.
   var document=new XElement("library",new XAttribute("groupScheme",incompleteScheme??GroupScheme),
    (restoredBrowser??desktopBrowserRestored)?new XAttribute("edgeDesktopRestored","yes"):null,
    (startupInitialized??StartupInitialized)?new XAttribute("startupConfigured","yes"):null,
    (desktopHint??DesktopHintMuted)?new XAttribute("desktopHint","off"):null,
    (websiteHint??WebsiteHintMuted)?new XAttribute("websiteHint","off"):null,
    GuideSeen?new XAttribute("shortcutGuide","seen"):null,
    new XAttribute("afterOpen",(minimizeAfterOpen??MinimizeAfterOpen)?"tray":"float"),
    new XAttribute("volumeKeys",(volumeKeys??VolumeKeysEnabled)?"on":"off"),
    new XAttribute("closeMode",(exitOnClose??ExitOnClose)?"exit":"tray"),
    new XElement("gesture",
     new XAttribute("modifiers",gesture.Modifiers),
     new XAttribute("button",gesture.VirtualKey==0?"Middle":"Keyboard"),
     new XAttribute("key",gesture.VirtualKey)),
    new XElement("usage",(counts??launchCounts).Select(pair=>new XElement("app",
     new XAttribute("key",pair.Key),new XAttribute("count",pair.Value)))),
    new XElement("categories",(updatedCategories ?? categories).Select(name=>{
     // Lists every role pointing at this group. Roles pointing at names outside the list are not
     // written and are lost on reload.
     string originalGroups=string.Join("|",(mapping??sortGroups)
      .Where(pair=>pair.Value==name).Select(pair=>pair.Key));
     var category=new XElement("category",originalGroups.Length==0?null:new XAttribute("sortAs",originalGroups),name);
     string page;
     if((pages??groupPages).TryGetValue(name,out page)) category.SetAttributeValue("page",page);
     GroupView groupLayout;
     if((layout??views).TryGetValue(name,out groupLayout)) groupLayout.Write(category);
     return category;
    })),
    updated.Select(entry=>new XElement("shortcut",
     new XAttribute("id",entry.Id),new XAttribute("name",entry.Name),
     new XAttribute("source",entry.Source),new XAttribute("category",entry.Category),
     (album ?? albumFiles).ContainsKey(entry.Id)?new XAttribute("album",(album ?? albumFiles)[entry.Id]):null,
     entry.ManagedExtension==null?null:new XAttribute("copy",entry.ManagedExtension),
     entry.FileName==null?null:new XAttribute("file",entry.FileName))));
   // The temporary file is deleted even when the write or the replace fails.
   try {
    document.Save(temp);
    if(File.Exists(storageFile)) File.Replace(temp,storageFile,null);
    else File.Move(temp,storageFile);
   } finally {
    TryDelete(temp);
   }
  }

  /// <summary>
  /// Plain references own no file. The stored file is deleted on a best-effort basis, then its
  /// folder if empty, but never the shared album folder.
  /// </summary>
  void DeleteCopy(ShortcutEntry entry) {
   if(entry.FileName==null && entry.ManagedExtension==null) return;
   string copy=LaunchPath(entry);
   TryDelete(copy);
   if(entry.FileName!=null && !string.Equals(Path.GetDirectoryName(copy),AlbumFolder,StringComparison.OrdinalIgnoreCase)) {
    try { Directory.Delete(Path.GetDirectoryName(copy)); } catch(IOException) {
    } catch(UnauthorizedAccessException) {}
   }
  }

  [MethodImpl(MethodImplOptions.Synchronized)]
  internal void DetachStoredData(ShortcutEntry[] items) {
   var ids=new HashSet<Guid>(items.Where(e=>e.HoldsOriginalData).Select(e=>e.Id));
   var updated=entries.Where(e=>!ids.Contains(e.Id)).ToList();
   if(updated.Count==entries.Count) return;
   Save(updated,Gesture);
   entries=updated;
  }

  static void TryDelete(string path) {
   try { File.Delete(path); } catch(IOException) {} catch(UnauthorizedAccessException) {}
  }

  /// <summary>
  /// False when the copy is missing. A missing source throws from OpenRead.
  /// </summary>
  static bool FilesMatch(string source,string copy) {
   if(!File.Exists(copy)) return false;
   using(var a=File.OpenRead(source))
   using(var b=File.OpenRead(copy)) return StreamsMatch(a,b);
  }

  // Compare sequentially in bounded memory; files can be several GB.
  static bool StreamsMatch(Stream first,Stream second) {
   // Lengths are compared first, so both streams must be seekable. For example, 100,000-byte files
   // are compared in chunks of 65,536 and then 34,464 bytes.
   if(first.Length!=second.Length) return false;
   var a=new byte[1<<16];
   var b=new byte[a.Length];
   int read;
   while((read=first.Read(a,0,a.Length))!=0) {
    int offset=0;
    while(offset<read) {
     // Fills exactly the bytes read from the first stream before comparing; a short second stream
     // returns false.
     int more=second.Read(b,offset,read-offset);
     if(more==0) return false;
     offset+=more;
    }
    if(memcmp(a,b,new UIntPtr((uint)read))!=0) return false;
   }
   // The second stream must end where the first did.
   return second.ReadByte()==-1;
  }

  // Route file imports by type into their own file groups.
  internal string FileGroup(string kind) { return sortGroups["@file:"+kind]; }
  /// <summary>
  /// Null for a group that belongs to no file kind.
  /// </summary>
  internal string FileKindOfGroup(string category) {
   return FileKinds.Groups.FirstOrDefault(kind=>FileGroup(kind)==category);
  }
  internal string EntryKind(ShortcutEntry entry) { return FileKinds.Of(LaunchPath(entry),entry.IsFolder); }
  /// <summary>
  /// A null kind is an app and fits any 应用 group; a website fits any 网址 group. Every other kind
  /// fits only its own file group.
  /// </summary>
  internal bool AcceptsKind(string group,string kind) {
   string page=CategoryPage(group);
   if(kind==null) return page=="应用";
   if(kind=="网址") return page=="网址";
   return group==FileGroup(kind);
  }
  /// <summary>
  /// One mismatch refuses the whole batch before anything moves.
  /// </summary>
  void ValidateMove(IEnumerable<ShortcutEntry> moved,string group) {
   if(moved.Any(entry=>!AcceptsKind(group,EntryKind(entry))))
    throw new InvalidOperationException("类型与目标分组不匹配。应用、网址、资料、图片和文件夹各自归入对应分组。");
  }

  // Move items whose kind does not fit their group into the matching group.
  void UpgradeItemKinds() {
   // Regrouping may call PageGroup or SortGroup, which save; the older scheme keeps this pass
   // rerunnable until the final save.
   incompleteScheme="5";
   var corrected=entries.Select(entry=>{
    string path=LaunchPath(entry);
    // Entries whose stored .lnk is missing keep their group.
    if(path.EndsWith(".lnk",StringComparison.OrdinalIgnoreCase) && !File.Exists(path)) return entry;
    string kind=EntryKind(entry);
    return AcceptsKind(entry.Category,kind)?entry:entry.WithCategory(GroupForItem(kind,entry.Category,path));
   }).ToList();
   incompleteScheme=null;
   Save(corrected,Gesture);
   entries=corrected;
  }
  /// <summary>
  /// Websites stay in the requested 网址 group or go to that page's first group, and file kinds go to
  /// their fixed group. An app stays in a requested 应用 group or is classified into one.
  /// </summary>
  string GroupForItem(string kind,string requested,string path) {
   if(kind=="网址") return CategoryPage(requested??"")=="网址"?requested:PageGroup("网址");
   if(kind!=null) return FileGroup(kind);
   return requested==null || CategoryPage(requested)!="应用"?SortGroup(DesktopClassifier.Classify(path)):requested;
  }
  /// <summary>
  /// The folder flag comes from the disk, so a path that no longer exists is judged as a file.
  /// </summary>
  internal string ImportGroup(string path,string requested) {
   return GroupForItem(FileKinds.Of(path,Directory.Exists(path)),requested,path);
  }
  /// <summary>
  /// Runs only during construction and edits the fields in place. For example, an existing 资料文件
  /// group on another page makes the file group 资料文件2.
  /// </summary>
  void ConfigureFileGroups() {
   foreach(string kind in FileKinds.Groups) {
    string name=kind;
    for(int suffix=2;categories.Contains(name,StringComparer.OrdinalIgnoreCase) && CategoryPage(name)!="文件";suffix++)
     name=kind+suffix;
    if(!categories.Contains(name)) categories.Add(name);
    groupPages[name]="文件";
    sortGroups["@file:"+kind]=name;
   }
  }

  // Back up the library, set up the type-specific file groups and re-sort every entry into them.
  void UpgradeFileGroups() {
   // The backup is taken once, before any change is written.
   if(!File.Exists(storageFile+".before-files-v5"))
    File.Copy(storageFile,storageFile+".before-files-v5");
   incompleteScheme="4";
   string old;
   // The older role for other files becomes the role for other apps. A group still named 其他文件 is
   // renamed 其他应用, along with its entries and layout, unless that name is taken.
   if(sortGroups.TryGetValue("其他文件",out old)) {
    sortGroups.Remove("其他文件");
    string name=old=="其他文件"&&!categories.Contains("其他应用")?"其他应用":old;
    if(name!=old) {
     categories[categories.IndexOf(old)]=name;
     entries=entries.Select(e=>e.Category==old?e.WithCategory(name):e).ToList();
     if(views.ContainsKey(old)) { views[name]=views[old]; views.Remove(old); }
    }
    sortGroups["其他应用"]=name;
   }
   ConfigureFileGroups();
   // Every entry is regrouped by its kind, and the final save writes the current scheme.
   var restored=new List<ShortcutEntry>();
   foreach(var entry in entries) {
    string path=LaunchPath(entry);
    string kind=EntryKind(entry);
    string category=GroupForItem(kind,entry.Category,path);
    restored.Add(category==entry.Category?entry:entry.WithCategory(category));
   }
   incompleteScheme=null;
   Save(restored,Gesture);
   entries=restored;
  }

  // A reparse point anywhere in the tree would not be copied as its real contents.
  static void CheckDirectoryTree(DirectoryInfo root) {
   foreach(var item in root.EnumerateFileSystemInfos()) {
    if((item.Attributes&FileAttributes.ReparsePoint)!=0)
     throw new IOException("文件夹含有链接或云占位文件。请先在本地保存完整内容："+item.Name);
    var child=item as DirectoryInfo;
    if(child!=null) CheckDirectoryTree(child);
   }
  }

  bool CanTidyDesktopItem(FileSystemInfo item) {
   // Skip hidden and system items, the app itself, folders holding the app or its store,
   // the app's own desktop shortcut and the system browser shortcut.
   string full=item.FullName,copyRoot=full+Path.DirectorySeparatorChar;
   // copyRoot ends with a separator, so a folder only counts as holding the app or store when they
   // lie inside it; "D:\Tool" does not match "D:\Tools".
   return desktopFolders.Contains(Path.GetDirectoryName(full))
    && (item.Attributes & (FileAttributes.Hidden|FileAttributes.System|FileAttributes.ReparsePoint))==0
    && !item.Name.Equals("desktop.ini",StringComparison.OrdinalIgnoreCase)
    && !item.Name.Equals(RedirectedArchive,StringComparison.OrdinalIgnoreCase)
    && !string.Equals(full,typeof(ShortcutLibrary).Assembly.Location,StringComparison.OrdinalIgnoreCase)
    && !AppDomain.CurrentDomain.BaseDirectory.StartsWith(copyRoot,StringComparison.OrdinalIgnoreCase)
    && !copyFolder.StartsWith(copyRoot,StringComparison.OrdinalIgnoreCase)
    && (!(item is FileInfo) || (!IsInstalledDesktopLink(full)
     && !DesktopClassifier.IsSystemBrowserShortcut(full)));
  }

  /// <summary>
  /// Only the app's own shortcut file name qualifies, and only when it targets this assembly. An
  /// unreadable link counts as not the app's and stays tidyable.
  /// </summary>
  static bool IsInstalledDesktopLink(string path) {
   if(!Path.GetFileName(path).Equals("dalleRix.exe.lnk",StringComparison.OrdinalIgnoreCase)) return false;
   try {
    string target,arguments;
    ShellTransfer.ReadLink(path,out target,out arguments,false);
    return string.Equals(target,typeof(Program).Assembly.Location,StringComparison.OrdinalIgnoreCase);
   } catch(IOException) {
    return false;
   } catch(UnauthorizedAccessException) {
    return false;
   } catch(System.Runtime.InteropServices.COMException) {
    return false;
   }
  }

  /// <summary>
  /// Entry folders are named by the id as 32 hex digits. An archived desktop item on another root
  /// gets its folder in the hidden folder beside its desktop.
  /// </summary>
  string EntryDirectory(ShortcutEntry entry) {
   // Desktop items on another volume are archived beside their source, so the move stays on that volume.
   string root=copyFolder;
   if(entry.IsDesktopArchive && !string.Equals(Path.GetPathRoot(entry.Source),Path.GetPathRoot(copyFolder),
    StringComparison.OrdinalIgnoreCase))
    root=Path.Combine(Path.GetDirectoryName(entry.Source),RedirectedArchive);
   return Path.Combine(root,entry.Id.ToString("N"));
  }

  [MethodImpl(MethodImplOptions.Synchronized)]
  internal ShortcutEntry TidyDesktopItem(string path,string category) {
   string source=Path.GetFullPath(path);
   bool folder=Directory.Exists(source);
   FileSystemInfo item=folder?(FileSystemInfo)new DirectoryInfo(source):new FileInfo(source);
   if(!item.Exists || !CanTidyDesktopItem(item))
    throw new IOException("此项目已移动或不属于可整理的桌面项目。");
   if(!folder && IsShortcutFile(source)) {
    bool changed;
    var imported=Import(source,category,out changed);
    // A forced group must still accept the item's kind, or MoveToCategory throws.
    if(imported.Category!=category) {
     MoveToCategory(new[]{imported},category);
     imported=entries.First(e=>e.Id==imported.Id);
    }
    ArchiveDesktopSource(source,imported);
    return imported;
   }
   var related=entries.Where(e=>string.Equals(e.Source,source,StringComparison.OrdinalIgnoreCase)).ToList();
   // The entry replaced is a working reference to this source or, failing that, an archive whose
   // stored item is gone. The new entry takes its name.
   var previous=related.FirstOrDefault(e=>e.IsReference && File.Exists(LaunchPath(e)))
    ?? related.FirstOrDefault(e=>e.IsDesktopArchive && !Supports(LaunchPath(e)));
   var archived=new ShortcutEntry(Guid.NewGuid(),previous==null?item.Name:previous.Name,source,
    folder?ShortcutEntry.DesktopFolderMarker:ShortcutEntry.DesktopFileMarker,category,item.Name);
   string directory=EntryDirectory(archived);
   var parent=new DirectoryInfo(Path.GetDirectoryName(directory));
   // Checked only for the redirected hidden folder, not for the store's own folders.
   if(parent.Name==RedirectedArchive) {
    // Create the archive directory as a hidden folder and never adopt one that is
    // a reparse point or an ordinary visible folder.
    if(parent.Exists && ((parent.Attributes & FileAttributes.ReparsePoint)!=0
     || (parent.Attributes & FileAttributes.Hidden)==0))
     throw new IOException("桌面收纳目录被其他文件夹占用。");
    if(!parent.Exists) {
     parent.Create();
     try { File.SetAttributes(parent.FullName,File.GetAttributes(parent.FullName)|FileAttributes.Hidden); }
     catch { Directory.Delete(parent.FullName,false); throw; }
    }
   }
   Directory.CreateDirectory(directory);
   string stored=Path.Combine(directory,item.Name);
   // Record the entry before the move, so an interrupted move never orphans the user's file.
   CommitFile(archived,previous);
   try {
    if(folder) Directory.Move(source,stored);
    else File.Move(source,stored);
   } catch {
    // Only a new empty shell is garbage after an interrupted move; never remove an
    // existing archive directory solely because a related library commit failed.
    if(!Supports(stored)) {
     // Rollback: a new entry is dropped, or the previous row is put back in place of the new one.
     if(previous==null) DetachStoredData(new[]{archived}); else CommitFile(previous,archived);
     try { Directory.Delete(directory); } catch(IOException) {}
    }
    throw;
   }
   // An old reference's link is removed once the original itself is in the store.
   if(previous!=null && previous.IsReference) DeleteCopy(previous);
   // The item is already moved, so any IOException from here only reports links left pointing at
   // the old place.
   RetargetLibraryLinks(source,stored,folder);
   return archived;
  }

  // Point every stored shortcut that targeted the moved item at its new location.
  void RetargetLibraryLinks(string before,string after,bool folder) {
   var failures=new List<string>();
   foreach(var entry in entries.Where(e=>e.FileName!=null && e.FileName.EndsWith(".lnk",
    StringComparison.OrdinalIgnoreCase))) {
    string shortcut=LaunchPath(entry);
    if(!File.Exists(shortcut)) continue;
    try { ShellTransfer.RetargetLink(shortcut,before,after,folder); }
    catch(Exception error) {
     if(!(error is IOException) && !(error is UnauthorizedAccessException)
      && !(error is COMException)) throw;
     failures.Add(entry.Name);
    }
   }
   if(failures.Count!=0)
    throw new IOException("原件已移到「"+after+"」。未能检查或更新以下快捷方式："
     +string.Join("、",failures));
  }

  // Return archived system browser shortcuts to the desktop once.
  internal void RestoreArchivedDesktopBrowser() {
   if(desktopBrowserRestored) return;
   var restored=new HashSet<Guid>();
   foreach(var entry in entries.ToArray()) {
    if(entry.IsFolder || !entry.Source.EndsWith(".lnk",StringComparison.OrdinalIgnoreCase)
     || !desktopFolders.Contains(Path.GetDirectoryName(entry.Source))) continue;
    if(entry.FileName==null && entry.ManagedExtension==null) continue;
    string source=LaunchPath(entry);
    if(!File.Exists(source) || !DesktopClassifier.IsSystemBrowserShortcut(source)) continue;
    // Older entries are materialized first, so each has a file name to restore under.
    var canonical=entry.FileName==null?Materialize(entry):entry;
    source=LaunchPath(canonical);
    string name=canonical.FileName;
    // Reparse points on the desktop are not compared against.
    string sameName=desktopFolders.Select(folder=>Path.Combine(folder,name))
     .FirstOrDefault(path=>File.Exists(path) && (File.GetAttributes(path)&FileAttributes.ReparsePoint)==0
      && FilesMatch(source,path));
    if(sameName!=null) DeleteMatchingSource(source,sameName);
    else {
     if(string.IsNullOrEmpty(userDesktop) || !Directory.Exists(userDesktop))
      throw new DirectoryNotFoundException("当前用户的桌面目录不可用。");
     MoveToFreeName(source,name,false);
    }
    restored.Add(canonical.Id);
   }
   // Restored entries leave the library, and the flag is saved with them.
   var updated=entries.Where(e=>!restored.Contains(e.Id)).ToList();
   Save(updated,Gesture,restoredBrowser:true);
   entries=updated;
   desktopBrowserRestored=true;
  }

  // Move a stored item back to the user's desktop under a free name.
  internal string ReleaseToDesktop(ShortcutEntry listed) {
   if(string.IsNullOrWhiteSpace(userDesktop) || !Directory.Exists(userDesktop))
    throw new DirectoryNotFoundException("当前用户的桌面目录不可用。");
   var entry=Materialize(listed);
   string source=LaunchPath(entry);
   if(!Supports(source)) throw new FileNotFoundException("收纳的项目已被移动。",source);
   ShellTransfer.PrepareIcon(source,entry.Source,IconDirectory,false);
   string destination;
   try {
    destination=MoveToFreeName(source,entry.FileName,entry.IsFolder);
   } catch(IOException error) {
    const uint ERROR_NOT_SAME_DEVICE=17;
    // Falls back only for folders, when the move failed with ERROR_NOT_SAME_DEVICE or the roots
    // differ, because Directory.Move cannot cross volumes. Every other failure rethrows.
    if(!entry.IsFolder || ((error.HResult&0xFFFF) != ERROR_NOT_SAME_DEVICE
     && string.Equals(Path.GetPathRoot(source),Path.GetPathRoot(userDesktop),
     StringComparison.OrdinalIgnoreCase))) throw;
    destination=ReleaseAcrossVolumes(source,entry.FileName);
   }
   if(entry.IsDesktopArchive) RetargetLibraryLinks(source,destination,entry.IsFolder);
   return destination;
  }

  /// <summary>
  /// Tries "Notes.txt", then "Notes (2).txt", "Notes (3).txt" and so on. A folder's whole name is
  /// its base, so dots in it are kept.
  /// </summary>
  string MoveToFreeName(string source,string name,bool folder) {
   string extension=folder?"":Path.GetExtension(name);
   string baseName=name.Substring(0,name.Length-extension.Length);
   for(int copy=1;;copy++) {
    string candidate=Path.Combine(userDesktop,copy==1?name:baseName+" ("+copy+")"+extension);
    if(File.Exists(candidate) || Directory.Exists(candidate)) continue;
    try {
     if(folder) Directory.Move(source,candidate);
     else File.Move(source,candidate);
    } catch(IOException error) {
     int code=error.HResult&0xFFFF;
     if(code==80 || code==183) continue; // Another file/folder claimed this candidate first.
     throw;
    }
    // If the source still exists after the move, the method throws rather than report a release.
    if(File.Exists(source) || Directory.Exists(source))
     throw new IOException("桌面已有副本，原件尚未移出。");
    return candidate;
   }
  }

  // Copy the completed folder first, never delete the library route over a partial copy,
  // then remove matching originals bottom-up.
  string ReleaseAcrossVolumes(string source,string name) {
   CheckDirectoryTree(new DirectoryInfo(source));
   string temporary=Path.Combine(userDesktop,".小辣椒还原-"+Guid.NewGuid().ToString("N"));
   Directory.CreateDirectory(temporary);
   string destination;
   try {
    Trash.CopyDirectory(source,temporary,false);
    destination=MoveToFreeName(temporary,name,true);
   } catch {
    // Before the rename, a failure removes the partial copy and leaves the source untouched.
    if(Directory.Exists(temporary)) Directory.Delete(temporary,true);
    throw;
   }
   try {
    RemoveRestoredTree(new DirectoryInfo(source),destination);
   } catch(Exception error) {
    throw new IOException("已还原到「"+Path.GetFileName(destination)+"」。有文件被占用或更改，仍留在分组内。"
     +error.Message,error);
   }
   return destination;
  }

  /// <summary>
  /// Deletes each file only if an identical file exists at the same relative path, then deletes the
  /// folder non-recursively. Anything left, such as a file that differed, makes that delete throw.
  /// </summary>
  static void RemoveRestoredTree(DirectoryInfo folder,string restored) {
   if((folder.Attributes & FileAttributes.ReparsePoint)!=0) throw new IOException("文件夹已更改。");
   foreach(var item in folder.EnumerateFileSystemInfos()) {
    if((item.Attributes & FileAttributes.ReparsePoint)!=0) throw new IOException("文件已更改。");
    string wanted=Path.Combine(restored,item.Name);
    var child=item as DirectoryInfo;
    if(child!=null) RemoveRestoredTree(child,wanted);
    else DeleteMatchingSource(item.FullName,wanted);
   }
   if(!Directory.Exists(restored)) throw new DirectoryNotFoundException(restored);
   folder.Delete(false);
  }

  /// <summary>
  /// Flat folder under the store that holds album pictures under their album names.
  /// </summary>
  string AlbumFolder { get { return Path.Combine(copyFolder,"图片素材"); } }
  /// <summary>
  /// The entry's own path wins while its file exists; once it is gone, an album name redirects to
  /// the album copy.
  /// </summary>
  string StoredFilePath(ShortcutEntry entry) {
   string current=Path.Combine(EntryDirectory(entry),entry.FileName);
   string alias;
   return albumFiles.TryGetValue(entry.Id,out alias) && !File.Exists(current)
    ?Path.Combine(AlbumFolder,alias):current;
  }
  /// <summary>
  /// Returns the first free name, such as "cat.jpg" then "cat (2).jpg", and reserves it, ignoring
  /// case.
  /// </summary>
  string AvailableAlbumName(string name,HashSet<string> reserved) {
   string extension=Path.GetExtension(name),baseName=Path.GetFileNameWithoutExtension(name);
   for(int copy=1;;copy++) {
    string candidate=copy==1?name:baseName+" ("+copy+")"+extension;
    if(!reserved.Contains(candidate) && !Supports(Path.Combine(AlbumFolder,candidate))) {
     reserved.Add(candidate);
     return candidate;
    }
   }
  }

  // Gather the pictures into one flat album folder, recording each one's album name first.
  [MethodImpl(MethodImplOptions.Synchronized)]
  internal bool PreparePhotoAlbum(IList<ShortcutEntry> pictures) {
   // Folders and shortcut files need item-by-item location tracking; do not mix them
   // into a flat image folder whose file name then alone identifies an item.
   if(pictures.Any(e=>e.IsDesktopArchive || e.IsFolder || e.FileName==null
    || Path.GetExtension(e.FileName).Equals(".lnk",StringComparison.OrdinalIgnoreCase))) return false;
   Directory.CreateDirectory(AlbumFolder);
   var aliases=new Dictionary<Guid,string>(albumFiles);
   var aliasNames=new HashSet<string>(aliases.Values,StringComparer.OrdinalIgnoreCase);
   bool changedAliases=false;
   foreach(var entry in pictures) {
    string alias;
    // An existing album name is replaced only when both the entry's own file and a file under that
    // name exist, meaning another file holds the name.
    if(aliases.TryGetValue(entry.Id,out alias)) {
     // Preserve the mapping, but retry an interrupted move before publishing it.
     if(!File.Exists(Path.Combine(copyFolder,entry.Id.ToString("N"),entry.FileName))
      || !Supports(Path.Combine(AlbumFolder,alias))) continue;
    }
    aliases[entry.Id]=AvailableAlbumName(entry.FileName,aliasNames);
    changedAliases=true;
   }
   // Album names are saved before any move, so a move interrupted midway still resolves through
   // StoredFilePath.
   if(changedAliases) { Save(entries,Gesture,album:aliases); albumFiles=aliases; }
   // Stops with false at the first picture not found at its album path. Earlier pictures stay
   // moved.
   foreach(var entry in pictures) {
    string old=Path.Combine(copyFolder,entry.Id.ToString("N"),entry.FileName);
    string stable=Path.Combine(AlbumFolder,aliases[entry.Id]);
    if(File.Exists(old)) File.Move(old,stable);
    if(!File.Exists(stable)) return false;
   }
   return true;
  }
 }
}
