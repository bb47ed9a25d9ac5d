/*
 * Saves and restores a modelling session as JSON metadata plus one binary file per distinct mesh.
 * When the current metadata file cannot be read, it falls back to the previous one. Save validates
 * the blocks and writes each mesh instance once, under an ID tied to that instance. It then
 * replaces the metadata atomically, so the old file becomes the backup, and deletes mesh files
 * that neither metadata file references. Load registers loaded meshes under their stored IDs, so a
 * later Save reuses those files instead of writing copies.
 */
namespace DorlaLix.Core;

using System.Numerics;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;

/// <summary>
/// Crash-Sicherung für Creator-Bausteine, Meshes und Ansicht. Jedes Mesh wird einmal unter einer eigenen ID
/// gespeichert und nie überschrieben; die Metadaten werden atomar ersetzt, wobei die alte Datei als
/// vollständiger Vorgänger erhalten bleibt.
/// </summary>
public sealed class CreatorSessionStore(string directory)
{
    private readonly string directory = directory;
    private readonly string primary = Path.Combine(directory, "session.json");
    private readonly string backup = Path.Combine(directory, "session.previous.json");
    private readonly string meshDirectory = Path.Combine(directory, "meshes");
    /// <summary>
    /// Links each Mesh instance to its file ID without keeping the mesh alive. A separately created
    /// but identical mesh gets a new ID and a new file.
    /// </summary>
    private readonly ConditionalWeakTable<Mesh, MeshKey> keys = new();
    /// <summary>
    /// Bytes of the metadata last read or written; Save compares against them to skip rewriting an
    /// unchanged session.
    /// </summary>
    private byte[]? lastMetadata;
    /// <summary>
    /// Set when Load had to use the backup, so the next Save overwrites the unreadable primary
    /// without replacing the good backup.
    /// </summary>
    private bool preserveBackup;

    private record MeshKey(string Id);
    private record StoredBlock(CreatorBlock Block, string? MeshId);
    private record Document(int Version, CreatorSessionView View, StoredBlock[] Blocks);

    /// <summary>
    /// Only 32-digit hex GUIDs pass, so IDs from the JSON cannot contain separators or dots and
    /// MeshPath stays inside the mesh directory. Cleanup uses the same test to leave other files
    /// alone.
    /// </summary>
    private static bool SafeId(string id) => Guid.TryParseExact(id, "N", out _);

    public CreatorSession? Load(out bool recovered)
    {
        recovered = false;
        lastMetadata = null;
        preserveBackup = false;
        // Null means nothing was ever saved; an exception means files exist but none is readable.
        if (!File.Exists(primary) && !File.Exists(backup)) return null;
        Exception? first = null;
        if (File.Exists(primary))
        {
            try { return Read(primary); } catch (Exception ex) { first = ex; }
        }
        if (File.Exists(backup))
        {
            // lastMetadata is cleared again after Read set it, so the next Save never skips
            // writing and the primary gets rewritten.
            try { var result = Read(backup); recovered = true; preserveBackup = true; lastMetadata = null; return result; }
            catch (Exception ex) { first ??= ex; }
        }
        throw new InvalidDataException("Keine lesbare Creator-Sicherung gefunden.", first);
    }

    private CreatorSession Read(string path)
    {
        var info = new FileInfo(path);
        // The size is checked before reading, so an oversized file is rejected without loading it
        // into memory.
        if (info.Length > 4_000_000)
            throw new InvalidDataException("Creator-Metadaten zu groß.");
        var bytes = File.ReadAllBytes(path);
        var document = JsonSerializer.Deserialize<Document>(bytes)
            ?? throw new InvalidDataException("Leere Creator-Sicherung.");
        if (document.Version != 1 || document.View is null || document.Blocks is null || document.Blocks.Length > 40)
            throw new InvalidDataException("Ungültige Creator-Sicherung.");
        var meshes = new Dictionary<string, Mesh>(StringComparer.Ordinal);
        var blocks = new List<CreatorBlock>();
        foreach (var stored in document.Blocks)
        {
            if (stored?.Block is null) throw new InvalidDataException("Ungültiger Creator-Baustein.");
            var block = stored.Block;
            // Imported always comes from the mesh file, never from the JSON; a block without
            // MeshId has Imported forced to null.
            if (stored.MeshId is not { } meshId)
                block = block with { Imported = null };
            else
            {
                // Blocks sharing a MeshId get the same Mesh instance, and keys.Add runs only once
                // per instance, since it throws on an existing key.
                if (!meshes.TryGetValue(meshId, out var mesh))
                {
                    mesh = ReadMesh(MeshPath(meshId));
                    meshes.Add(meshId, mesh);
                    keys.Add(mesh, new MeshKey(meshId));
                }
                block = block with { Imported = mesh };
            }
            var error = block.Validate();
            if (error is not null) throw new InvalidDataException(error);
            blocks.Add(block);
        }
        lastMetadata = bytes;
        return new CreatorSession(blocks.ToArray(), document.View);
    }

    private string MeshPath(string id)
    {
        if (!SafeId(id)) throw new InvalidDataException("Ungültige Creator-Mesh-ID.");
        return Path.Combine(meshDirectory, id + ".mesh");
    }

