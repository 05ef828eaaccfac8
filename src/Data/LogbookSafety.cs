using System.Text.Json;
using Stratumworx.Sheets;
using Stratumworx.Sheets.Xlsx;

namespace SARSLogbook.Data;

/// <summary>
/// A copy of the book while it is open and changed, so a crash is not a lost day.
/// It stays until the book is saved; found next start, it is offered back.
/// </summary>
public sealed record RecoveryCopy(string CopyPath, string? Original, DateTime SavedAt)
{
    public string Name => Original is null ? "a new logbook" : Path.GetFileName(Original);
}

public sealed class LogbookSafety
{
    public LogbookSafety(string root) => Root = root;

    /// <summary>Where the copies and the backups live, under the user's data folder.</summary>
    public static string DefaultRoot => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SARSLogbook");

    public string Root { get; }
    public string RecoveryFolder => Path.Combine(Root, "Recovery");
    public string BackupFolder => Path.Combine(Root, "Backups");

    /// <summary>
    /// Letters cannot stand for a book: 2025 and 2026 are different books, both
    /// called Logbook, and the same name in two folders is two books too. The
    /// path, not the name, is what is asked about.
    /// </summary>
    private static string Key(string? original)
    {
        // All unsaved books share one recovery slot, so a second one replaces the first.
        if (original is null)
        {
            return "Unsaved logbook";
        }

        // Upper-cased, so two spellings of one path differ only in case and still give the same
        // key.
        var full = Path.GetFullPath(original).ToUpperInvariant();
        // The first 8 hex digits of a SHA-256 of the full path tell apart books with the same
        // name.
        var hash = System.Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(full)))[..8];
        return Path.GetFileNameWithoutExtension(original) + " " + hash;
    }

    private string CopyPathFor(string? original) => Path.Combine(RecoveryFolder, Key(original) + ".xlsx");
    private static string NotePathFor(string copy) => Path.ChangeExtension(copy, ".json");

    /// <summary>
    /// The copy is written whole and then moved over the last one. A crash
    /// while it is being written leaves the last good copy, not a half file.
    /// </summary>
    public string WriteRecovery(Workbook book, string? original, DateTime now)
    {
        Directory.CreateDirectory(RecoveryFolder);
        var copy = CopyPathFor(original);
        // The temp file sits in the same folder, so the move is a rename.
        var temp = copy + ".tmp";
        using (var stream = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            XlsxFile.Save(book, stream);
        }
        File.Move(temp, copy, overwrite: true);
        // The note goes last. Pending finds copies only through notes, so a copy without its note
        // is never offered.
        File.WriteAllText(NotePathFor(copy), JsonSerializer.Serialize(new Note(original, now)));
        return copy;
    }

    public void ClearRecovery(string? original)
    {
        var copy = CopyPathFor(original);
        foreach (var path in new[] { copy, NotePathFor(copy) })
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
    }

    /// <summary>
    /// Copies whose book has not been written since the copy was made,
    /// newest first.
    /// </summary>
    public List<RecoveryCopy> Pending()
    {
        var result = new List<RecoveryCopy>();
        if (!Directory.Exists(RecoveryFolder))
        {
            return result;
        }

        foreach (var note in Directory.GetFiles(RecoveryFolder, "*.json"))
        {
            var copy = Path.ChangeExtension(note, ".xlsx");
            if (!File.Exists(copy))
            {
                continue;
            }

            Note? saved;
            try
            {
                // An unreadable note is skipped rather than stopping the list.
                saved = JsonSerializer.Deserialize<Note>(File.ReadAllText(note));
            }
            catch (JsonException)
            {
                continue;
            }
            if (saved is null)
            {
                continue;
            }

            // A book written after its copy was made has been saved since;
            // that copy is not offered.
            if (saved.Original is null || !File.Exists(saved.Original)
                || File.GetLastWriteTime(saved.Original) <= saved.SavedAt)
            {
                result.Add(new RecoveryCopy(copy, saved.Original, saved.SavedAt));
            }
        }

        return [.. result.OrderByDescending(c => c.SavedAt)];
    }

    /// <summary>Dated, under the book's name.</summary>
    public string? Backup(string path, int keep, DateTime now)
    {
        // Keep 0 or less turns backups off, and nothing is deleted.
        if (keep <= 0 || !File.Exists(path))
        {
            return null;
        }
        var folder = Path.Combine(BackupFolder, Key(path));
        Directory.CreateDirectory(folder);
        // Two backups in the same second share a name, and the later one replaces the earlier.
        var destination = Path.Combine(folder,
            $"{Path.GetFileNameWithoutExtension(path)} {now:yyyy-MM-dd HHmmss}{Path.GetExtension(path)}");
        File.Copy(path, destination, overwrite: true);

        // Newest first; the rest go. Done after the copy, so a failure to tidy
        // up never looks like a failure to back up.
        foreach (var old in BackupsOf(path).Skip(keep))
        {
            File.Delete(old);
        }
        return destination;
    }

    /// <summary>Newest first.</summary>
    public List<string> BackupsOf(string path)
    {
        var folder = Path.Combine(BackupFolder, Key(path));
        if (!Directory.Exists(folder))
        {
            return [];
        }
        // Dated yyyy-MM-dd HHmmss: the name sorts as the time does.
        return [.. Directory.GetFiles(folder).OrderByDescending(f => Path.GetFileName(f), StringComparer.Ordinal)];
    }

    private sealed record Note(string? Original, DateTime SavedAt);
}
