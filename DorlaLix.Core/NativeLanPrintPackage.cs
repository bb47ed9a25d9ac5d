/*
 * Writes a sliced FDM job as the two native print files: the machine code from FdmMachineWriter
 * as .gcode, and beside it the .gcode.3mf print package that NativeLanPrintClient uploads. The
 * package is the project saved by ProjectStorage with its palette and object colours renumbered
 * into the job's slot order (FdmAceTools.NormalizePackageProject), plus the same machine code as
 * Metadata/plate_1.gcode (where PrinterNativeGcodePlan reads it) and its MD5 beside it.
 * NativePrintFileExport is the name the ACE export uses for the package path.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;

namespace DorlaLix.Core;

public static class NativeLanPrintPackage
{
    /// <summary>"Teil.gcode" gives "Teil.gcode.3mf".</summary>
    public static string PackagePath(string gcode) => gcode + ".3mf";

    /// <summary>
    /// missingColors says the caller has shown and accepted project colours without model paths of
    /// their own; they are folded into the nearest printed colour.
    /// </summary>
    public static void Write(string package, string gcode, FdmJob job, PrinterProfile profile, WorkspaceProject project, FdmMachineCode code, bool missingColors)
    {
        int[] slots = FdmAceTools.ProjectSlots(job, project);
        if (!missingColors && FdmAceTools.MissingModelSlots(job, project).Length != 0)
            throw new InvalidOperationException("ACE: Projektfarben ohne eigene Druckbahnen wurden nicht bestätigt.");
        WorkspaceProject packed = FdmAceTools.NormalizePackageProject(job, project, slots);
        // The G-code goes to a temporary file first, so a rejected job leaves no partial file.
        string temp = gcode + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var writer = new StreamWriter(temp, false, new UTF8Encoding(false))) FdmMachineWriter.Write(writer, job, profile, default, code);
            File.Move(temp, gcode, true);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
        Pack(package, gcode, packed);
    }

    private static void Pack(string package, string gcode, WorkspaceProject packed)
    {
        ProjectStorage.Save(package, packed);
        using var zip = ZipFile.Open(package, ZipArchiveMode.Update);
        zip.CreateEntryFromFile(gcode, "Metadata/plate_1.gcode", CompressionLevel.Fastest);
        string md5;
        using (var file = File.OpenRead(gcode)) md5 = Convert.ToHexString(MD5.HashData(file)).ToLowerInvariant();
        using var entry = new StreamWriter(zip.CreateEntry("Metadata/plate_1.gcode.md5").Open());
        entry.Write(md5);
    }
}

/// <summary>The ACE export's name for the package path beside a G-code file.</summary>
public static class NativePrintFileExport
{
    public static string PackagePath(string gcode) => NativeLanPrintPackage.PackagePath(gcode);
}
