using CalmeFen.BoardInBoard;
using CalmeFen.Ink;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace CalmeFen
{
    public partial class MainWindow
    {
        private BoardInBoardPanel? _boardInBoardPanel;
        /// <summary>Whether the panel's hit area is registered with the toolbar input surface.</summary>
        private bool _boardInBoardHitRegistered;
        /// <summary>Set when desktop mode hid an open panel, so leaving desktop mode reopens it.</summary>
        private bool _restoreBoardInBoardAfterDesktop;

        private void MorePopupBoardInBoardButton_Click(object sender, RoutedEventArgs e)
        {
            SetMoreFlyoutOpen(false);
            ShowOrToggleBoardInBoard();
        }

        /// <summary>
        /// This toggles the panel. A visible panel is hidden with its session kept; otherwise the
        /// panel is created, or re-synced, and then shown.
        /// </summary>
        private void ShowOrToggleBoardInBoard()
        {
            if (_boardInBoardPanel is { IsVisible: true })
            {
                _boardInBoardPanel.HideKeepingSession();
                return;
            }

            bool firstCreate = _boardInBoardPanel == null;
            EnsureBoardInBoardPanel();
            // A new panel was already configured in EnsureBoardInBoardPanel. Only an existing
            // panel needs touch, background and grid pushed again, since these may have changed
            // while it was hidden.
            if (!firstCreate)
            {
                _boardInBoardPanel!.SyncVerifiedTouchCapability(_allowSystemTouch);
                _boardInBoardPanel.ApplyBoardBackground(_boardBackgroundColor);
                ApplyBoardGrid();
            }

            _boardInBoardPanel!.ShowForUser();
            SyncBoardInBoardInkFromMain();
        }

        /// <summary>
        /// Builds the panel once, wires five events, adds it to the overlay host and configures its
        /// ink. RemoveBoardInBoardPanel must unhook the same five events.
        /// </summary>
        private void EnsureBoardInBoardPanel()
        {
            if (_boardInBoardPanel != null)
                return;

            _boardInBoardPanel = new BoardInBoardPanel(_boardInBoardSession);
            _boardInBoardPanel.FullscreenChanged += OnBoardInBoardFullscreenChanged;
            _boardInBoardPanel.PenMenuRequested += OnBoardInBoardPenMenuRequested;
            _boardInBoardPanel.EraserMenuRequested += OnBoardInBoardEraserMenuRequested;
            _boardInBoardPanel.ChromeLayoutChanged += OnBoardInBoardChromeLayoutChanged;
            _boardInBoardPanel.IsVisibleChanged += OnBoardInBoardIsVisibleChanged;
            BoardInBoardOverlayHost.Children.Add(_boardInBoardPanel);
            _boardInBoardPanel.ConfigureInkFromMain(
                _mainPenWidth,
                _mainPenColor,
                _eraserRadius,
                _boardBackgroundColor,
                _allowSystemTouch,
                MenuBoardRotateEraserToggle?.IsChecked == true,
                _mainScreenEraserSizeThreshold,
                GetBoardPhysicalMmForInkContactMapping);
            ApplyBoardGrid();
            _boardInBoardPanel.PlaceWindowedInHost();
            SyncBoardInBoardInkFromMain();
        }

        private void HideBoardInBoardForDesktop()
        {
            // Visibility is recorded before hiding, so the restore step reopens only a panel that
            // was open.
            _restoreBoardInBoardAfterDesktop = _boardInBoardPanel?.IsVisible == true;
            try
            {
                _boardInBoardPanel?.HideKeepingSession();
            }
            catch (Exception ex)
            {
                CrashLogger.LogException("BoardInBoard: Hide for desktop", ex);
            }
        }

        private void RestoreBoardInBoardAfterDesktop()
        {
            if (!_restoreBoardInBoardAfterDesktop)
                return;
            // The flag works once. It is cleared before the null check, so a removed panel never
            // leaves it set.
            _restoreBoardInBoardAfterDesktop = false;
            if (_boardInBoardPanel == null)
                return;
            try
            {
                _boardInBoardPanel.ShowForUser();
            }
            catch (Exception ex)
            {
                CrashLogger.LogException("BoardInBoard: Restore after desktop", ex);
            }
        }

        /// <summary>
        /// Drops the panel, resets the session and cancels any pending restore from desktop mode.
        /// </summary>
        private void ClearBoardInBoardSession()
        {
            _restoreBoardInBoardAfterDesktop = false;
            RemoveBoardInBoardPanel();
            _boardInBoardSession.Reset();
        }

        /// <summary>
        /// Returns null when none of the first 50 pages has strokes. Empty pages after the last
        /// used one are trimmed, but every page up to the current page is kept. Example: 6 pages,
        /// strokes only on page 1, current page 3: retainCount = max(1, 3) + 1 = 4, so pages 0 to 3
        /// are saved.
        /// </summary>
        private BoardInBoardDto? BuildBoardInBoardDto()
        {
            // The panel's visible page goes into the session first, so its strokes are included.
            _boardInBoardPanel?.PersistCurrentPage();
            // At most 50 pages are saved, the same cap ApplySavedBoardInBoard uses when loading.
            int cap = Math.Min(_boardInBoardSession.Pages.Count, BoardInBoardSession.MaxPages);
            var pages = new List<List<StrokeDto>>(cap);
            int lastUsedPageIndex = -1;
            for (int i = 0; i < cap; i++)
            {
                var list = XsboardStrokeSerializer.StrokesToDtos(_boardInBoardSession.Pages[i]);
                pages.Add(list);
                if (list.Count > 0)
                    lastUsedPageIndex = i;
            }

            if (lastUsedPageIndex < 0)
                return null;

            int retainCount = Math.Max(lastUsedPageIndex,
                Math.Clamp(_boardInBoardSession.CurrentPageIndex, 0, pages.Count - 1)) + 1;
            if (retainCount < pages.Count)
                pages.RemoveRange(retainCount, pages.Count - retainCount);

            // A size below 1 DIP is stored as null.
            float? wDip = _boardInBoardSession.CanvasWidthDip >= 1.0
                ? (float)_boardInBoardSession.CanvasWidthDip
                : null;
            float? hDip = _boardInBoardSession.CanvasHeightDip >= 1.0
                ? (float)_boardInBoardSession.CanvasHeightDip
                : null;

            return new BoardInBoardDto
            {
                CurrentPageIndex = Math.Clamp(_boardInBoardSession.CurrentPageIndex, 0, pages.Count - 1),
                CanvasWidthDip = wDip,
                CanvasHeightDip = hDip,
                Pages = pages
            };
        }

        /// <summary>
        /// The session is always cleared first, so a null or empty dto leaves a reset board.
        /// </summary>
        private void ApplySavedBoardInBoard(BoardInBoardDto? dto)
        {
            ClearBoardInBoardSession();
            if (dto?.Pages == null || dto.Pages.Count == 0)
                return;

            int count = Math.Min(dto.Pages.Count, BoardInBoardSession.MaxPages);
            _boardInBoardSession.Pages.Clear();
            for (int i = 0; i < count; i++)
            {
                var page = XsboardStrokeSerializer.PageDtoToStrokes(new PageDto { Strokes = dto.Pages[i] });
                _boardInBoardSession.Pages.Add(page);
            }

            // Keeps at least one page, so the clamp below has a valid upper bound.
            if (_boardInBoardSession.Pages.Count == 0)
                _boardInBoardSession.Pages.Add(new List<System.Windows.Ink.Stroke>());

            _boardInBoardSession.CurrentPageIndex = Math.Clamp(
                dto.CurrentPageIndex, 0, _boardInBoardSession.Pages.Count - 1);

            // The canvas size is applied only when both dimensions are present and each is at
            // least 1; otherwise the reset session's size stays.
            if (dto.CanvasWidthDip is { } sw && dto.CanvasHeightDip is { } sh)
            {
                float wDip = sw;
                float hDip = sh;
                if (wDip >= 1f && hDip >= 1f)
                {
                    _boardInBoardSession.CanvasWidthDip = wDip;
                    _boardInBoardSession.CanvasHeightDip = hDip;
                }
            }
        }

        private void CloseBoardInBoardOnExit()
        {
            _restoreBoardInBoardAfterDesktop = false;
            RemoveBoardInBoardPanel();
        }

        private void RemoveBoardInBoardPanel()
        {
            if (_boardInBoardPanel == null)
                return;
            try
            {
                // Unregistering runs while the panel reference is still set, because the
                // unregister call returns early on null. Even if closing throws, the field and the
                // registered flag are cleared below.
                UnregisterBoardInBoardHitTargets();
                _boardInBoardPanel.FullscreenChanged -= OnBoardInBoardFullscreenChanged;
                _boardInBoardPanel.PenMenuRequested -= OnBoardInBoardPenMenuRequested;
                _boardInBoardPanel.EraserMenuRequested -= OnBoardInBoardEraserMenuRequested;
                _boardInBoardPanel.ChromeLayoutChanged -= OnBoardInBoardChromeLayoutChanged;
                _boardInBoardPanel.IsVisibleChanged -= OnBoardInBoardIsVisibleChanged;
                CloseBoardAnchoredToolFlyouts();
                _boardInBoardPanel.ClosePermanently();
            }
            catch (Exception ex)
            {
                CrashLogger.LogException("BoardInBoard: Close panel", ex);
            }
            _boardInBoardPanel = null;
            _boardInBoardHitRegistered = false;
        }

        private void OnBoardInBoardFullscreenChanged(bool fullscreen)
        {
            SetBloomTogglesHiddenForBoardInBoard(fullscreen);
        }

        private void OnBoardInBoardChromeLayoutChanged()
        {
            if (IsEraserFlyoutOpen)
                ApplyEraserClearPopupVisualScale();
            UpdateToolbarFlyoutPositions();
        }

        /// <summary>
        /// The registered flag keeps this idempotent, so repeated visibility changes never add the
        /// same hosts twice.
        /// </summary>
        private void RegisterBoardInBoardHitTargets()
        {
            if (_boardInBoardPanel == null || _boardInBoardHitRegistered)
                return;
            _toolbarInputHit.AddAdditionalInkCanvasHost(_boardInBoardPanel.InkHitTestHost);
            foreach (var host in _boardInBoardPanel.GetInkExclusionHosts())
                _toolbarInputHit.AddAdditionalInkExclusionHost(host);
            _toolbarInputHit.AddInkBlockingPanel(_boardInBoardPanel);
            _toolbarInputHit.SetAdditionalClassicToolbarButtons(_boardInBoardPanel.GetToolbarButtons());
            _boardInBoardHitRegistered = true;
            BoardInBoardInkDebug.Log(() =>
                $"RegisterHitTargets overlayHit={BoardInBoardOverlayHost?.IsHitTestVisible}");
        }

        private void UnregisterBoardInBoardHitTargets()
        {
            if (_boardInBoardPanel == null || !_boardInBoardHitRegistered)
                return;
            _toolbarInputHit.RemoveAdditionalInkCanvasHost(_boardInBoardPanel.InkHitTestHost);
            foreach (var host in _boardInBoardPanel.GetInkExclusionHosts())
                _toolbarInputHit.RemoveAdditionalInkExclusionHost(host);
            _toolbarInputHit.RemoveInkBlockingPanel(_boardInBoardPanel);
            _toolbarInputHit.SetAdditionalClassicToolbarButtons(null);
            _boardInBoardHitRegistered = false;
            BoardInBoardInkDebug.Log("UnregisterHitTargets");
        }

        /// <summary>
        /// Hit targets follow visibility. When the panel is hidden, flyouts anchored to its buttons
        /// are closed too.
        /// </summary>
        private void OnBoardInBoardIsVisibleChanged(object? sender, DependencyPropertyChangedEventArgs e)
        {
            if (_boardInBoardPanel?.IsVisible == true)
                RegisterBoardInBoardHitTargets();
            else
            {
                UnregisterBoardInBoardHitTargets();
                CloseBoardAnchoredToolFlyouts();
            }
        }

        /// <summary>
        /// Only flyouts anchored to a panel button are closed; flyouts on the main toolbar stay
        /// open.
        /// </summary>
        private void CloseBoardAnchoredToolFlyouts()
        {
            if (_penFlyoutAnchorOverride != null)
                SetPenFlyoutOpen(false);
            if (_eraserFlyoutAnchorOverride != null)
                SetEraserFlyoutOpen(false);
        }

        private void OnBoardInBoardPenMenuRequested()
        {
            if (_boardInBoardPanel?.PenButton == null)
                return;

            DismissMoreFlyoutIfOpen();
            SetEraserFlyoutOpen(false);

            // When the pen flyout is already open, a pinned one is moved to the panel's pen button
            // and an unpinned one closes.
            if (IsPenFlyoutOpen)
            {
                if (_penFlyoutPinned)
                {
                    _penFlyoutAnchorOverride = _boardInBoardPanel.PenButton;
                    // Dropping the user's drag position lets UpdatePenFlyoutPosition place the
                    // flyout from the new anchor.
                    _penFlyoutHasUserPosition = false;
                    ExitLaserWhenPenFlyoutOnSubBoard();
                    PenPopup_ApplyFingerModeLayout();
                    if (_penFlyoutLeftPick < 2)
                        PenPopup_RefreshActiveSlotUi();
                    UpdatePenPopupDualPenButtonVisuals();
                    UpdatePenFlyoutPosition();
                }
                else
                    SetPenFlyoutOpen(false);
                return;
            }

            _penFlyoutAnchorOverride = _boardInBoardPanel.PenButton;
            SetPenFlyoutOpen(true);
        }

        private void OnBoardInBoardEraserMenuRequested()
        {
            if (_boardInBoardPanel?.EraserButton == null)
                return;

            DismissMoreFlyoutIfOpen();
            // A pinned pen flyout stays open next to the eraser flyout.
            if (!_penFlyoutPinned)
                SetPenFlyoutOpen(false);

            if (IsEraserFlyoutOpen)
            {
                SetEraserFlyoutOpen(false);
                return;
            }

            _eraserFlyoutAnchorOverride = _boardInBoardPanel.EraserButton;
            SetEraserFlyoutOpen(true);
        }

        /// <summary>
        /// Large-pen ink is enabled only when dual pen is on and the contact diameter threshold is
        /// positive. Finger pen counts as active only when it is enabled and the finger sub-tool is
        /// 0.
        /// </summary>
        private void SyncBoardInBoardInkFromMain()
        {
            if (_boardInBoardPanel == null)
                return;
            var dualPenEnabled = IsBoardDualPenEnabled();
            var hasLargePenDiameterThreshold = _largePenContactDiameterThreshold is > 0d;
            var fingerPenEnabled = MenuBoardFingerPenToggle?.IsChecked == true;
            var fingerPenActive = fingerPenEnabled && _penFlyoutFingerSubTool == 0;
            _boardInBoardPanel.SyncLargeTouchEraserThreshold(_mainScreenEraserSizeThreshold);
            _boardInBoardPanel.SyncInkStyleFromMain(
                _mainPenWidth,
                _mainPenColor,
                _eraserRadius,
                dualPenEnabled && hasLargePenDiameterThreshold,
                _largePenWidth,
                _largePenColor,
                _largePenContactDiameterThreshold,
                fingerPenEnabled,
                fingerPenActive,
                IsLocalHighlighterInk(),
                _highlighterWidth,
                _highlighterColor,
                CopyConnectedTouchProductNames());
        }
    }
}
