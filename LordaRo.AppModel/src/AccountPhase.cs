/*
 * Lists the stages an account session passes through, from starting to logging out.
 */
using LordaRo.Control;

namespace LordaRo.AppModel;

public enum AccountPhase
{
    Starting,
    Checking,
    LoginRequired,
    LoggingIn,
    LoggedIn,
    LoggingOut,
}
