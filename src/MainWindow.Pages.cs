/*
 * Sets up the ink pages and the page preview column, and decides which page meeting HID input
 * writes on. Calls to the preview coordinator use null-conditional access, so they do nothing
 * before SetupPagePreviewCoordinator has run. EnsureHidWritingPageInFront makes page 0 the HID
 * writing page, inserting a blank page at the front when page 0 holds other content, and keeps a
 * content signature of page 0 so that it can later tell HID writing from other changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CalmeFen.Ink;
using CalmeFen.Pages;
using System.Windows;

namespace CalmeFen
{
    public partial class MainWindow
    {
        /// <summary>The page preview column beside the board.</summary>
        private PagePreviewCoordinator? _pagePreview;

        private void SetupInkPages()
        {
            ResetAllPageStoresToSingleEmptyPage();
            _hidActivePageIndex = 0;
            ApplyPageBackgroundVisual(_inkPages.CurrentIndex);
        }

        private void SetupPagePreviewCoordinator()
        {
            _pagePreview = new PagePreviewCoordinator(new PagePreviewChrome(this));
        }

        private void ApplyPagePreviewScrollBarSide()
        {
            _pagePreview?.ApplyPagePreviewScrollBarSide();
        }

        private void WirePagePreviewScrollForDigitizer()
        {
            _pagePreview?.WirePagePreviewScrollForDigitizer();
        }

        private void AbortPagePreviewScrollGesture()
        {
            _pagePreview?.AbortPagePreviewScrollGesture();
        }

        private void UpdatePagePreviewPanelMaxHeight()
        {
            _pagePreview?.UpdatePagePreviewPanelMaxHeight();
        }

        private void RegisterPagePreviewDismissHandlers()
        {
            _pagePreview?.RegisterPagePreviewDismissHandlers();
        }

        private void TryHidePagePreviewPanelForMainScreenInput(DependencyObject? originalSource)
        {
            if (_ownedModalDepth > 0)
            {
                return;
            }

            _pagePreview?.TryHidePagePreviewPanelForMainScreenInput(originalSource);
        }

        /// <summary>
        /// 切换/翻页后刷新页码与底栏缩略图。切换后为了实时显示，只生成当前页，其余页补充缓存。
        /// </summary>
        private void RefreshPageThumbnails()
        {
            RefreshDisplayedPageThumbnails();
            QueueRemainingThumbnailFill(_inkPages.CurrentIndex);
            _pagePreview?.RefreshPageThumbnails();
        }

        private void TogglePagePreviewPanel()
        {
            _pagePreview?.TogglePagePreviewPanel();
        }

        private void SyncPageBackgroundListCountToStore()
        {
            _inkPages.SyncBackgroundCount();
        }

        /// <summary>
        /// Only page 0 can show HID dividers: any other page suppresses them, and page 0 suppresses
        /// them when it has a background.
        /// </summary>
        private bool PageSuppressesHidDividers(int pageIndex)
        {
            if (pageIndex != 0)
            {
                return true;
            }

            return _inkPages.HasBackground(pageIndex);
        }

        private bool CurrentPageSuppressesHidDividers()
        {
            return PageSuppressesHidDividers(_inkPages.CurrentIndex);
        }

        private bool IsHidRecordingFirstPage(int pageIndex) => pageIndex == 0 && _hasHidInterconnectLayout;

        /// <summary>HID/会议落笔前确保首页为书写页；首页已有其他非空内容时在最前插入一页空白页。</summary>
        private void EnsureHidWritingPageInFront()
        {
            if (IsClassroomSessionCanvasUsable())
            {
                PersistAllDisplayedPagesToStore();
            }

            SyncPageImageStoreCountToStrokeStore();
            SyncPageTextStoreCountToStrokeStore();
            if (_inkPages.Count == 0)
            {
                AddEmptyInkPageWithStores();
            }

            // Page 0 counts as changed when it is not blank and is not the reserved writing page
            // with the same signature recorded before. A new page is inserted only if the page
            // limit allows it.
            var firstPageContentChanged = !(_hidWritingPageReserved && LivePageContentSig(0) == _hidWritingPageSig) &&
                                          !IsLivePageBlank(0);
            var insertNewPage = firstPageContentChanged && _inkPages.Count < MaxInkPages;
            var prevActivePageIndex = _hidActivePageIndex;
            var needBackgroundSwitch = insertNewPage || prevActivePageIndex != 0;
            if (needBackgroundSwitch)
            {
                AbortAllHidTouchContactsForSinkSwitch();
                if (IsClassroomSessionCanvasUsable())
                {
                    PersistAllDisplayedPagesToStore();
                }
            }

            var prevOverlayIndex = _inkPages.CurrentIndex;
            var insertedNewPage = false;

            // A pending HID save collection is cancelled before page indexes shift.
            if (insertNewPage)
            {
                if (_hidSaveCollect != null)
                {
                    CancelHidSaveCollect();
                }

                InsertInkPageWithStores(0, new List<System.Windows.Ink.Stroke>());
                // Inserting at index 0 moves every page up by one, so the overlay keeps its page
                // by moving to the next index, clamped to the last page. Example: 3 pages with
                // current index 1 become 4 pages with current index 2.
                _inkPages.CurrentIndex = Math.Min(prevOverlayIndex + 1, _inkPages.Count - 1);
                insertedNewPage = true;
            }

            _hidActivePageIndex = 0;
            if (insertedNewPage || prevActivePageIndex != 0)
            {
                LoadHidActivePageIntoBackgroundCanvas();
            }

            // Undo history is cleared when the background page was switched while the HID page and
            // the overlay page differed.
            if (prevActivePageIndex != prevOverlayIndex && (insertedNewPage || prevActivePageIndex != 0))
            {
                _undoController.ClearAll();
            }

            if (insertedNewPage)
            {
                CapturePageThumbnail(0);
                CapturePageThumbnail(_inkPages.CurrentIndex);
                UpdatePageNavigationUi();
                UpdateHidDividerVisuals();
            }

            // The page is reserved and its signature stored when page 0 was kept unchanged or
            // newly inserted; when the page limit blocked the insert, the reservation is left as
            // it was.
            if (!firstPageContentChanged || insertedNewPage)
            {
                _hidWritingPageReserved = true;
                _hidWritingPageSig = LivePageContentSig(0);
            }
        }

        private void RememberHidWritingPageSig()
        {
            if (!_hidWritingPageReserved)
            {
                return;
            }

            // 前景与当前页可不一致；会议 HID 写第一页内容。写前须持久化前景，否则 LivePageContentSig(0) 仍用旧条带。
            if (IsClassroomSessionCanvasUsable())
            {
                PersistAllDisplayedPagesToStore();
            }

            // Storing the signature after HID writes means those strokes do not count as outside
            // content on the next EnsureHidWritingPageInFront.
            _hidWritingPageSig = LivePageContentSig(0);
        }
    }
}
