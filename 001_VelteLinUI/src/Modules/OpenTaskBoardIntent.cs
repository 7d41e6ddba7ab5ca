namespace VelteLin.UI.Modules;

public sealed record OpenTaskBoardIntent(
    string ProjectId,
    string? ProjectName = null,
    string? TaskId = null,
    string? View = null,
    string? ReturnNavId = null);
