/*
 * The events at which TokenRotationPolicy decides whether rotation is due.
 */
namespace Melvitix.MusicKit;

internal enum RotationTrigger
{
    SetQueue,
    Play,
    Skip,
    IdleTimer,
}
