namespace VelteLin.UI.Services;

/// <summary>Layout size class for review screens.</summary>
public enum LayoutMode { Phone, Tablet, Desktop }
