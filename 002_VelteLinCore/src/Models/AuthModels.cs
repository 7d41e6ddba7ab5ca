namespace VelteLin.Core.Models;

/// <summary>POST /api/auth/login body.</summary>
public sealed class LoginRequest
{
    public string Email { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
}

/// <summary>POST /api/auth/register body. InviteToken is left out when null.</summary>
public sealed class RegisterRequest
{
    public string Email { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public string? InviteToken { get; set; }
}

/// <summary>Register result. IsActive is false while the account waits for an admin's
/// approval, so no tokens come back with it.</summary>
public sealed class RegisterResponse
{
    public string Id { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public bool IsActive { get; set; }
}

/// <summary>Login and refresh result.</summary>
public sealed class TokenResponse
{
    public string AccessToken { get; set; } = string.Empty;
    public string RefreshToken { get; set; } = string.Empty;
    public string TokenType { get; set; } = "bearer";
}

/// <summary>POST /api/auth/change-password body.</summary>
public sealed class ChangePasswordRequest
{
    public string CurrentPassword { get; set; } = string.Empty;
    public string NewPassword { get; set; } = string.Empty;
}

/// <summary>GET /api/auth/me: the signed-in user with the roles and permissions the shell
/// gates on.</summary>
public sealed class MeResponse
{
    public string Id { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public string? AvatarPath { get; set; }
    public string? ManualStatus { get; set; }
    public bool IsActive { get; set; } = true;
    public List<string> Roles { get; set; } = [];
    public List<string> Permissions { get; set; } = [];
    public bool ActivityTrackingOptOut { get; set; }
    public bool ListAutoExpandEnabled { get; set; }
    public string CreatedAt { get; set; } = string.Empty;
}

/// <summary>One row of GET /api/users and the DM directory.</summary>
public sealed class UserSummary
{
    public string Id { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    public string? AvatarPath { get; set; }
    public bool IsActive { get; set; } = true;
    public string? ManualStatus { get; set; }
    public string? RoleName { get; set; }
    public string? RoleColor { get; set; }
    public string? RoleIcon { get; set; }
}

public sealed class RoleSimple
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
}

/// <summary>A crash written to disk by CrashLogService and sent to POST /api/client-crashes.
/// CreatedAt is a round-trip ("O") timestamp.</summary>
public sealed class ClientCrashReport
{
    public string CrashId { get; set; } = string.Empty;
    public string Source { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
    public string? Traceback { get; set; }
    public bool IsTerminating { get; set; }
    public string? AppVersion { get; set; }
    public string? Os { get; set; }
    public string? MachineName { get; set; }
    public string? UserName { get; set; }
    public string CreatedAt { get; set; } = string.Empty;
}

/// <summary>POST /api/sessions/activity-blocks result. More is true when the server wants the
/// next batch straight away.</summary>
public sealed class ActivityBlocksAck
{
    public List<ActivityBlockReject> Rejected { get; set; } = [];
    public bool More { get; set; }
}
