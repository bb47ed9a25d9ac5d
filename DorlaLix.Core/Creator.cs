using System.Text.Json;

namespace DorlaLix.Core
{
    /// <summary>
    /// Snapshot of the shell window placement and camera framing.
    /// </summary>
    public sealed record CreatorSessionView(double Left, double Top, double Width, double Height,
                                            bool Maximized, double Yaw, double Pitch, double Distance,
                                            double TargetX, double TargetY, double TargetZ, int Selected,
                                            int Tool, bool Ghosts);

    /// <summary>Persistent state: the placed blocks and the workspace view.</summary>
    public sealed record CreatorSession(CreatorBlock[] Blocks, CreatorSessionView View);
}
