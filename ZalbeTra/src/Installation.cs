/*
 * Installs, updates and uninstalls the desktop program under a chosen root folder, along with its
 * browser native-messaging registration, URL scheme and uninstall entry. Apply unpacks a zip
 * payload into a staging folder and checks every file against an allow-list and a SHA-256 hash. It
 * then swaps the files into the root, keeping side backups, rewrites the manifest and registry,
 * and records the result in installation.json. Registry work is modelled as groups: Groups
 * captures each value's prior state, WriteGroups writes the desired values, and Restore puts the
 * old values back. Restore runs when Apply fails and again from Uninstall, which deletes a listed
 * file only if its hash still matches.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;

namespace ZalbeTra
{
   public static class Installation
   {
      /// <summary>
      /// Serves as both the key name under Software\Classes and the URL prefix that PairId matches,
      /// so changing it moves both together.
      /// </summary>
      public const string Scheme = "zalbetra";
      /// <summary>
      /// WithStore turns this into a chrome-extension origin that is added to every manifest
      /// written here.
      /// </summary>
      public const string StoreExtensionId = "aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa";
      public const string Program = "Ruxget.exe";
      /// <summary>
      /// The legacy launcher name is still recognised by Running and OwnShortcut, and Apply moves
      /// any copy of it into the backup folder.
      /// </summary>
      public const string LegacyProgram = "拾影.exe";
      public const string Shortcut = "Ruxget.lnk";
      public const string LegacyShortcut = "拾影下载管理.lnk";
      /// <summary>
      /// These are relative paths under Software; NativeKey appends the native-messaging host key
      /// to each one.
      /// </summary>
      static readonly string[] Browsers = new[] { @"Google\Chrome", @"Microsoft\Edge" };

      /// <summary>
      /// Resolves to a Programs subfolder of the current user's local application data folder.
      /// </summary>
      public static string DefaultRoot
      {
         get
         {
            return Path.Combine(
               Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
               "Programs", "Veldenor"
            );
         }
      }

      /// <summary>
      /// Appends the store origin to whatever origins it is given and does no de-duplication of its
      /// own.
      /// </summary>
      static IEnumerable<string> WithStore(
         IEnumerable<string> origins
      )
      {
         return origins.Concat(new[] {
            "chrome-extension://" + StoreExtensionId + "/",
         });
      }

      /// <summary>
      /// Reads extensionId from identity.json in the root and requires exactly 32 letters in the
      /// range a to p, the alphabet of browser extension ids. If the file is missing,
      /// File.ReadAllText throws; a bad id throws the exception below.
      /// </summary>
      public static string Identity(string root)
      {
         var json = Util.Json().Deserialize<
            Dictionary<string, object>
         >(File.ReadAllText(
            Path.Combine(root, "identity.json"), Encoding.UTF8
         ));
         string id = Util.Str(json, "extensionId", "");
         if (!Regex.IsMatch(id, "^[a-p]{32}$"))
            throw new Exception("连接信息无效，请重新安装");
         return id;
      }

      public static string PairId(string url)
      {
         var match = Regex.Match(
            url ?? "",
            "^" + Scheme + @"://pair/([a-p]{32})/?$",
            RegexOptions.IgnoreCase
         );
         if (!match.Success)
            throw new Exception("连接地址无效，请从 Ruxget 插件重新打开");
         return match.Groups[1].Value.ToLowerInvariant();
      }

      /// <summary>
      /// The launcher path is quoted so a root containing spaces survives, and %1 receives the
      /// opened URL. Groups also uses this exact string as a guard value, so changing its format
      /// makes Uninstall skip restoring the scheme keys of earlier installs.
      /// </summary>
      public static string PairCommand(string root)
      {
         return Util.Quote(Path.Combine(root, Program)) +
            " --pair \"%1\"";
      }

      static string NativeKey(string browser)
      {
         return @"Software\" + browser +
            @"\NativeMessagingHosts\org.veldenor.desktop";
      }

      /// <summary>
      /// Gathers allowed_origins from the root's manifest and from whatever manifest file each
      /// browser key points at. The paths go into a case-insensitive set, so a shared file is read
      /// once. Unreadable or malformed files are skipped by the empty catch, and only well-formed
      /// chrome-extension origins are kept, so origins paired earlier survive a reinstall.
      /// </summary>
      public static string[] ExistingOrigins(
         string root,
         RegistryKey registry
      )
      {
         var paths = new HashSet<string>(
            StringComparer.OrdinalIgnoreCase
         ) {
            Path.Combine(root, "native-host.json")
         };
         foreach (var browser in Browsers)
         {
            using (var key = registry.OpenSubKey(NativeKey(browser)))
            {
               // The key's default value holds the path to the manifest file.
               string path = key == null ? null :
                  key.GetValue("") as string;
               if (!string.IsNullOrEmpty(path))
                  paths.Add(path);
            }
         }
         var origins = new List<string>();
         foreach (var path in paths)
         {
            try
            {
               var json = Util.Json().Deserialize<
                  Dictionary<string, object>
               >(File.ReadAllText(path, Encoding.UTF8));
               object raw;
               if (json.TryGetValue("allowed_origins", out raw) &&
                  raw is System.Collections.IEnumerable)
                  origins.AddRange(
                     ((System.Collections.IEnumerable)raw).Cast<object>()
                        .Select(Convert.ToString)
                        .Where(s => Regex.IsMatch(s ?? "",
                           @"^chrome-extension://[a-p]{32}/$"))
                  );
            }
            catch { }
         }
         return origins.Distinct().ToArray();
      }

      /// <summary>
      /// Rewrites the manifest with the merged origins plus the given id, points both browser keys
      /// at it, and registers the URL scheme. Nothing here records the prior registry state, so
      /// these writes are not undone by Restore.
      /// </summary>
      public static void Register(
         string root,
         string id,
         RegistryKey registry
      )
      {
         string manifest = Path.Combine(
            root,
            "native-host.json"
         );
         // The origins are computed before the file is overwritten, because ExistingOrigins reads
         // this same manifest.
         Util.Atomic(manifest, new {
            name = "org.veldenor.desktop",
            description = "Ruxget Desktop",
            path = Path.Combine(root, Program),
            type = "stdio",
            allowed_origins = BrowserBridge.Origins(
               WithStore(ExistingOrigins(root, registry)),
               id
            )
         });
         foreach (var browser in Browsers)
         {
            using (var key = registry.CreateSubKey(NativeKey(browser)))
               key.SetValue("", manifest);
         }
         using (var proto = registry.CreateSubKey(
            @"Software\Classes\" + Scheme
         ))
         {
            proto.SetValue("", "URL:Ruxget Desktop");
            // An empty "URL Protocol" value is what marks the key as a URL protocol handler in
            // Windows.
            proto.SetValue("URL Protocol", "");
         }
         using (var command = registry.CreateSubKey(
            @"Software\Classes\" + Scheme + @"\shell\open\command"
         ))
            command.SetValue("", PairCommand(root));
      }

      /// <summary>
      /// Rejects a relative path that resolves outside root, contains a colon (a drive or stream),
      /// or has any ".." segment. The ".." check applies even when the path would land inside:
      /// "bin/../LICENSE" stays within root but is still refused.
      /// </summary>
      static string Full(string root, string relative)
      {
         var full = Path.GetFullPath(Path.Combine(root, relative));
         if (!Util.InDirectory(full, root) ||
            relative.IndexOf(':') >= 0 ||
            relative.Split('/', '\\').Any(part => part == ".."))
            throw new Exception("安装包路径无效");
         return full;
      }

      /// <summary>
      /// Snapshots one registry value without expanding environment names, so a restore writes back
      /// the raw text. Only String and DWord are accepted, and any other kind throws. A DWord is
      /// kept as decimal text in Before, and Restore parses it back with int.Parse. Number controls
      /// how Desired is written, while BeforeNumber controls how Before is restored.
      /// </summary>
      static RegValue Value(
         RegistryKey registry,
         string path,
         string name,
         string desired,
         bool number = false
      )
      {
         using (var key = registry.OpenSubKey(path))
         {
            object before = key == null ? null :
               key.GetValue(
                  name, null,
                  RegistryValueOptions.DoNotExpandEnvironmentNames
               );
            bool beforeNumber = false;
            if (before != null)
            {
               var kind = key.GetValueKind(name);
               if (kind != RegistryValueKind.String &&
                  kind != RegistryValueKind.DWord)
                  throw new Exception("已有安装项格式异常，请先检查：" + path);
               beforeNumber = kind == RegistryValueKind.DWord;
            }
            return new RegValue
            {
               Path = path, Name = name, Desired = desired,
               Before = before == null ? null : Convert.ToString(before),
               Exists = before != null, Number = number,
               BeforeNumber = beforeNumber
            };
         }
      }

      /// <summary>
      /// Builds the registry layout this root wants and captures each value's current state before
      /// anything is written. Each group carries a guard value that Restore checks when guarded. A
      /// group whose guard no longer equals this root's value is then left alone during Uninstall.
      /// </summary>
      static RegGroup[] Groups(string root, RegistryKey registry)
      {
         var groups = new List<RegGroup>();
         foreach (var browser in Browsers)
         {
            string key = NativeKey(browser);
            groups.Add(new RegGroup {
               GuardPath = key, GuardName = "",
               GuardValue = Path.Combine(root, "native-host.json"),
               Values = new[] {
                  Value(registry, key, "",
                     Path.Combine(root, "native-host.json"))
               }
            });
         }
         string proto = @"Software\Classes\" + Scheme;
         string command = proto + @"\shell\open\command";
         groups.Add(new RegGroup {
            GuardPath = command, GuardName = "", GuardValue = PairCommand(root),
            Values = new[] {
               Value(registry, proto, "", "URL:Ruxget Desktop"),
               Value(registry, proto, "URL Protocol", ""),
               Value(registry, command, "", PairCommand(root))
            }
         });
         // UninstallString runs the setup copy that Apply places in the root as WelroRia.exe, with
         // --uninstall.
         string uninstall =
            @"Software\Microsoft\Windows\CurrentVersion\Uninstall\ZalbeTra";
         groups.Add(new RegGroup {
            GuardPath = uninstall, GuardName = "InstallLocation",
            GuardValue = root,
            Values = new[] {
               Value(registry, uninstall, "DisplayName", "Ruxget"),
               Value(registry, uninstall, "DisplayVersion", Updater.CurrentVersion),
               Value(registry, uninstall, "InstallLocation", root),
               Value(registry, uninstall, "DisplayIcon",
                  Path.Combine(root, Program)),
               Value(registry, uninstall, "UninstallString",
                  Util.Quote(Path.Combine(root,
                     "WelroRia.exe")) + " --uninstall"),
               Value(registry, uninstall, "NoModify", "1", true),
               Value(registry, uninstall, "NoRepair", "1", true)
            }
         });
         return groups.ToArray();
      }

      /// <summary>
      /// Writes every Desired value and creates keys as needed. For Number values, Desired must be
      /// decimal text, or int.Parse throws partway through the groups.
      /// </summary>
      static void WriteGroups(RegistryKey registry, RegGroup[] groups)
      {
         foreach (var group in groups)
            foreach (var value in group.Values)
            {
               using (var key = registry.CreateSubKey(value.Path))
                  key.SetValue(value.Name, value.Number ?
                     (object)int.Parse(value.Desired) : value.Desired,
                     value.Number ? RegistryValueKind.DWord :
                     RegistryValueKind.String);
            }
      }

      /// <summary>
      /// Undoes groups value by value. An existing value is rewritten with its original kind, and a
      /// value that was absent is deleted, with no error if it is already gone. When guarded, a
      /// group is skipped unless its guard value matches case-insensitively, and a missing guard
      /// key also skips it.
      /// </summary>
      static void Restore(
         RegistryKey registry,
         RegGroup[] groups,
         bool guarded
      )
      {
         foreach (var group in groups)
         {
            if (guarded)
            {
               using (var guard = registry.OpenSubKey(group.GuardPath))
               {
                  if (guard == null || !string.Equals(Convert.ToString(
                     guard.GetValue(group.GuardName)
                  ), group.GuardValue, StringComparison.OrdinalIgnoreCase))
                     continue;
               }
            }
            // Values are processed in reverse, so a key's values are handled opposite to the order
            // Groups listed them.
            foreach (var value in group.Values.Reverse())
            {
               using (var key = registry.CreateSubKey(value.Path))
               {
                  if (value.Exists)
                     key.SetValue(value.Name, value.BeforeNumber ?
                        (object)int.Parse(value.Before) : value.Before,
                        value.BeforeNumber ? RegistryValueKind.DWord :
                        RegistryValueKind.String);
                  else key.DeleteValue(value.Name, false);
               }
            }
            // Longest paths first so child keys go before their parents. The keys between two of the
            // group's keys (shell and open under the scheme) were created with them and go too. Any
            // key still holding values or subkeys is kept.
            var paths = group.Values.Select(v => v.Path).Distinct().ToArray();
            // For the scheme group the paths are the scheme key and its shell\open\command key.
            // The intermediate prefixes under the scheme key are shell and shell\open, so deletion
            // runs command, then open, then shell, then the scheme key itself.
            foreach (string path in paths.SelectMany(p => Enumerable.Range(1, p.Length - 1).Where(i => p[i] == '\\').Select(i => p.Substring(0, i))
               .Where(parent => paths.Any(q => parent.StartsWith(q + "\\"))).Concat(new[] { p })).Distinct().OrderByDescending(p => p.Length))
            {
               using (var key = registry.OpenSubKey(path))
               {
                  // A key that is missing falls through to DeleteSubKey, which is told not to
                  // throw when the key does not exist.
                  if (key != null && (key.SubKeyCount > 0 || key.ValueCount > 0))
                     continue;
               }
               registry.DeleteSubKey(path, false);
            }
         }
      }

      /// <summary>
      /// Finds processes by file name for both launcher names and compares their full executable
      /// paths with the root, so a same-named program elsewhere does not count. Processes whose
      /// MainModule cannot be read throw and are skipped by the catch.
      /// </summary>
      public static bool Running(string root)
      {
         foreach (string name in new[] { Program, LegacyProgram })
            foreach (var process in Process.GetProcessesByName(
               Path.GetFileNameWithoutExtension(name)
            ))
               using (process)
                  try
                  {
                     if (string.Equals(process.MainModule.FileName,
                        Path.Combine(root, name),
                        StringComparison.OrdinalIgnoreCase))
                        return true;
                  }
                  catch { }
         return false;
      }

      /// <summary>
      /// Returns null when the assembly holds no resource by this name.
      /// </summary>
      public static Stream Payload()
      {
         return Assembly.GetExecutingAssembly().
            GetManifestResourceStream("VeldenorPayload");
      }

      /// <summary>
      /// Runs the whole install or update as one unit: it validates, stages and hashes the payload,
      /// captures the registry, swaps files with backups, writes the manifest, registry and
      /// receipt, and prunes old backups. If any step fails, the catch reverses what was done, in
      /// reverse order, and rethrows. The finally clears the staging folder on both paths.
      /// </summary>
      public static InstallReceipt Apply(
         string root,
         RegistryKey registry,
         Stream payload,
         string setupFile,
         bool shortcuts
      )
      {
         root = Path.GetFullPath(root);
         // This refuses a drive root. For root "D:\", the path root trimmed is "D:" and so is root
         // trimmed, so it throws.
         string drive = Path.GetPathRoot(root).TrimEnd('\\');
         if (drive == root.TrimEnd('\\'))
            throw new Exception("不能安装到磁盘根目录");
         if (Running(root))
            throw new Exception("请先关闭正在运行的 Ruxget，再安装更新");
         Directory.CreateDirectory(root);
         // The stage name is unique per run. The backup name uses UTC ticks, so later runs get
         // numerically larger suffixes, which the pruning step relies on.
         string stage = Path.Combine(root, "data",
            "install-stage-" + Guid.NewGuid().ToString("N"));
         string backup = Path.Combine(root, "data",
            "install-backup-" + DateTime.UtcNow.Ticks);
         Directory.CreateDirectory(stage);
         Directory.CreateDirectory(backup);
         var changed = new List<string>();
         var createdShortcuts = new List<string>();
         RegGroup[] previous = null;
         string nativePath = Path.Combine(root, "native-host.json");
         // The manifest's prior text is captured before anything changes, so the catch can write
         // it back, or delete a manifest that did not exist before.
         string nativeBefore = File.Exists(nativePath) ?
            File.ReadAllText(nativePath, Encoding.UTF8) : null;
         InstallReceipt receipt = null;
         string receiptPath = Path.Combine(root, "installation.json");
         if (File.Exists(receiptPath))
         {
            receipt = Util.Json().Deserialize<InstallReceipt>(
               File.ReadAllText(receiptPath, Encoding.UTF8)
            );
            // An existing receipt must have registry and file lists, an id of 32 lowercase hex
            // digits (a Guid in "N" form), and the same root ignoring case. This check throws
            // before any file or registry change.
            if (receipt == null || receipt.Registry == null ||
               receipt.Files == null ||
               !Regex.IsMatch(receipt.Id ?? "", "^[a-f0-9]{32}$") ||
               !string.Equals(receipt.Root, root,
                  StringComparison.OrdinalIgnoreCase))
               throw new Exception("已有安装记录不匹配，已保留原文件");
         }
         try
         {
            PayloadManifest manifest;
            using (var zip = new ZipArchive(payload, ZipArchiveMode.Read))
            {
               var entry = zip.GetEntry("payload-manifest.json");
               if (entry == null)
                  throw new Exception("安装包缺少校验清单");
               using (var reader = new StreamReader(entry.Open(), Encoding.UTF8))
                  manifest = Util.Json().Deserialize<
                     PayloadManifest>(reader.ReadToEnd());
               // The manifest needs at least one file, and no two paths may differ only by case.
               if (manifest.files.Length == 0 ||
                  manifest.files.Select(f => f.Path)
                     .Distinct(StringComparer.OrdinalIgnoreCase).Count() !=
                  manifest.files.Length)
                  throw new Exception("安装包文件清单无效");
               foreach (var file in manifest.files)
               {
                  // Each path must be one of the fixed names or a single file directly under
                  // licenses/, and each hash must be 64 lowercase hex digits. Both are checked
                  // before that entry is extracted.
                  if (!Regex.IsMatch(file.Path ?? "",
                     @"^(Ruxget\.exe|README\.md|components\.json|" +
                     @"identity\.json|Veldenor\.Interface\.dll|" +
                     @"Microsoft\.Web\.WebView2\.(Core|WinForms)\.dll|" +
                     @"WebView2Loader\.dll|LICENSE|bin/aria2c\.exe|" +
                     @"licenses/[^/\\]+)$") ||
                     !Regex.IsMatch(file.Sha256 ?? "", "^[a-f0-9]{64}$"))
                     throw new Exception("安装包含受保护路径");
                  string target = Full(stage, file.Path);
                  var source = zip.GetEntry(file.Path);
                  // An entry larger than 16777216 bytes (16 MiB) is refused. After copying, the
                  // file's hash is compared by exact string equality with the manifest value.
                  if (source == null || source.Length > 16777216)
                     throw new Exception("安装包内容无效");
                  Directory.CreateDirectory(Path.GetDirectoryName(target));
                  using (var input = source.Open())
                  using (var output = File.Create(target))
                     input.CopyTo(output);
                  if (ComponentStore.Hash(target) != file.Sha256)
                     throw new Exception("安装包文件校验失败：" + file.Path);
               }
            }
            // The registry is captured after the payload checks pass and before any file moves.
            // The same snapshot feeds WriteGroups and the catch's Restore.
            previous = Groups(root, registry);
            // Origins are read now, because the manifest is overwritten later in this method.
            var existingOrigins = ExistingOrigins(root, registry);
            // The sort key is 1 for the launcher and 0 for the rest, so the launcher is swapped
            // last. OrderBy is stable, so the other files keep their manifest order.
            foreach (var file in manifest.files.OrderBy(
               f => string.Equals(
                  f.Path, Program, StringComparison.OrdinalIgnoreCase
               ) ? 1 : 0
            ))
            {
               string target = Full(root, file.Path);
               string source = Full(stage, file.Path);
               string sideBackup = Full(backup, file.Path);
               Directory.CreateDirectory(Path.GetDirectoryName(target));
               Directory.CreateDirectory(Path.GetDirectoryName(sideBackup));
               // File.Replace moves the old file into the matching backup path. A file that is new
               // is simply moved in. Either way its path is recorded in changed for rollback.
               if (File.Exists(target))
                  File.Replace(source, target, sideBackup);
               else File.Move(source, target);
               changed.Add(file.Path);
            }
            string setupTarget = Path.Combine(root, "WelroRia.exe");
            // When setup is not already running from the target path, it is copied to a .new file
            // beside the target, then replaced in, with the old copy kept in backup.
            if (!string.Equals(Path.GetFullPath(setupFile),
               setupTarget, StringComparison.OrdinalIgnoreCase))
            {
               string staged = setupTarget + ".new";
               File.Copy(setupFile, staged, true);
               if (File.Exists(setupTarget))
                  File.Replace(staged, setupTarget,
                     Path.Combine(backup, "WelroRia.exe"));
               else File.Move(staged, setupTarget);
               changed.Add("WelroRia.exe");
            }
            // The legacy launcher is moved into backup rather than deleted, so a rollback can
            // bring it back.
            string oldLauncher = Path.Combine(root, LegacyProgram);
            if (File.Exists(oldLauncher))
            {
               File.Move(oldLauncher, Full(
                  backup,
                  LegacyProgram
               ));
               changed.Add(LegacyProgram);
            }
            // Reads the id from the identity.json just installed; an invalid id throws and
            // triggers the rollback.
            string id = Identity(root);
            Util.Atomic(nativePath, new {
               name = "org.veldenor.desktop",
               description = "Ruxget Desktop",
               path = Path.Combine(root, Program),
               type = "stdio",
               allowed_origins = BrowserBridge.Origins(
                  WithStore(existingOrigins),
                  id
               )
            });
            WriteGroups(registry, previous);
            // This deep copy via a JSON round trip lets the receipt's Before values be edited
            // without touching previous, which the catch still needs.
            var current = Util.Json().Deserialize<RegGroup[]>(
               Util.Json().Serialize(previous)
            );
            // On an update, each value's prior state is taken from the old receipt (matched on
            // exact path and name). Uninstall then restores the state from before the first
            // install, not the values the previous version wrote.
            if (receipt != null)
               foreach (var value in current.SelectMany(g => g.Values))
               {
                  var old = receipt.Registry.SelectMany(g => g.Values)
                     .FirstOrDefault(v => v.Path == value.Path &&
                        v.Name == value.Name);
                  if (old != null)
                  {
                     value.Before = old.Before;
                     value.Exists = old.Exists;
                     value.BeforeNumber = old.BeforeNumber;
                  }
               }
            // The id is kept across updates because Uninstall requires it to match expectedId. The
            // file list adds the setup copy with its freshly computed hash.
            var next = new InstallReceipt {
               Root = root,
               Id = receipt == null ? Guid.NewGuid().ToString("N") : receipt.Id,
               Version = Updater.CurrentVersion,
               Files = manifest.files.Concat(new[] { new InstalledFile {
                  Path = "WelroRia.exe", Sha256 = ComponentStore.Hash(setupTarget)
               }}).ToArray(),
               Registry = current,
               Shortcuts = receipt == null ? new string[0] :
                  MigrateShortcuts(root, receipt.Shortcuts)
            };
            // Newly created shortcuts are listed first, then joined with the migrated ones from
            // the old receipt, with exact duplicates dropped.
            if (shortcuts)
            {
               createdShortcuts.AddRange(CreateShortcuts(root));
               next.Shortcuts = createdShortcuts.Concat(next.Shortcuts ?? new string[0]).Distinct().ToArray();
            }
            // The receipt is the last required write, so from here on, a failure can only come
            // from the optional pruning below.
            Util.Atomic(receiptPath, next);
            try
            {
               // Sorting by name length, then ordinally, puts larger tick values first even when
               // they have more digits. The two newest folders, including this run's, are kept,
               // and errors while deleting the rest are ignored.
               foreach (var old in new DirectoryInfo(Path.Combine(root, "data"))
                  .GetDirectories("install-backup-*")
                  .OrderByDescending(d => d.Name.Length)
                  .ThenByDescending(d => d.Name, StringComparer.Ordinal)
                  .Skip(2)
               )
                  old.Delete(true);
            }
            catch (Exception) { }
            return next;
         }
         catch
         {
            // Rollback starts with the shortcuts created in this run, then the unguarded registry
            // restore, the manifest, and the files.
            foreach (var path in createdShortcuts)
               try { File.Delete(path); }
               catch { }
            if (previous != null)
               Restore(registry, previous, false);
            if (nativeBefore != null)
               File.WriteAllText(nativePath, nativeBefore,
                  new UTF8Encoding(false));
            else if (File.Exists(nativePath))
               File.Delete(nativePath);
            // Files are walked in reverse swap order. One with a backup is put back, and one
            // without a backup was new and is deleted.
            foreach (string relative in changed.AsEnumerable().Reverse())
            {
               string target = Full(root, relative);
               string old = Full(backup, relative);
               if (File.Exists(old))
               {
                  if (File.Exists(target))
                     File.Replace(old, target, null);
                  else File.Move(old, target);
               }
               else if (File.Exists(target))
                  File.Delete(target);
            }
            // Only empty folders of the backup are removed, so any file still left there is kept.
            try { RemoveEmpty(backup); }
            catch { }
            throw;
         }
         finally
         {
            // The finally deletes files that remain in stage, whether the install succeeded or
            // failed. Files already moved into the root are gone from it, and a path outside stage
            // throws.
            foreach (string file in Directory.GetFiles(
               stage, "*", SearchOption.AllDirectories
            ))
            {
               if (!Util.InDirectory(file, stage))
                  throw new Exception("安装暂存路径异常");
               File.Delete(file);
            }
            RemoveEmpty(stage);
         }
      }

      /// <summary>
      /// Creates a shortcut on the desktop and in the Start menu Programs folder wherever one with
      /// the same name does not already exist. Failures for one folder, or a missing WScript.Shell,
      /// are swallowed. The returned list holds only shortcuts created here, which is what rollback
      /// and the receipt rely on.
      /// </summary>
      static string[] CreateShortcuts(string root)
      {
         var links = new List<string>();
         try
         {
            Type shellType = Type.GetTypeFromProgID("WScript.Shell");
            if (shellType == null) return links.ToArray();
            object shell = Activator.CreateInstance(shellType);
            var folders = new[] {
               Environment.GetFolderPath(
                  Environment.SpecialFolder.DesktopDirectory
               ),
               Environment.GetFolderPath(
                  Environment.SpecialFolder.Programs
               )
            };
            foreach (string folder in folders)
               try
               {
                  string link = Path.Combine(folder, Shortcut);
                  if (File.Exists(link))
                     continue;
                  MakeShortcut(shell, link, root);
                  links.Add(link);
               }
               catch { }
         }
         catch { }
         return links.ToArray();
      }

      /// <summary>
      /// Uses dynamic so the WScript.Shell COM object is called late-bound, without an interop
      /// assembly.
      /// </summary>
      static void MakeShortcut(object app, string link, string root)
      {
         dynamic shell = app;
         dynamic shortcut = shell.CreateShortcut(link);
         shortcut.TargetPath = Path.Combine(root, Program);
         shortcut.WorkingDirectory = root;
         shortcut.Description = "Ruxget";
         shortcut.Save();
      }

      /// <summary>
      /// Treats a link as this install's only if it exists and is one of the four allowed paths
      /// (two folders times two names). Its target must also be either launcher inside root. Any
      /// COM failure counts as not owned.
      /// </summary>
      static bool OwnShortcut(string link, string root)
      {
         var folders = new[] {
            Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
            Environment.GetFolderPath(Environment.SpecialFolder.Programs)
         };
         if (!File.Exists(link) || !folders.Any(f =>
            new[] { Shortcut, LegacyShortcut }.Any(n =>
            string.Equals(link, Path.Combine(f, n),
               StringComparison.OrdinalIgnoreCase))))
            return false;
         try
         {
            dynamic shell = Activator.CreateInstance(
               Type.GetTypeFromProgID("WScript.Shell")
            );
            string target = shell.CreateShortcut(link).TargetPath;
            return new[] { Program, LegacyProgram }.Any(n =>
               string.Equals(target,
                  Path.Combine(root, n),
                  StringComparison.OrdinalIgnoreCase));
         }
         catch { return false; }
      }

      /// <summary>
      /// Replaces each owned legacy-named link with a new-name link in the same folder and keeps
      /// every other entry unchanged. If the replacement fails, the old path stays in the list. The
      /// result drops duplicates ignoring case.
      /// </summary>
      static string[] MigrateShortcuts(
         string root,
         string[] links
      )
      {
         var next = new List<string>();
         foreach (string link in links ?? new string[0])
         {
            if (!string.Equals(
               Path.GetFileName(link), LegacyShortcut,
               StringComparison.OrdinalIgnoreCase
            ) || !OwnShortcut(link, root))
            {
               next.Add(link);
               continue;
            }
            string target = Path.Combine(
               Path.GetDirectoryName(link), Shortcut
            );
            try
            {
               // An existing new-name link is not overwritten, but the legacy link is still
               // deleted and the new path recorded.
               if (!File.Exists(target))
                  MakeShortcut(Activator.CreateInstance(
                     Type.GetTypeFromProgID("WScript.Shell")
                  ), target, root);
               File.Delete(link);
               next.Add(target);
            }
            catch { next.Add(link); }
         }
         return next.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
      }

      /// <summary>
      /// Deletes empty folders depth-first. It returns at once for a missing folder or a reparse
      /// point, so it never descends through a junction or link, and it throws if a child resolves
      /// outside the parent.
      /// </summary>
      static void RemoveEmpty(string root)
      {
         if (!Directory.Exists(root) ||
            (File.GetAttributes(root) &
               FileAttributes.ReparsePoint) != 0)
            return;
         foreach (string directory in Directory.GetDirectories(root))
         {
            if (!Util.InDirectory(directory, root))
               throw new Exception("目录边界无效");
            RemoveEmpty(directory);
         }
         if (!Directory.EnumerateFileSystemEntries(root).Any())
            Directory.Delete(root);
      }

      /// <summary>
      /// Loads the receipt and requires the same root and expectedId, compared case-sensitively
      /// here, and that the launcher is not running. It restores the registry with guards, deletes
      /// files whose hash still matches, removes owned shortcuts and bookkeeping files, and prunes
      /// empty bin and licenses folders.
      /// </summary>
      public static void Uninstall(
         string root,
         RegistryKey registry,
         string expectedId
      )
      {
         root = Path.GetFullPath(root);
         string receiptPath = Path.Combine(root, "installation.json");
         var receipt = Util.Json().Deserialize<InstallReceipt>(
            File.ReadAllText(receiptPath, Encoding.UTF8)
         );
         if (receipt == null || receipt.Root != root ||
            receipt.Id != expectedId)
            throw new Exception("卸载记录无效，已保留所有文件");
         if (Running(root))
            throw new Exception("请先关闭 Ruxget 再卸载，下载记录会保留");
         var removable = receipt.Files.ToList();
         // Components known to ComponentStore for this root are added as bin/ paths with their
         // hashes, so they are removed alongside the payload files.
         foreach (var spec in new ComponentStore(root, null).Specs)
            removable.Add(new InstalledFile {
               Path = "bin/" + spec.name, Sha256 = spec.sha256
            });
         // Every path is validated first, so a bad path throws before any registry or file change.
         foreach (var file in removable)
            Full(root, file.Path);
         // Guarded, so a group whose guard value now points elsewhere keeps its current values.
         Restore(registry, receipt.Registry, true);
         // Paths are grouped ignoring case, and the first entry's hash is the one that decides.
         foreach (var file in removable.GroupBy(
            f => f.Path, StringComparer.OrdinalIgnoreCase
         ).Select(g => g.First()))
         {
            string full = Full(root, file.Path);
            // A file whose hash differs from the recorded one is left in place.
            if (File.Exists(full) && ComponentStore.Hash(full) == file.Sha256)
               File.Delete(full);
         }
         if (receipt.Shortcuts != null)
            foreach (string link in receipt.Shortcuts)
               if (OwnShortcut(link, root))
                  try { File.Delete(link); }
                  catch { }
         // These bookkeeping files, and their .bak siblings, are deleted whenever they exist, with
         // no hash check.
         foreach (string leaf in new[] {
            "native-host.json", "native-host.json.bak",
            "installation.json", "installation.json.bak"
         })
         {
            string path = Path.Combine(root, leaf);
            if (File.Exists(path))
               File.Delete(path);
         }
         // Only bin and licenses are pruned, and only if empty; the root and its data folder stay.
         foreach (string child in new[] { "bin", "licenses" })
            RemoveEmpty(Path.Combine(root, child));
      }
   }
}
