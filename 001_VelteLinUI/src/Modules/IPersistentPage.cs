namespace VelteLin.UI.Modules;

/// <summary>
/// A page that lives as long as its module, not as long as one visit: the shell keeps it when
/// another page replaces it, and its module disposes it on Detach.
/// </summary>
public interface IPersistentPage;
