/*
 * Plain data shapes for an install record: installed files with SHA-256 hashes, groups of registry
 * values and shortcut paths, plus the file list a payload manifest holds.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Web.Script.Serialization;

namespace ZalbeTra {
  public class InstalledFile { public string Path, Sha256; }
  public class RegValue { public string Path, Name, Desired, Before; public bool Exists, Number, BeforeNumber; }
  public class RegGroup { public string GuardPath, GuardName, GuardValue; public RegValue[] Values; }
  public class InstallReceipt {
    public string Root, Id, Version;
    public InstalledFile[] Files;
    public RegGroup[] Registry;
    public string[] Shortcuts;
  }
  class PayloadManifest { public InstalledFile[] files = new InstalledFile[0]; }
}
