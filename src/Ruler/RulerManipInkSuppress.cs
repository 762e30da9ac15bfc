/*
 * Process-wide static state that tells ink handling which inputs are driving a ruler manipulation.
 * It holds a set of touch contact IDs and a counter for mouse drags that have no known contact.
 * Contact ID 0 means "no contact": it is never tracked and never suppressed. ReleaseContact fires
 * OnContactEnding before untracking, so the handler still sees the contact as suppressed.
 */
using System;
using System.Collections.Generic;
using System.Windows.Input;
using CalmeFen.Toolbar.Pointer;

namespace CalmeFen.Ruler;

/// <summary>
/// 参考线操作期间抑制墨迹：按触控点 ID 跟踪正在操作参考线的触点，
/// 并对鼠标拖动做引用计数。
/// </summary>
internal static class RulerManipInkSuppress {
    /// <summary>
    /// A set, so tracking an ID twice adds nothing, and a single Untrack removes it.
    /// </summary>
    private static readonly HashSet<int> ContactIds = [];
    /// <summary>
    /// A counter rather than a flag, so overlapping mouse drags each need their own untrack.
    /// </summary>
    private static int _mouseManipRefCount;

    /// <summary>释放触控点时、取消跟踪之前调用。</summary>
    public static Action<int>? OnContactEnding { get; set; }

    public static void Track(int contactId) {
        if (contactId == 0) {
            return;
        }

        _ = ContactIds.Add(contactId);
    }

    public static void Untrack(int contactId) => _ = ContactIds.Remove(contactId);

    /// <summary>参考线拖拽无已知触控 ID 时，按鼠标拖动计数抑制墨迹。</summary>
    public static void TrackMouseManip() => _mouseManipRefCount++;

    public static void UntrackMouseManip() {
        // The count is clamped at zero, so surplus untracks cannot drive it negative and mask a
        // later TrackMouseManip.
        if (_mouseManipRefCount > 0) {
            _mouseManipRefCount--;
        }
    }

    public static bool IsMouseManipActive => _mouseManipRefCount > 0;

    /// <summary>由手写笔或数位板提升而来的鼠标事件不能作为参考线拖动的起手。</summary>
    public static bool ShouldIgnoreMouseDragBegin(MouseEventArgs e) =>
        e.StylusDevice is not null
        || ContactManager.ClassifyMouse(e) == PointerSource.PromotedMouse;

    /// <summary>
    /// 拖动已解析到触控 ID 时，释放先前计入的鼠标抑制，
    /// 避免 <see cref="IsMouseManipActive"/> 持续为真。
    /// </summary>
    public static void UntrackLeakedMouseManipAfterDigitizerDrag(int resolvedContactId) {
        // Releases only one unit, and only once a real contact ID has been resolved.
        if (resolvedContactId != 0 && _mouseManipRefCount > 0) {
            UntrackMouseManip();
        }
    }

    /// <summary>结束触控点的参考线操作：先通知 <see cref="OnContactEnding"/>，再取消跟踪。</summary>
    public static void ReleaseContact(int contactId) {
        if (contactId == 0) {
            return;
        }

        // Every exception from the handler is swallowed, so Untrack always runs.
        try {
            OnContactEnding?.Invoke(contactId);
        } catch {
            // 通知失败不影响 manip 结束收尾。
        }

        Untrack(contactId);
    }

    /// <summary>
    /// Resets both kinds of tracking without raising OnContactEnding.
    /// </summary>
    public static void ClearAll() {
        ContactIds.Clear();
        _mouseManipRefCount = 0;
    }

    public static bool ShouldSuppress(int contactId) => contactId != 0 && ContactIds.Contains(contactId);
}
