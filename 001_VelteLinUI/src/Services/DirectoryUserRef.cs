/*
 * Resolves one user through the shared UserDirectory and keeps that result only once the directory
 * reports itself loaded, so lookups made before loading are repeated later.
 */
using Material.Icons;
using VelteLin.Core;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using VelteLin.UI.ViewModels.Comments;

namespace VelteLin.UI.Services;

/// <summary>
/// Kullanıcı dizininden tek bir kullanıcıyı çözer; dizin yüklendikten sonra sonucu önbelleğe alır.
/// </summary>
public sealed class DirectoryUserRef
{
    private DirectoryUserViewModel? _cached;

    public DirectoryUserViewModel? Resolve(string? userId, string? fallbackName)
    {
        if (_cached != null) return _cached;

        UserDirectory? directory = UserDirectory.Current;
        if (directory == null) return null;

        DirectoryUserViewModel resolved = directory.Resolve(userId, fallbackName);
        // A result from an unloaded directory is returned but not kept, so a later call can pick
        // up the loaded entry.
        if (directory.IsLoaded) _cached = resolved;
        return resolved;
    }
}
