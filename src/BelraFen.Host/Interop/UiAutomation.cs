using System.Runtime.InteropServices;

namespace BelraFen.Host.Interop;

// The UI Automation client, as COM vtable interfaces: only the methods the self-check calls are
// typed, every other slot before them is a placeholder that keeps the vtable order.
internal static class UiAutomation
{
    /// <summary>CLSID_CUIAutomation.</summary>
    public static readonly Guid ClassId = new("ff48dba4-60ef-4201-aa87-54103eef594e");

    /// <summary>TreeScope_Children.</summary>
    public const int TreeScopeChildren = 2;
}

/// <summary>
/// The slot order must match the native vtable: every placeholder before CreateTrueCondition holds
/// its place, so removing or reordering one shifts each later call onto the wrong native method.
/// </summary>
[ComImport]
[Guid("30cbe57d-d9d0-452a-ab13-7ac5ac4825ee")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IUIAutomation
{
    void CompareElements();

    void CompareRuntimeIds();

    IUIAutomationElement GetRootElement();

    void ElementFromHandle();

    void ElementFromPoint();

    void GetFocusedElement();

    void GetRootElementBuildCache();

    void ElementFromHandleBuildCache();

    void ElementFromPointBuildCache();

    void GetFocusedElementBuildCache();

    void CreateTreeWalker();

    void GetControlViewWalker();

    void GetContentViewWalker();

    void GetRawViewWalker();

    void GetRawViewCondition();

    void GetControlViewCondition();

    void GetContentViewCondition();

    void CreateCacheRequest();

    IUIAutomationCondition CreateTrueCondition();
}

/// <summary>
/// FindAll is the fourth slot after IUnknown's; the three placeholders before it keep it there.
/// </summary>
[ComImport]
[Guid("d22108aa-8ac5-49a5-837b-37bbb3d7591e")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IUIAutomationElement
{
    void SetFocus();

    void GetRuntimeId();

    void FindFirst();

    IUIAutomationElementArray FindAll(int scope, IUIAutomationCondition condition);
}

/// <summary>
/// Has no members because a condition is only handed back to FindAll.
/// </summary>
[ComImport]
[Guid("352ffba8-0973-437c-a61f-f64cafd81df9")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IUIAutomationCondition
{
}

[ComImport]
[Guid("14314595-b4bc-4055-95f2-58f2e42c9855")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IUIAutomationElementArray
{
    /// <summary>
    /// The first slot after IUnknown's, so any member added here must go below it.
    /// </summary>
    int Length { get; }
}
