namespace VelteLin.UI.ViewModels.Pages;

/// <summary>환경 설정 하위 섹션. 한 번에 한 섹션만 표시한다(관리자 섹션과 같은 방식).</summary>
/// <remarks>
/// "프로필" == "계정관리". 드롭다운 메뉴의 두 항목이 같은 명칭(연결/환경 설정)을 쓰던
/// 것을, 이 페이지를 여는 항목은 "계정관리"로 바꾸고 페이지 안의 섹션 이름은 프로필로
/// 유지한다.
/// </remarks>
public enum SettingsSection
{
    /// <summary>
    /// The section the page opens on when none is asked for; it shows the connection settings.
    /// </summary>
    General,

    /// <summary>서버 연결</summary>
    Connection,

    /// <summary>테마 — 다크모드/라이트모드</summary>
    Theme,

    /// <summary>
    /// Sync has no doc comment; it is shown alone, like every other section.
    /// </summary>
    Sync,

    /// <summary>표시 이름·상태 메시지</summary>
    Profile,

    /// <summary>비밀번호 변경</summary>
    Password,

    /// <summary>읽음 확인·오프라인</summary>
    Privacy,

    /// <summary>
    /// Profile opens from the "계정관리" menu entry but keeps the name Profile inside the page.
    /// </summary>
    About,
}
