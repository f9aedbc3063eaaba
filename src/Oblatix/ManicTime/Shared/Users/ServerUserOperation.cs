namespace Oblatix.ManicTime.Shared.Users;

/// <summary>
/// What one user may do to another user (or to themselves).
/// </summary>
public enum ServerUserOperation
{
    Delete,
    Lock,
    Unlock,
    SetPrimaryTeam,
    ForgetPassword,
    ResetPassword
}
