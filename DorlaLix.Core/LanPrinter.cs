/*
 * Holds a discovered printer's address and model for display.
 */
namespace DorlaLix.Core;
/// <summary>Credential-free LAN identity; future transfers must validate Ip again.</summary>
public sealed record LanPrinter(string Ip,string Model)
{
 public override string ToString()=>Model+" · "+Ip;
}
