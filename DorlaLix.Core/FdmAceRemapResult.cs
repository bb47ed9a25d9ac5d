using System.Numerics;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DorlaLix.Core;

/// <summary>The job and project resulting from a material slot remap.</summary>
public sealed record FdmAceRemapResult(FdmJob Job, WorkspaceProject Project);
