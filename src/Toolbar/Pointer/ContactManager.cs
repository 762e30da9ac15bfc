/*
 * Tracks the touch and pen contacts that are down, mapping each contact id to the window that
 * received it, so that mouse events can be told apart from ones promoted from touch or pen.
 * RegisterTouch and RegisterStylus both feed RegisterId, which also records the time of the latest
 * press; Release and ClearAll remove entries. ClassifyMouse hands the live count and that time to
 * ToolbarPointerPromotedMousePolicy. ReconcileStaleBeforeMouse is meant to run before it, so that
 * leftover ids do not make a real mouse look promoted. All state is static and shared by every
 * window.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;

namespace CalmeFen.Toolbar.Pointer;

/// <summary>
/// <para>
/// 觸控／數位板 contact 的登記處。
/// TouchDown / StylusDown 時登記 ContactId 及其擁有者視窗，
/// MouseDown 時以 <see cref="ClassifyMouse"/> 區分真實滑鼠與由觸控／數位板合成的滑鼠事件。
/// </para>
/// <para>
/// 僅保存於記憶體，不持久化。
/// </para>
/// </summary>
internal static class ContactManager
{
    /// <summary>
    /// Maps a contact id to its owner window. A null owner means the contact was registered without
    /// a window, and RegisterId may fill it in later.
    /// </summary>
    private static readonly Dictionary<int, Window?> _contacts = new();

    /// <summary>
    /// A touch-type StylusDown within this many milliseconds of a TouchDown is skipped. For
    /// example, TouchDown at tick 1000 and StylusDown at 1030 give 30 &lt; 50, so it is skipped.
    /// </summary>
    private const long TouchStylusDedupeMs = 50;
    /// <summary>
    /// If the last registration is older than 3000 ms, the reconcile clears every entry without
    /// asking the hardware.
    /// </summary>
    private const long StaleContactReconcileMaxMs = 3000;

    /// <summary>
    /// Environment.TickCount64 of the latest RegisterId call from either path. ClassifyMouse and
    /// the reconcile read it.
    /// </summary>
    private static long _lastDownTick64;
    /// <summary>
    /// Set only by the touch path and read only by the stylus dedupe check.
    /// </summary>
    private static long _lastTouchPathRegisterTick64;

    public static int ActiveCount => _contacts.Count;

    public static long LastDownTick64 => _lastDownTick64;

    /// <summary>WPF TouchDown 路徑：登記觸控 contact。</summary>
    public static void RegisterTouch(TouchDevice touchDevice, Window? owner = null)
    {
        if (touchDevice == null) return;
        _lastTouchPathRegisterTick64 = Environment.TickCount64;
        RegisterId(touchDevice.Id, owner);
    }

    /// <summary>
    /// WPF StylusDown 路徑。Windows 觸控往往同時觸發 TouchDown + StylusDown；
    /// 若觸控路徑剛登記過，略過觸控型 Stylus 的重複登記。
    /// </summary>
    public static void RegisterStylus(StylusDevice stylus, Window? owner = null)
    {
        // Only pen and touch tablets register. A null stylus or tablet also returns here, because
        // the null-conditional gives null, which matches neither pattern.
        if (stylus?.TabletDevice?.Type is not (TabletDeviceType.Stylus or TabletDeviceType.Touch))
            return;

        // Pen tablets always register. Only a touch-type StylusDown that arrives after the
        // TouchDown is suppressed; if StylusDown comes first, both register.
        if (stylus.TabletDevice?.Type == TabletDeviceType.Touch
            && Environment.TickCount64 - _lastTouchPathRegisterTick64 < TouchStylusDedupeMs)
            return;

        RegisterId(stylus.Id, owner);
    }

    public static void Release(int contactId)
    {
        _contacts.Remove(contactId);
    }

    /// <summary>
    /// 清空所有登記，避免懸空 Id 誤判。
    /// </summary>
    public static void ClearAll()
    {
        _contacts.Clear();
    }

    /// <summary>查詢 contactId 的擁有者視窗。</summary>
    public static bool TryGetOwner(int contactId, out Window? owner)
    {
        // Returns false both for an unknown id and for an id registered with a null owner.
        return _contacts.TryGetValue(contactId, out owner) && owner != null;
    }

    public static bool IsOwnedByOtherWindow(int contactId, Window window)
    {
        if (!_contacts.TryGetValue(contactId, out var owner)) return false;
        // An unowned contact does not count as belonging to another window.
        return owner != null && owner != window;
    }

    /// <summary>是否有其他視窗登記中的 contact。</summary>
    public static bool HasContactOwnedByOtherWindow(Window window)
    {
        foreach (var kv in _contacts)
        {
            if (kv.Value != null && kv.Value != window)
                return true;
        }

        return false;
    }

    /// <summary>列舉 <paramref name="window"/> 名下登記中的 contactId。</summary>
    public static void CollectContactsOwnedByWindow(Window window, List<int> buffer)
    {
        // Appends to the caller's buffer without clearing it, so any existing items stay in it.
        foreach (var kv in _contacts)
        {
            if (kv.Value == window)
                buffer.Add(kv.Key);
        }
    }

    /// <summary>
    /// 依目前登記的 contact 數與最後按下時間分類滑鼠事件來源；僅讀取狀態。
    /// 懸空登記的清理由 <see cref="ReconcileStaleBeforeMouse"/> 負責。
    /// </summary>
    public static PointerSource ClassifyMouse(MouseEventArgs e)
    {
        // Only reads state; any stale entries still count until ReconcileStaleBeforeMouse clears
        // them.
        return ToolbarPointerPromotedMousePolicy.ClassifyMouse(e, _contacts.Count, _lastDownTick64);
    }

    /// <summary>
    /// <para>MouseDown 前呼叫的 reconcile。只處理「_contacts.Count &gt; 0 且 stylusDevice == null」
    /// 的 mouse-like 事件。</para>
    /// <para>邏輯：<c>Now − lastDownTick &gt; 3s</c> → Clear；
    /// 否則看當下數位板／觸控硬體是否確實還在按下，若無則清除已懸空的 id。</para>
    /// </summary>
    public static void ReconcileStaleBeforeMouse(MouseEventArgs e)
    {
        // Events that carry a StylusDevice come from touch or pen, so the registrations are left
        // alone.
        if (e.StylusDevice != null) return;
        if (_contacts.Count <= 0) return;

        var nowMs = Environment.TickCount64;
        // Example: last press at 10000 and now 13500 gives 3500 > 3000, so everything is cleared
        // even if a finger is still down.
        if (nowMs - _lastDownTick64 > StaleContactReconcileMaxMs)
        {
            ClearAll();
            return;
        }

        // Within 3 s, ids are kept only while the hardware reports a contact down. Otherwise every
        // id is dropped, not only the stale ones.
        if (AnyHostDigitizerContactPhysicallyDown()) return;
        ClearAll();
    }

    public static bool IsActive(int contactId) => _contacts.ContainsKey(contactId);

    /// <summary>
    /// 本機登記；已登記的 contactId 只在原擁有者為 null 時改寫擁有者。
    /// </summary>
    private static void RegisterId(int contactId, Window? owner)
    {
        // The timestamp updates even when the id is already registered, so a repeated press
        // refreshes the staleness clock.
        _lastDownTick64 = Environment.TickCount64;
        // An existing owner is never replaced by another window; only a null owner gets filled in.
        if (!_contacts.TryGetValue(contactId, out var existing))
        {
            _contacts[contactId] = owner;
        }
        else if (existing == null && owner != null)
        {
            _contacts[contactId] = owner;
        }
    }

    private static bool AnyHostDigitizerContactPhysicallyDown()
    {
        try
        {
            foreach (TabletDevice td in Tablet.TabletDevices)
            {
                if (td.Type is not (TabletDeviceType.Touch or TabletDeviceType.Stylus))
                    continue;

                // 觸控裝置：有任何 StylusDevice 即視為仍按下。
                if (td.Type == TabletDeviceType.Touch)
                {
                    // A touch tablet counts as down whenever it lists any stylus device; InAir is
                    // not checked here.
                    if (td.StylusDevices.Count <= 0)
                        continue;
                    return true;
                }

                foreach (StylusDevice s in td.StylusDevices)
                {
                    // For pen tablets, InAir false means the pen touches the surface, so a
                    // hovering pen does not count.
                    if (!s.InAir)
                        return true;
                }
            }
        }
        catch
        {
            // 裝置列舉失敗時視為無按下，交由呼叫端清除。
        }
        // Reached when nothing is down or when enumeration threw. Either way the caller clears all
        // entries.
        return false;
    }
}
