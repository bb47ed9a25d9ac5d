/*
 * Describes a printer's build volume and settings and checks them, and holds a few built-in
 * profiles and small result records.
 */
using System.Numerics;
namespace DorlaLix.Core;
public record PrinterProfile(string Name,PrintTechnology Technology,float Width,float Depth,float Height)
{
    public ResinScreenProfile ResinScreen { get; init; } = new(1920,1080,false,false);
    public ResinConnection ResinNetwork { get; init; } = new("",80,false);
    public int MaxSpeed { get; init; } = 600;
    public string? HardwareModel { get; init; }
    /// <summary>
    /// Falls back to the display name when no hardware model is set.
    /// </summary>
    public string Model => HardwareModel ?? Name;
    /// <summary>
    /// Returns the first error message found, or null when the profile is valid; the resin checks
    /// run only for resin printers.
    /// </summary>
    public string? Validate()
    {
        if(string.IsNullOrWhiteSpace(Name)||Name.Length>100||Name.Any(char.IsControl))return "Bitte einen gültigen Druckernamen eingeben.";
        // NaN and infinities fail this range check, as does any axis outside 10–2000.
        if(!Enum.IsDefined(Technology)||new[]{Width,Depth,Height}.Any(v=>!float.IsFinite(v)||v<10||v>2000))return "Bauraum je Achse: 10–2000 mm.";
        if(MaxSpeed<50||MaxSpeed>600)return "Maximales FDM-Tempo: 50–600 mm/s.";
        if(Technology==PrintTechnology.Resin)
        {
            if(ResinScreen is null||ResinNetwork is null)return "Resin-Profil unvollständig.";
            if(ResinScreen.Validate()is {} e)return e;
            // Checked only when both plate sizes are set; 0.001 tolerates rounding, so a plate
            // equal to the build area passes.
            if(ResinScreen.PlateWidthMm is {} pw&&ResinScreen.PlateDepthMm is {} pd&&(pw+.001<Width||pd+.001<Depth))return "Belichtbarer Bauraum darf nicht größer als die mechanische Druckplatte sein.";
            return ResinNetwork.Validate();
        }
        return null;
    }
}
public static class Profiles
{
    public static readonly PrinterProfile[]Defaults=[
        new("Anycubic Kobra 3 Max",PrintTechnology.Fdm,420,420,500),
        new("Generisch FDM",PrintTechnology.Fdm,220,220,250),
        new("Generisch Resin (Beispiel)",PrintTechnology.Resin,143,89,175)];
}
public sealed record LayerSection(float Z,IReadOnlyList<(Vector2 A,Vector2 B)> Segments);
public sealed record CreatorResult(Mesh Mesh,uint[]FaceColors);
