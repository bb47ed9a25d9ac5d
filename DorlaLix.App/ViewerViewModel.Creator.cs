/*
 * Bundles a Mesh with a uint color array, a name and a Raw flag into one immutable, value-compared
 * record.
 */
using System.Numerics;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using DorlaLix.Core;
using System.Text.Json.Serialization;

namespace DorlaLix.App;

internal sealed record CreatorOutput(Mesh Mesh, uint[] Colors, string Name, bool Raw);
