/*
 * Defines string keys for optional features, grouped under dot-separated prefixes such as project,
 * files and animation, with the bare Projects key standing apart. The values are const, so they
 * are copied into each assembly that uses them at compile time. A changed value takes effect only
 * after the dependent assemblies are rebuilt.
 */
namespace VelteLin.Core.Models;

public static class Features
{
    public const string Projects = "projects";
    public const string ProjectList = "project.list";
    public const string ProjectTimeline = "project.timeline";
    public const string WorkspaceCalendar = "workspace.calendar";
    public const string ProjectCalendar = "project.calendar";
    public const string ProjectChat = "project.chat";
    public const string FilesFolderTemplate = "files.folder_template";
    public const string FilesDepartmentFolders = "files.department_folders";
    public const string FilesFolderRules = "files.folder_rules";
    public const string FilesNamingRules = "files.naming_rules";
    public const string AnimationEpisodes = "animation.episodes";
    public const string AnimationRevision = "animation.revision";
    public const string AnimationContent = "animation.content";
    public const string AnimationSceneBoard = "animation.scene_board";
    public const string AnimationScenePlans = "animation.scene_plans";
    public const string AnimationBreakdown = "animation.breakdown";
    public const string AnimationNamingStandard = "animation.naming_standard";
}
