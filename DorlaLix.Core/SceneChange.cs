/*
 * The outcome of one scene edit: whether the scene was changed, and the text the window shows in
 * its status line. An edit that changed nothing adds no undo step.
 */
namespace DorlaLix.Core;

public sealed record SceneChange(bool Changed, string Message);
