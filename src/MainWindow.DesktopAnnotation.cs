/*
 * Leaves desktop annotation mode and brings the board back, and handles the end of a desktop snip:
 * it releases digitizer state, inserts the captured image into a page with an undo step, and picks
 * the page that receives it. It also runs shutdown cleanup and the tray icon.
 * RestoreFromDesktopMode either finishes at once or hands its finishing step to the floating
 * window as a callback. `_restoreFromDesktopPending` blocks a second restore until that callback
 * has run. MainWindow_Closed sets `_isExiting` early, so a restore requested during shutdown
 * returns at once.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using WpfPoint = System.Windows.Point;
using CalmeFen.DesktopAnnotation;
using CalmeFen.Undo;
using CalmeFen.Prompt;

namespace CalmeFen;

public partial class MainWindow
{
   /// <summary>Desktop annotation mode: the board is hidden and the floating window annotates the desktop.</summary>
   private bool _isInDesktopMode;
   /// <summary>
   /// RestoreFromDesktopMode clears this before anything else, so no entry transition stays marked
   /// once a restore begins.
   /// </summary>
   private bool _enteringDesktopModeTransition;
   /// <summary>Set while the floating window finishes leaving desktop mode before the board shows again.</summary>
   private bool _restoreFromDesktopPending;
   /// <summary>The AI answer window was shown when desktop mode began, so it comes back with the board.</summary>
   private bool _restoreAiAnswerAfterDesktop;
   /// <summary>
   /// Created by SetupDesktopSnipSession; until then StartDesktopSnippingFlow does nothing because
   /// of the null-conditional call.
   /// </summary>
   private DesktopSnipSession? _desktopSnipSession;
   /// <summary>Set once the classroom board has come back on screen after desktop mode.</summary>
   private bool _classroomBoardShown;

   /// <summary>
   /// Returns early while exiting or while an earlier restore still waits for the floating window.
   /// </summary>
   private void RestoreFromDesktopMode()
   {
      if (_isExiting) return;
      if (_restoreFromDesktopPending) return;
      _enteringDesktopModeTransition = false;
      // Contacts are aborted before the ink sink switches from the floating window back to the
      // board.
      AbortAllHidTouchContactsForSinkSwitch();
      _floatingIconWindow?.ClearAnnotationCanvas();
      _floatingIconWindow?.RequestInvalidateLayoutAfterClear();

      // Runs either immediately or as the floating window's callback after it leaves desktop mode.
      // It clears the pending flag, so only after it runs can another restore start.
      void FinishRestoreFromDesktop()
      {
         _floatingIconWindow?.HideWindow(animateToBoard: true);
         _isInDesktopMode = false;
         _restoreFromDesktopPending = false;
         _aiAnswerToolWindow?.ResetAfterMainWindowRestoredFromDesktop();
         // Set before Show so the board reappears full-screen.
         WindowState = WindowState.Maximized;
         Show();
         Activate();
         // Drops wet strokes, drawing tracking, the press highlight and HID contacts left over
         // from desktop mode.
         ReleaseDesktopSnipDigitizerState();
         if (_restoreAiAnswerAfterDesktop)
         {
            _restoreAiAnswerAfterDesktop = false;
            // A failure to reopen the AI answer window is swallowed so the rest of the restore
            // still runs.
            try { _aiAnswerToolWindow?.ShowForUser(); } catch { }
         }
         RestoreBoardInBoardAfterDesktop();
         UpdateRecordingIndicatorScreenAnchor();
         PublishHidMapCanvasSize();
         // A pinned flyout that is closed is reopened; one already open is only repositioned for
         // the restored window.
         if (_penFlyoutPinned && !IsPenFlyoutOpen)
            SetPenFlyoutOpen(true);
         else if (IsPenFlyoutOpen)
            UpdatePenFlyoutPosition();
         _classroomBoardShown = true;
         OfferClassroomSessionRestoreIfNeeded();
      }

      // A visible floating window defers the finish to its own leave step and marks the restore as
      // pending; otherwise the finish runs now.
      if (_floatingIconWindow is { } flt && flt.IsVisible)
      {
         _restoreFromDesktopPending = true;
         _floatingIconWindow.PrepareLeaveDesktopThen(FinishRestoreFromDesktop);
      }
      else
         FinishRestoreFromDesktop();
   }

   /// <summary>
   /// Lifting a touch ends the snip-menu ink suppression that PrepareDesktopSnipReturnToMain set
   /// for that device id.
   /// </summary>
   private void MainWindow_PreviewTouchUp_ReleaseSnipMenuInkSuppress(object sender, TouchEventArgs e)
   {
      if (e.TouchDevice != null)
         CalmeFen.Toolbar.Pointer.ToolbarPointerArbiter.ReleaseSnipMenuInkContact(e.TouchDevice.Id);
   }

   private void MainWindow_PreviewStylusUp_ReleaseSnipMenuInkSuppress(object sender, StylusEventArgs e)
   {
      if (e.StylusDevice != null)
         CalmeFen.Toolbar.Pointer.ToolbarPointerArbiter.ReleaseSnipMenuInkContact(e.StylusDevice.Id);
   }

   /// <summary>
   /// Shared by the restore path and the snip return path.
   /// </summary>
   private void ReleaseDesktopSnipDigitizerState()
   {
      _mainWetInkPlugIn?.AbortTransientWetStrokes();
      _inkAdapter?.ClearActiveDrawingTracking();
      _inkAdapterHidPage?.ClearActiveDrawingTracking();
      ClickGuard.ClearPressHighlight();
      HidDiscardActiveContactsWithoutCommit();
   }

   /// <summary>
   /// Contacts still down on the snip overlay when it closes are suppressed by id, so their lift
   /// over the main window draws no ink. The Preview*Up handlers release them.
   /// </summary>
   private void PrepareDesktopSnipReturnToMain(DesktopSnippingOverlayWindow snip)
   {
      foreach (int id in snip.GetDigitizerContactsToSuppressOnClose())
         CalmeFen.Toolbar.Pointer.ToolbarPointerArbiter.SuppressSnipMenuInkContact(id);
      ReleaseDesktopSnipDigitizerState();
   }

   /// <summary>
   /// Ends every HID contact without committing its stroke or eraser work.
   /// </summary>
   private void HidDiscardActiveContactsWithoutCommit()
   {
      AbortAllHidWetPenContacts();
      if (_hidContacts.Count == 0)
         return;

      // Iterates over a copy because the loop removes entries from `_hidContacts`.
      foreach (var contactId in _hidContacts.ToList())
      {
         // Remove returns true only when the contact had a dry stroke or an eraser, so the UI-side
         // removal runs only then.
         if (_hidStrokeByContact.Remove(contactId))
            RemoveHidUiExclusiveDryStroke(contactId);
         if (_hidEraserContacts.Remove(contactId))
            RemoveHidUiExclusiveEraser(contactId);
         _hidEraserLastSampleByContact.Remove(contactId);
         _hidContacts.Remove(contactId);
         HidTouchRemoveActivity(contactId);
      }

      // Runs once after the loop, when no eraser contacts remain.
      if (_hidEraserContacts.Count == 0)
         HidOnLastEraserContactEnded();
   }

   /// <summary>
   /// The floating window's canvas size is published only while that window is the HID sink.
   /// </summary>
   private void FloatingIconWindow_HidCanvasSizeChanged(object? sender, EventArgs e)
   {
      if (IsClassroomDesktopHidSinkActive())
         PublishHidMapCanvasSize();
   }
   private void OnFloatingScreenSnipRequested() => StartDesktopSnippingFlow();

   /// <summary>Closes every window but this one at exit; the AI answer window is let close for good.</summary>
   private void CloseAuxiliaryWindows()
   {
      _aiAnswerToolWindow?.CloseForAppExit();
      // Takes a snapshot because closing windows changes Application.Windows. Each close has its
      // own try, so one failure does not stop the rest.
      foreach (Window w in Application.Current.Windows.Cast<Window>().ToList())
      {
         if (ReferenceEquals(w, this))
            continue;
         try
         {
            w.Close();
         }
         catch (Exception ex)
         {
            CrashLogger.LogException("UI: CloseAuxiliaryWindows", ex);
         }
      }
   }

   private void MainWindow_Closed(object? sender, EventArgs e)
   {
      // Uninstalls the resolver only if the one installed belongs to this window.
      if (ReferenceEquals(ToolbarInputHitResolver.Current, _toolbarInputHit))
         ToolbarInputHitResolver.Install(null);
      System.Windows.Input.Mouse.OverrideCursor = null;
      // From here on, RestoreFromDesktopMode returns at once.
      _isExiting = true;
      ClearAllRulers();
      CalmeFen.Ruler.RulerManipInkSuppress.OnContactEnding = null;
      StopLanShareHost();
      StopLanImageUploadHost();
      DetachRecordingOnWindowClosed();
      CloseAuxiliaryWindows();
      // The plug-in is removed from the canvas before the reference is dropped.
      if (MainInkCanvas != null && _mainWetInkPlugIn != null)
      {
         CalmeFen.Ink.InkCanvasBuiltInDynamicInkSuppressor.RemoveStylusPlugIn(MainInkCanvas, _mainWetInkPlugIn);
         _mainWetInkPlugIn = null;
      }

      // The preview host is shut down with its dispatcher before that dispatcher is disposed.
      if (_mainWetPreviewHost != null && _mainWetInkPreviewDispatcher != null)
      {
         _mainWetPreviewHost.Shutdown(_mainWetInkPreviewDispatcher);
         _mainWetInkPreviewDispatcher.Dispose();
         _mainWetInkPreviewDispatcher = null;
         _mainWetPreviewHost = null;
      }

      _inkAdapter?.Dispose();
      _inkAdapter = null;
      _inkAdapterHidPage?.Dispose();
      _inkAdapterHidPage = null;
      _hidInterconnectHost?.Dispose();
      _hidInterconnectHost = null;
      _trayIcon?.Dispose();
      _trayIcon = null;
   }

   private void TrySetWindowIcon()
   {
      try
      {
         string brandFile = AppBrandIcon.GetFilePath();
         // A missing brand file leaves the window's default icon; any error is only logged.
         if (File.Exists(brandFile))
            Icon = new System.Windows.Media.Imaging.BitmapImage(new Uri(brandFile, UriKind.Absolute));
      }
      catch (Exception ex)
      {
         CrashLogger.LogException("UI: TrySetWindowIcon", ex);
      }
   }

   private void TryShowTrayIcon()
   {
      try
      {
         string brandFile = AppBrandIcon.GetFilePath();
         if (!File.Exists(brandFile))
            return;
         // No tray icon is created when the brand file is missing.
         _trayIcon = new TrayIcon();
         _trayIcon.Show(brandFile, Localizer.GetString("app.name"));
         _trayIcon.Click += OnTrayIconClick;
         _trayIcon.ExitRequested += OnTrayIconExitRequested;
      }
      catch (Exception ex)
      {
         CrashLogger.LogException("UI: TryShowTrayIcon", ex);
      }
   }

   private void OnTrayIconClick(object? sender, EventArgs e)
   {
      try
      {
         // In desktop mode a click restores the board; otherwise it just shows and activates the
         // window.
         if (_isInDesktopMode)
            RestoreFromDesktopMode();
         else
         {
            Show();
            Activate();
         }
      }
      catch (Exception ex)
      {
         CrashLogger.LogException("Tray: Click handler", ex);
      }
   }

   private async void OnTrayIconExitRequested(object? sender, EventArgs e)
   {
      // The catch logs failures from RequestExitAsync instead of letting them escape the async
      // void handler.
      try
      {
         await RequestExitAsync();
      }
      catch (Exception ex)
      {
         CrashLogger.LogException("Tray: ExitRequested handler", ex);
      }
   }

   private void SetupDesktopSnipSession()
   {
      _desktopSnipSession = new DesktopSnipSession(new DesktopSnipChrome(this));
   }

   private void StartDesktopSnippingFlow() => _desktopSnipSession?.StartFromUser();

   private void FinishDesktopSnipSaveAfterRestore(
      int targetPage, int screenLeft, int screenTop, int screenW, int screenH,
      System.Windows.Media.Imaging.BitmapSource bmpSource)
   {
      // Runs at Loaded priority after the restore.
      Dispatcher.BeginInvoke(() =>
      {
         try
         {
            // Stored at 1:1 with the captured screen size: the canvas rect starts at the origin
            // and is screenW x screenH DIP. The page's other images stay; undo takes the snip out.
            var fsContentRect = new Rect(0, 0, screenW, screenH);
            // For the displayed page, the on-screen pages are persisted first so the "before"
            // clone matches what is shown.
            bool shown = targetPage == _inkPages.CurrentIndex;
            if (shown)
               PersistAllDisplayedPagesToStore();
            EnsurePageImageStoreSlot(targetPage);
            // Before and after clones of the page's image list form the undo step. If
            // InsertSnipImageToPage returns null, no step is pushed.
            var before = ClonePageImageList(_pageImageStore[targetPage]);
            if (InsertSnipImageToPage(targetPage, bmpSource, fsContentRect) == null)
               return;
            _undoController.Push(new PageImagesSnapshotUndoStep(
               targetPage, before, ClonePageImageList(_pageImageStore[targetPage])));
            // The image canvas is rebuilt only for the displayed page; thumbnails are refreshed in
            // either case.
            if (shown)
               RebuildPageImageCanvas(targetPage);
            RefreshPageThumbnails();
         }
         catch (Exception ex) { Debug.WriteLine($"[DesktopSnip] OnCapture failed: {ex.Message}"); }
      }, DispatcherPriority.Loaded);
   }

   private void ShowDesktopSnipCaptureFailedPrompt()
      => ShowAppPromptCooperatingWithAiAnswer(
         Localizer.GetString("message.screen_capture_failed"),
         Localizer.GetString("app.name"),
         MessageBoxButton.OK,
         MessageBoxImage.Warning,
         PromptVisualTone.Standard);

   /// <summary>
   /// Keeps the active page unless it is the HID recording first page. In that case the snip goes
   /// to index 1, creating that page's storage when only one page exists. It returns false only
   /// when a new page is needed but the page limit is reached.
   /// </summary>
   private bool TryResolveDesktopSnipTargetPageIndex(int activePageIndex, out int targetPage)
   {
      targetPage = activePageIndex;
      if (!IsHidRecordingFirstPage(activePageIndex))
         return true;
      if (_inkPages.Count > 1)
      {
         targetPage = 1;
         return true;
      }
      // Reached with exactly one page; when MaxInkPages allows no second page, the user is told
      // and the snip is dropped.
      if (_inkPages.Count >= MaxInkPages)
      {
         ShowAppPromptCooperatingWithAiAnswer(
            string.Format(Localizer.GetString("message.max_pages_reached"), MaxInkPages),
            Localizer.GetString("app.name"),
            MessageBoxButton.OK,
            MessageBoxImage.Information,
            PromptVisualTone.Standard);
         return false;
      }

      // Builds page 1's page slot, background entry and image slot after the displayed pages are
      // saved.
      PersistAllDisplayedPagesToStore();
      EnsurePageStoreSlot(1);
      SyncPageBackgroundListCountToStore();
      EnsurePageImageStoreSlot(1);
      targetPage = 1;
      return true;
   }
}
