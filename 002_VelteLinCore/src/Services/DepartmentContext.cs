using VelteLin.Core.Api;
using VelteLin.Core.Models;

namespace VelteLin.Core.Services;

/// <summary>
/// The departments the user belongs to and the active one, whose enabled features decide which
/// shell modules attach. The active id is remembered in the settings.
/// </summary>
public sealed class DepartmentContext
{
    private readonly IApiClient _api;
    private readonly IAppSettings _appSettings;

    public DepartmentContext(IApiClient api, IAppSettings appSettings)
    {
        _api = api;
        _appSettings = appSettings;
    }

    public event EventHandler? DepartmentsChanged;
    public event EventHandler? ActiveDepartmentChanged;

    public IReadOnlyList<Department> Departments { get; private set; } = [];
    public Department? ActiveDepartment { get; private set; }
    public string? ActiveDepartmentId => ActiveDepartment?.Id;

    public bool HasFeature(string key) =>
        ActiveDepartment?.EnabledFeatures.Contains(key, StringComparer.OrdinalIgnoreCase) == true;

    /// <summary>Reloads the departments. The active one stays if it is still listed (with its
    /// new features), else the one saved in the settings, else the first active one.</summary>
    public async Task RefreshAsync()
    {
        var departments = await _api.ListDepartmentsAsync();
        var wanted = ActiveDepartmentId ?? _appSettings.ActiveDepartmentId;
        Departments = departments;
        var active = departments.FirstOrDefault(d => d.Id == wanted)
            ?? departments.FirstOrDefault(d => d.IsActive)
            ?? departments.FirstOrDefault();
        DepartmentsChanged?.Invoke(this, EventArgs.Empty);
        await SetActiveAsync(active);
    }

    /// <summary>Makes the listed department with this id the active one and saves the choice.</summary>
    public Task SelectAsync(string departmentId) =>
        SetActiveAsync(Departments.FirstOrDefault(d => d.Id == departmentId) ?? ActiveDepartment);

    private async Task SetActiveAsync(Department? department)
    {
        var changed = department?.Id != ActiveDepartmentId ||
            !(department?.EnabledFeatures ?? []).SequenceEqual(ActiveDepartment?.EnabledFeatures ?? []);
        ActiveDepartment = department;
        if (!changed)
            return;
        if (department is not null && department.Id != _appSettings.ActiveDepartmentId)
        {
            _appSettings.ActiveDepartmentId = department.Id;
            await _appSettings.SaveAsync();
        }
        ActiveDepartmentChanged?.Invoke(this, EventArgs.Empty);
    }
}