    private static Mesh ReadMesh(string path)
    {
        using var stream = File.OpenRead(path);
        using var r = new BinaryReader(stream);
        if (r.ReadInt32() != MeshMagic) throw new InvalidDataException("Ungültige Creator-Mesh-Datei.");
        int vertices = r.ReadInt32(), faces = r.ReadInt32();
        // The file must be exactly 12 header bytes plus 12 per vertex and 12 per face; 3 vertices
        // and 1 face give 12 + 36 + 12 = 60 bytes. The long arithmetic avoids overflow near the
        // limits.
        if (vertices is < 1 or > 15_000_000 ||
            faces is < 1 or > 5_000_000 ||
            r.BaseStream.Length != 12L + 12L * vertices + 12L * faces)
            throw new InvalidDataException("Creator-Mesh beschädigt oder zu groß.");
        var points = new Vector3[vertices];
        for (int i = 0; i < vertices; i++)
        {
            var point = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
            if (!float.IsFinite(point.X) || !float.IsFinite(point.Y) || !float.IsFinite(point.Z))
                throw new InvalidDataException("Ungültiger Mesh-Eckpunkt.");
            points[i] = point;
        }
        var tris = new Face[faces];
        for (int i = 0; i < faces; i++)
        {
            int a = r.ReadInt32(), b = r.ReadInt32(), c = r.ReadInt32();
            // The uint cast turns negative indices into huge values, so one comparison rejects
            // both negative and too-large indices.
            if ((uint)a >= vertices || (uint)b >= vertices || (uint)c >= vertices)
                throw new InvalidDataException("Ungültiger Mesh-Index.");
            tris[i] = new Face(a, b, c);
        }
        return new Mesh(points, tris);
    }

    private const int MeshMagic = 0x4D53434D;

    private string StoreMesh(Mesh mesh)
    {
        // The first Save of a mesh instance creates its ID; later saves of that instance get the
        // same ID back.
        MeshKey token = keys.GetValue(mesh, _ => new(Guid.NewGuid().ToString("N")));
        var path = MeshPath(token.Id);
        if (File.Exists(path)) return token.Id;
        if (mesh.Vertices.Length is < 1 or > 15_000_000 || mesh.Faces.Length is < 1 or > 5_000_000)
            throw new InvalidDataException("Creator-Mesh außerhalb der Sicherungsgrenzen.");
        AtomicWrite(path, s =>
        {
            using var w = new BinaryWriter(s, Encoding.UTF8, true);
            w.Write(MeshMagic); w.Write(mesh.Vertices.Length);
            w.Write(mesh.Faces.Length);
            foreach (var p in mesh.Vertices) { w.Write(p.X); w.Write(p.Y); w.Write(p.Z); }
            foreach (var f in mesh.Faces) { w.Write(f.A); w.Write(f.B); w.Write(f.C); }
            w.Flush();
        });
        return token.Id;
    }

    public void Save(CreatorSession state)
    {
        if (state.Blocks.Length > 40) throw new InvalidDataException("Zu viele Creator-Bausteine.");
        Directory.CreateDirectory(directory); Directory.CreateDirectory(meshDirectory);
        var stored = new StoredBlock[state.Blocks.Length];
        for (int i = 0; i < stored.Length; i++)
        {
            var block = state.Blocks[i];
            var error = block.Validate();
            if (error is not null) throw new InvalidDataException(error);
            // Imported is stripped before serialization, so vertex data lives only in the mesh
            // files and the JSON holds just the ID.
            stored[i] = new StoredBlock(block with {Imported = null},
                block.Imported is null ? null : StoreMesh(block.Imported));
        }
        var document = new Document(1, state.View, stored);
        byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(document);
        // Unchanged metadata is not rewritten, which also keeps the backup from being replaced by
        // an identical copy. No skip happens while preserveBackup is set or the primary is
        // missing.
        if (!preserveBackup && lastMetadata is not null && bytes.AsSpan().SequenceEqual(lastMetadata) && File.Exists(primary)) return;
        // A null previous makes AtomicWrite move over the primary instead of replacing it, so the
        // backup used by a recovery survives.
        AtomicWrite(primary, s => s.Write(bytes), preserveBackup ? null : backup);
        // Cleanup runs only after the new metadata is in place, so no mesh the current file needs
        // is deleted first.
        preserveBackup = false; lastMetadata = bytes; Cleanup(document);
    }

    private void Cleanup(Document current)
    {
        // Any failure is swallowed, so cleanup problems never make a completed Save throw.
        try
        {
            // IDs referenced by the backup are kept too, so falling back to it still finds its
            // meshes.
            var referenced = current.Blocks!.Select(b => b.MeshId).Where(x => x is not null)
                .Select(x => x!).ToHashSet(StringComparer.Ordinal);
            if (File.Exists(backup))
            {
                var old = JsonSerializer.Deserialize<Document>(File.ReadAllBytes(backup));
                // An unexpected backup stops cleanup before anything is deleted.
                if (old?.Version != 1 || old.Blocks is null) return;
                foreach (var b in old.Blocks) if (b.MeshId is { } id) referenced.Add(id);
            }
            foreach (var file in Directory.EnumerateFiles(meshDirectory, "*.mesh"))
            {
                var name = Path.GetFileNameWithoutExtension(file);
                if (SafeId(name) && !referenced.Contains(name))
                    File.Delete(file);
            }
        }
        catch { }
    }

    private static void AtomicWrite(string path, Action<FileStream> write, string? previous = null)
    {
        // The unique temp name beside the target keeps concurrent writers apart, and CreateNew
        // fails rather than reuse an existing file.
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var s = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None, 65536))
            { write(s); s.Flush(true); }
            // With a previous path, File.Replace installs the new file and moves the old one to
            // previous; otherwise the temp file simply overwrites the target.
            if (File.Exists(path) && previous is not null) File.Replace(temp, path, previous, true);
            else File.Move(temp, path, true);
        }
        finally { if (File.Exists(temp)) { try { File.Delete(temp); } catch { } } }
    }
}
