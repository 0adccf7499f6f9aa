using System.Text.Json;
using LordaRo.Control;

namespace LordaRo.AppModel;

/// <summary>
/// The order of values follows the verification steps.
/// </summary>
public enum EmailVerificationStep
{
    Identity,
    Confirmation,
    Complete,
}
