/*
 * Lifecycle states of a launcher update, read by the update card.
 */
namespace Evrilia.Launcher.Services;

public enum UpdateState
{
    Idle, Checking, Available, Downloading, Verifying, WaitingForFlash, Installing, Failed
}
