/*
 * Imports a courseware file into the whiteboard, either replacing the current pages or appending
 * to them, behind a modal progress window that can cancel the import.
 * ImportCoursewareFromPathAsync picks replace or append and works out the page budget. It opens
 * the progress window and starts ImportCoursewareCoreAsync only after that window has rendered.
 * The importer can stream pages back through ShowImportedCoursewarePage, which adds them live and
 * counts them in a shared CoursewareOpenCancel object. After the dialog closes, that object
 * decides the outcome: a rollback to the original page count and index, FinishLiveCoursewareImport
 * for pages already shown, or ApplyImportedCourseware for a result delivered all at once. Two
 * import flags stay set for the whole run and are cleared in the finally block.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using CalmeFen;
using CalmeFen.Courseware;
using CalmeFen.Ink;
using CalmeFen.PageImages;
using CalmeFen.Pages;
using CalmeFen.PageTexts;
using CalmeFen.Prompt;
using CalmeFen.Share;
using CalmeFen.Undo;

namespace CalmeFen
{
    /// <summary>打开课件：将课件各页导入白板（替换或追加），导入时显示进度窗，可取消并回滚。</summary>
    public partial class MainWindow
    {
        private async Task ImportCoursewareFromPathAsync(string path)
        {
            // replace stays false when the document has no stroke content, so an empty board
            // always appends without asking.
            bool replace = false;
            if (DocumentHasAnyStrokeContent())
            {
                CoursewareOpenChoice openChoice = ShowCoursewareOpenChoice();
                if (openChoice == CoursewareOpenChoice.Cancel) return;
                if (openChoice == CoursewareOpenChoice.Replace)
                {
                    UnsavedPromptResult r = ShowUnsavedPrompt(
                        Localizer.GetString("message.courseware_opening"),
                        Localizer.GetString("dialog.unsaved_prompt"));
                    if (r == UnsavedPromptResult.Cancel) return;
                    bool save = r == UnsavedPromptResult.Save;
                    if (save && !await SaveCurrentDocumentAsync())
                        return; // 另存为被用户取消
                    replace = true;
                }
            }

            // The activity page is kept only when replacing while the HID interconnect layout is
            // active, and it uses up one page slot.
            bool keepActivityPage = replace && _hasHidInterconnectLayout;
            // Budget example, if MaxInkPages were 20: appending to 18 existing pages leaves 2, and
            // replacing with a kept activity page leaves 19.
            int remaining = replace
                ? MaxInkPages - (keepActivityPage ? 1 : 0)
                : MaxInkPages - _inkPages.Count;
            if (remaining <= 0)
            {
                ShowAppPromptCooperatingWithAiAnswer(
                    string.Format(Localizer.GetString("message.max_pages_reached"), MaxInkPages),
                    Localizer.GetString("app.name"), MessageBoxButton.OK, MessageBoxImage.Information,
                    PromptVisualTone.Standard);
                return;
            }

            // These locals are shared with the lambdas below. originCount and originIndex are
            // captured before any live page is added, so a rollback can trim back to exactly this
            // state.
            Window progressWin = null;
            bool allowProgressClose = false;
            CoursewareOpenCancel openCancel = new CoursewareOpenCancel();
            bool restoreAi = false;
            int originCount = _inkPages.Count;
            int originIndex = _inkPages.CurrentIndex;
            // Both flags are set just before the try, so the finally block resets them on every
            // path after this point. The early returns above never set them.
            _freezePageNumberDuringCoursewareImport = true;
            _coursewareImportActive = true;
            try
            {
                EndYieldZOrderToDoubaoPartner();
                // restoreAi records whether the AI answer window was suspended, so the finally
                // block resumes it only in that case.
                restoreAi = SuspendAiAnswerWindowForModal();
                SetPagePreviewFlyoutOpen(false);

                // report is filled in by the window's callback. The onPage lambda reads this
                // variable each time it runs, so it always sees the current value.
                Action<int, int> report = null;
                progressWin = ShareDialogChrome.CreateShareProgressWindow(
                    this,
                    Localizer.GetString("message.courseware_opening"),
                    () => allowProgressClose,
                    () =>
                    {
                        // The importer polls Requested through isCancelled, and
                        // ShowImportedCoursewarePage ignores any page that arrives after it is
                        // set.
                        openCancel.Requested = true;
                        if (openCancel.Added <= 0)
                            DiscardLiveCoursewarePages(originCount, originIndex, openCancel);
                    },
                    reportProgress => report = reportProgress);

                CoursewareImportResult result = null;
                Exception error = null;
                bool started = false;
                // RunContinuationsAsynchronously keeps the await below from resuming inline inside
                // the ContentRendered handler.
                TaskCompletionSource<bool> finished = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                // The import starts only once the window has rendered, so the progress UI is
                // visible first. The started guard stops a second ContentRendered event from
                // running the import again.
                progressWin.ContentRendered += async (_, _) =>
                {
                    if (started)
                        return;
                    started = true;
                    try
                    {
                        // onPage adds each page as it arrives, isCancelled polls the cancel flag,
                        // and discardShown lets the importer remove pages that were already shown
                        // live.
                        result = await ImportCoursewareCoreAsync(
                            path,
                            remaining,
                            onPage: (cur, tot, raw) => ShowImportedCoursewarePage(cur, tot, raw, report, openCancel),
                            isCancelled: () => openCancel.Requested,
                            discardShown: () => DiscardLiveCoursewarePages(originCount, originIndex, openCancel));
                    }
                    catch (Exception ex)
                    {
                        // The exception is stored instead of rethrown so the window still closes,
                        // and the error is handled after ShowDialog returns.
                        error = ex;
                    }
                    // allowProgressClose is raised before Close, so the window's close check
                    // passes only once the import has finished.
                    allowProgressClose = true;
                    if (progressWin != null && progressWin.IsVisible)
                        progressWin.Close();
                    finished.TrySetResult(true);
                };
                // ShowDialog runs a nested message loop in which the import handler executes.
                // Awaiting finished ensures result and error are assigned before they are read,
                // even if the dialog closed first.
                progressWin.ShowDialog();
                await finished.Task;

                _freezePageNumberDuringCoursewareImport = false;
                // Cancellation is checked first. Pages added live are removed and the method
                // returns without any prompt.
                if (openCancel.Requested)
                {
                    RollbackLiveCoursewarePages(originCount, originIndex);
                    return;
                }
                if (error != null)
                {
                    RollbackLiveCoursewarePages(originCount, originIndex);
                    ShowAppPromptCooperatingWithAiAnswer(
                        error.Message, Localizer.GetString("message.courseware_import_fail"),
                        MessageBoxButton.OK, MessageBoxImage.Error, PromptVisualTone.Standard);
                    return;
                }
                // A null result with no exception, or any failure code, also rolls back. A message
                // is shown only when a result exists.
                if (result == null || result.Fail != CoursewareImportFail.None)
                {
                    RollbackLiveCoursewarePages(originCount, originIndex);
                    if (result != null)
                        ShowCoursewareImportFail(result);
                    return;
                }

                // Added > 0 means the pages are already on the board, so only the final
                // arrangement is done. Otherwise the result's pages are inserted in one pass.
                if (openCancel.Added > 0)
                    FinishLiveCoursewareImport(replace, keepActivityPage, originCount);
                else
                    ApplyImportedCourseware(result, replace, keepActivityPage);
                if (result.Truncated)
                {
                    ShowAppPromptCooperatingWithAiAnswer(
                        string.Format(CultureInfo.CurrentCulture,
                            Localizer.GetString("message.courseware_truncated"),
                            MaxInkPages,
                            openCancel.Added > 0 ? openCancel.Added : result.Pages.Count),
                        Localizer.GetString("app.name"), MessageBoxButton.OK, MessageBoxImage.Information,
                        PromptVisualTone.Standard);
                }
            }
            finally
            {
                _freezePageNumberDuringCoursewareImport = false;
                _coursewareImportActive = false;
                // A HID writing page request that arrived during the import is applied now. The
                // thumbnails refresh only if the preview flyout is open.
                if (_deferHidWritingPage)
                {
                    _deferHidWritingPage = false;
                    if (_hasHidInterconnectLayout)
                    {
                        EnsureHidWritingPageInFront();
                        if (IsPagePreviewFlyoutOpen)
                            RefreshPageThumbnails();
                    }
                }
                UpdatePageNavigationUi();
                ShareDialogChrome.CloseProgressWindow(ref progressWin, ref allowProgressClose);
                if (restoreAi)
                    ResumeAiAnswerWindowAfterModal(true);
            }
        }

        /// <summary>课件解析成功并替换/追加页面后，由 UI 线程写入白板栈并刷新缩略图与导航。</summary>
        private void ApplyImportedCourseware(CoursewareImportResult result, bool replace, bool keepActivityPage)
        {
            // Replace: every page store is cleared and the file path is forgotten, so the board is
            // treated as a new, unsaved document.
            if (replace)
            {
                ClearHidZoomForDocumentReplace();
                ClearAllPageStores();
                _currentFilePath = null;
                _hidActivePageIndex = 0;
                // The kept activity page goes to index 0, so imported pages start at index 1.
                // Example: with 3 imported pages there are 4 pages and show is 1, the first slide.
                // With no pages and no activity page, one empty page is added and show is 0.
                if (keepActivityPage)
                    AddEmptyInkPageWithStores();
                foreach (byte[] raw in result.Pages)
                    AddInkPageWithStores(new System.Collections.Generic.List<System.Windows.Ink.Stroke>(), raw);
                if (_inkPages.Count == 0) AddEmptyInkPageWithStores();
                int show = keepActivityPage && _inkPages.Count > 1 ? 1 : 0;
                _inkPages.CurrentIndex = show;
                LoadPageIntoMainInkCanvas(show);
                LoadHidActivePageIntoBackgroundCanvas();
                // Undo steps refer to pages by index, so the history is cleared once the pages are
                // replaced.
                _undoController.ClearAll();
                _inkAdapter?.ClearActiveDrawingTracking();
                _inkAdapterHidPage?.ClearActiveDrawingTracking();
                ClearSelectionAfterCanvasReplace();
                UpdatePageNavigationUi();
                RefreshPageThumbnails();
                SetPagePreviewFlyoutOpen(false);
                UpdateHidDividerVisuals();
                SyncMainInkStrokeScaleBaselineFromCanvas();
                ClearBoardInBoardSession();
            }
            else
            {
                // Append: displayed pages are persisted before adding. first is the old count,
                // which is the index of the first new page. Example: with 5 pages and 3 imported,
                // the new pages are at 5 to 7 and the board switches to 5.
                PersistAllDisplayedPagesToStore();
                int first = _inkPages.Count;
                foreach (byte[] raw in result.Pages)
                    AddInkPageWithStores(new System.Collections.Generic.List<System.Windows.Ink.Stroke>(), raw);
                SwitchToInkPage(first);
            }
        }

        private void ShowCoursewareImportFail(CoursewareImportResult result)
        {
            string title = Localizer.GetString("message.courseware_import_fail");
            // NoPowerPoint and Empty get their own messages. Any other code shows result.Detail,
            // or the generic failure text when Detail is blank.
            string msg = result.Fail switch
            {
                CoursewareImportFail.NoPowerPoint => Localizer.GetString("message.courseware_no_powerpoint"),
                CoursewareImportFail.Empty => Localizer.GetString("message.courseware_empty"),
                _ => string.IsNullOrWhiteSpace(result.Detail) ? Localizer.GetString("message.courseware_import_fail") : result.Detail
            };
            ShowAppPromptCooperatingWithAiAnswer(msg, title, MessageBoxButton.OK, MessageBoxImage.Warning, PromptVisualTone.Standard);
        }

        private void ShowImportedCoursewarePage(
            int current,
            int total,
            byte[] raw,
            Action<int, int> report,
            CoursewareOpenCancel cancel)
        {
            // The importer may call this from another thread. Dispatcher.Invoke is synchronous, so
            // the importer waits until the page has been added on the UI thread.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(new Action(() =>
                    ShowImportedCoursewarePage(current, total, raw, report, cancel)));
                return;
            }
            if (cancel.Requested)
                return;
            // Added counts live pages. It later decides between the finish path and
            // ApplyImportedCourseware, and it feeds the truncation message.
            AddInkPageWithStores(new System.Collections.Generic.List<System.Windows.Ink.Stroke>(), raw);
            cancel.Added++;
            report?.Invoke(current, total);
            UpdatePageNavigationUi();
            RefreshPageThumbnails();
        }

        private void DiscardLiveCoursewarePages(int originCount, int originIndex, CoursewareOpenCancel cancel)
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(new Action(() =>
                    DiscardLiveCoursewarePages(originCount, originIndex, cancel)));
                return;
            }
            // Once cancel is requested this does nothing, and the caller's own rollback after the
            // dialog handles cleanup. It also does nothing when no page beyond originCount exists.
            if (cancel.Requested)
                return;
            if (_inkPages.Count > originCount)
                RollbackLiveCoursewarePages(originCount, originIndex);
        }

        private void RollbackLiveCoursewarePages(int originCount, int originIndex)
        {
            if (_inkPages.Count <= originCount)
                return;
            // The board switches to the original page while it still exists. Pages are then
            // removed from the end, so earlier indices never shift.
            if (originIndex >= 0 && originIndex < originCount)
                SwitchToInkPage(originIndex);
            while (_inkPages.Count > originCount)
                RemoveInkPageWithStores(_inkPages.Count - 1);
            if (_inkPages.Count == 0)
                AddEmptyInkPageWithStores();
            // The index is clamped into range. Example: originIndex 3 with only 2 pages left gives
            // index 1.
            int idx = _inkPages.Count == 0
                ? 0
                : Math.Min(Math.Max(originIndex, 0), _inkPages.Count - 1);
            _inkPages.CurrentIndex = idx;
            LoadPageIntoMainInkCanvas(idx);
            LoadHidActivePageIntoBackgroundCanvas();
            UpdatePageNavigationUi();
        }

        private void FinishLiveCoursewareImport(bool replace, bool keepActivityPage, int originCount)
        {
            if (!replace)
            {
                // Append: the first live-added page sits at index originCount, so the board
                // switches to it.
                if (originCount >= 0 && originCount < _inkPages.Count)
                    SwitchToInkPage(originCount);
                return;
            }

            ClearHidZoomForDocumentReplace();
            if (_inkPages.Count > 0)
                _inkPages.CurrentIndex = 0;
            _hidActivePageIndex = 0;
            // Live pages were added after the originals, so removing index 0 originCount times
            // drops the originals. Example: 4 originals plus 3 imported gives 7 pages, and 3
            // remain after removal.
            int removeCount = Math.Min(originCount, _inkPages.Count);
            for (int i = 0; i < removeCount; i++)
                RemoveInkPageWithStores(0);
            _currentFilePath = null;
            // A new empty page is inserted at index 0 rather than an old page being kept, and show
            // becomes 1 when imported pages follow it.
            if (keepActivityPage)
                InsertInkPageWithStores(0, new System.Collections.Generic.List<System.Windows.Ink.Stroke>(), null);
            if (_inkPages.Count == 0)
                AddEmptyInkPageWithStores();
            int show = keepActivityPage && _inkPages.Count > 1 ? 1 : 0;
            _inkPages.CurrentIndex = show;
            LoadPageIntoMainInkCanvas(show);
            LoadHidActivePageIntoBackgroundCanvas();
            _undoController.ClearAll();
            _inkAdapter?.ClearActiveDrawingTracking();
            _inkAdapterHidPage?.ClearActiveDrawingTracking();
            ClearSelectionAfterCanvasReplace();
            UpdatePageNavigationUi();
            RefreshPageThumbnails();
            SetPagePreviewFlyoutOpen(false);
            UpdateHidDividerVisuals();
            SyncMainInkStrokeScaleBaselineFromCanvas();
            ClearBoardInBoardSession();
        }

        private async Task<CoursewareImportResult> ImportCoursewareCoreAsync(
            string path,
            int remaining,
            Action<int, int, byte[]> onPage = null,
            Func<bool> isCancelled = null,
            Action discardShown = null)
        {
            // The board size used for rendering comes from the canvas once it is laid out.
            // 1920×1080 is the fallback if the canvas is still unsized.
            await WaitForMainInkCanvasSizedAsync();
            double bw = MainInkCanvas?.ActualWidth ?? 0;
            double bh = MainInkCanvas?.ActualHeight ?? 0;
            if (bw < 1) bw = 1920;
            if (bh < 1) bh = 1080;
            double dpi = 1.0;
            try { dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip; }
            catch { dpi = 1.0; }
            // The IsNaN check is needed because NaN fails the < and > comparisons. Any
            // pixels-per-dip value outside 0.5 to 4, or a failed lookup, falls back to 1.0.
            if (dpi < 0.5 || double.IsNaN(dpi) || dpi > 4) dpi = 1.0;
            return await CoursewareImporter.ImportAsync(
                path, remaining, bw, bh, dpi, _boardBackgroundColor,
                onPage, isCancelled, discardShown);
        }

        private async Task WaitForMainInkCanvasSizedAsync()
        {
            // Each pass yields at Loaded priority so layout can run. After 30 passes it returns
            // even if the canvas is still unsized, and the caller then uses its fallback size.
            const int maxTicks = 30;
            for (int i = 0; i < maxTicks; i++)
            {
                if (MainInkCanvas != null
                    && MainInkCanvas.ActualWidth >= 1
                    && MainInkCanvas.ActualHeight >= 1)
                    return;
                await Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.Loaded);
            }
        }
    }
}
