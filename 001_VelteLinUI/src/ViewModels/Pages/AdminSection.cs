namespace VelteLin.UI.ViewModels.Pages;

/// <summary>관리자 하위 섹션(메뉴) 키 — 한 번에 한 섹션만 표시.</summary>
/// <remarks>관리자 IA 개편(IMPROVEMENT_DESIGNS §4.2, 안 C): 사용자·권한·로그인보안·부서(조직) /
/// 브랜딩·알림(시스템) / 서버·저장소·워커 상태. 진단(오류 로그·활동·스냅샷·폐기함)은 파일 탐색기
/// View 메뉴로 이관되어 여기서 제거. 공지는 이슈 시스템이 흡수(IMPROVEMENT_DESIGNS §5).</remarks>
public enum AdminSection
{
    /// <summary>
    /// Saved items may store these members by name or by value, so renaming or reordering members
    /// can break that compatibility.
    /// </summary>
    Overview,
    Users,
    Branding,
    /// <summary>조직 — 부서 계층 탭 + 프로젝트 관리.</summary>
    Departments,
    /// <summary>(deprecated) 기존 저장된 아이템 호환용 — 이슈 시스템이 흡수하여 메뉴에서 사라짐.</summary>
    Announcements,
    /// <summary>
    /// Storage sits beside the newer StoragePath and StorageCleanup entries added by the admin IA
    /// rework.
    /// </summary>
    Storage,
    Workers,
    /// <summary>(deprecated) 기존 저장된 아이템 호환용 — Storage 하위로 이동(2차, D11).</summary>
    Trash,
    /// <summary>
    /// Reports, ErrorLogs and Activity remain valid keys even though the summary says diagnostics
    /// moved to the explorer View menu.
    /// </summary>
    Reports,
    ErrorLogs,
    Activity,
    Server,
    Security,
    Notifications,
    Presence,
    // ---- 관리자 IA 개편 신설 ----

    /// <summary>로그인 보안 — 계정 잠금/2FA 정책(Stub) + 감사 로그 열람(<see cref="AdminAuditViewModel"/>).</summary>
    LoginSecurity,
    /// <summary>저장소 — 서버 저장 경로 + 파일 상태/툴체인 진단.</summary>
    StoragePath,
    /// <summary>저장소 — 휴지통/핀 보관 정리 + 보관 정책.</summary>
    StorageCleanup,
    /// <summary>프로젝트 — 프로젝트별 뷰 표시/숨김. <see cref="AdminProjectViewsViewModel"/>.</summary>
    ProjectViews,
    /// <summary>탐색기 — 좌측 네비게이션 규칙. <see cref="AdminSidebarNavViewModel"/>.</summary>
    SidebarNav,
    /// <summary>
    /// Contact is a newer section with no doc comment; only one section is ever shown at a time.
    /// </summary>
    Contact,
    /// <summary>스레드 잘 쓴 글 규칙 — 문서 길이, 체크박스 보고, 출처 URL 감점 기준.</summary>
    Scoring,
    Invitations,
    S3,
}
