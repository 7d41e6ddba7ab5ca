namespace VelteLin.UI.ViewModels.Pages;

/// <summary>Folder/file kind — Avalonia port of the WPF ExplorerItemViewModel kinds.</summary>
public enum ExplorerItemKind
{
    /// <summary>
    /// Folder and File are real entries; VirtualMain is a pinned aggregate, not a folder.
    /// </summary>
    Folder,
    File,
    /// <summary>“메인” 파일들을 한데 모아 보여주는 좌측 고정 항목(진짜 폴더 아님). 클릭하면
    /// 우측에 모든 <c>IsMain</c> 문서가 합쳐진 한 화면이 나온다.</summary>
    VirtualMain,
}
