namespace VelteLin.UI.ViewModels.Pages;

/// <summary>
/// <see cref="SettingsViewModel"/>가 셸 호스트에 청하는 대상 교체·지점 해석의 종류 —
/// 셸(App)이 서버 호스트/계정 전환에 관여하는 동기를, 셸에 대한
/// 직접 참조 대신 이벤트로 모델링한다(P-2, P-5)
/// </summary>
public enum SettingsNavAction
{
    /// <summary>
    /// 서버 도메인을 바로 해석(실존 확인)하지 않고 인메모리 지점으로만 반영한다
    /// </summary>
    TestResolve,

    /// <summary>LAN↔WAN 전환 — 저장된 게이트웨이 지점을 해석한다</summary>
    ResolveLanWan,

    /// <summary>로그아웃</summary>
    Logout,

    /// <summary>계정관리에서 로그인 화면으로 복귀</summary>
    BackToSignIn,
}
