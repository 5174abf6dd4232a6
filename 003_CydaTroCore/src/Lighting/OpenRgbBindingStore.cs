/*
 * Stores one device key per owner as a JSON file named by the SHA-256 hex of the owner string,
 * with every access serialized on a lock shared by all instances. Bind calls Load first, so
 * binding the same key again does nothing and binding a different key throws. The first write goes
 * to a .tmp file, is flushed to disk and is then moved into place.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace CydaTro.Core.Lighting;

/// <summary>
/// Bewaart welk OpenRGB-apparaat bij de huidige eigenaar hoort, als JSON-bestand per eigenaar.
/// Een eenmaal vastgelegde koppeling wordt nooit door een andere vervangen.
/// </summary>
public sealed class OpenRgbBindingStore
{
    /// <summary>
    /// Static, so instances for different owners or directories also wait on each other; the lock
    /// is reentrant, which lets Bind call Load while holding it.
    /// </summary>
    static readonly object Gate = new();
    readonly string _directory, _owner;
    public OpenRgbBindingStore(string directory, string owner) { _directory=directory; _owner=owner; }
    string PathName => Path.Combine(_directory, Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(_owner)))+".json");

    sealed record Binding(string Owner, string Key);

    public string? Load()
    {
        lock(Gate)
        {
            if(!File.Exists(PathName)) return null;
            var b = JsonSerializer.Deserialize<Binding>(File.ReadAllText(PathName)) ?? throw new IOException("openrgb_binding_corrupt");
            // The owner is also stored inside the file, so a file whose stored owner differs from
            // this owner is rejected.
            if(b.Owner!=_owner || string.IsNullOrWhiteSpace(b.Key)) throw new IOException("openrgb_binding_owner_changed");
            return b.Key;
        }
    }

    public void Bind(string key)
    {
        lock(Gate)
        {
            var existing=Load(); if(existing is not null) { if(existing!=key) throw new IOException("openrgb_binding_changed"); return; }
            Directory.CreateDirectory(_directory); var tmp=PathName+".tmp";
            // Flush(true) forces the bytes to disk before the rename.
            using(var f=new FileStream(tmp,FileMode.Create,FileAccess.Write,FileShare.None)) { JsonSerializer.Serialize(f,new Binding(_owner,key)); f.Flush(true); }
            // Without overwrite, Move throws if the target file appeared after the Load check.
            File.Move(tmp,PathName,overwrite:false);
        }
    }
}
