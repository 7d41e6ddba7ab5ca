namespace VelteLin.Core.Models;

/// <summary>A department (studio unit). EnabledFeatures holds the feature keys the shell attaches
/// modules for; StoredFeatures is what the admin saved, before parent features are implied.</summary>
public sealed class Department
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Code { get; set; } = string.Empty;
    public string? Color { get; set; }
    public string? Icon { get; set; }
    public string? Description { get; set; }
    public string? LogoUrl { get; set; }
    public bool IsActive { get; set; } = true;
    public List<string> EnabledFeatures { get; set; } = [];
    public List<string> StoredFeatures { get; set; } = [];
}

/// <summary>One feature the server knows: its key, the shell module it belongs to and the
/// feature it sits under (null for a top-level one).</summary>
public sealed class DepartmentFeatureDef
{
    public string Key { get; set; } = string.Empty;
    public string Label { get; set; } = string.Empty;
    public string? ModuleKey { get; set; }
    public string? ParentKey { get; set; }
    /// <summary>Keys of the features this one needs enabled.</summary>
    public List<string> Requires { get; set; } = [];
}

public sealed class DepartmentMember
{
    public string UserId { get; set; } = string.Empty;
    public string? DisplayName { get; set; }
    public string Email { get; set; } = string.Empty;
    public bool IsLead { get; set; }
}

public sealed class CreateDepartmentRequest
{
    public string Name { get; set; } = string.Empty;
    public string Code { get; set; } = string.Empty;
    public string? Color { get; set; }
    public string? Icon { get; set; }
    public string? Description { get; set; }
    public List<string>? EnabledFeatures { get; set; }
}

/// <summary>Partial update: null fields are not sent.</summary>
public sealed class UpdateDepartmentRequest
{
    public string? Name { get; set; }
    public string? Description { get; set; }
    public string? Color { get; set; }
    public string? Icon { get; set; }
    public bool? IsActive { get; set; }
}

/// <summary>PUT body: the full member set, with the leads among them.</summary>
public sealed class SetDepartmentMembersRequest
{
    public List<string> UserIds { get; set; } = [];
    public List<string> LeadUserIds { get; set; } = [];
}

/// <summary>A production stop of a department: a named set of template tasks.</summary>
public sealed class DepartmentStop
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public int SortOrder { get; set; }
    public List<string> TemplateTaskIds { get; set; } = [];
}
