// A second copy of the software-settings flow, written for a settings dialog with another
// constructor and other results (pages sync port, background pin list, AI portal, bloom start
// state) than SoftwareSettingsDialog has. The menu opens the dialog through
// OpenSoftwareSettingsAsync (MainWindow.ExplainSettingsAndExit.cs), which matches it; this copy stays out of the build.
using System.Windows;

namespace CalmeFen
{
    public partial class MainWindow
    {
        /// <summary>
        /// 打开「软件设置」；取消时不改内存中的配置直接返回；确定时写入设置（会写 config.json），
        /// 若在面板里改了每日目录则再按「确定后还没关应用」的途径重回前台。
        /// </summary>
        private async Task ShowSoftwareSettingsDialogAndApplyResult()
        {
            var dialog = new SoftwareSettingsDialog(
                _shareFolderPath,
                _largePenContactDiameterThreshold,
                _mainScreenEraserSizeThreshold,
                _hidEraserSizeThreshold,
                _runAtStartup,
                _currentLanguage,
                _bloomStartupState,
                _aiAnswerModelKey,
                _aiAnswerPortalUrl,
                _aiAnswerPortalName)
            {
                Owner = this,
                AiCustomModelsProvider = AiAnswer.AiAnswerModelOptions.LoadEntries
            };

            // Taken before the dialog opens and compared after saving, to decide on the toast and
            // the foreground push.
            int pagesSyncBefore = _pagesSyncPort;
            string devicePickerKeyBefore = BackgroundPinListPicker.NormalizeDeviceKey(_backgroundPinListPickerDeviceKey);
            dialog.PagesSyncPortPreview = pagesSyncBefore;

            // On cancel no field is assigned, but the pages-sync HTTP server is still stopped and
            // restarted from the unchanged port and enabled flag.
            if (ShowModalDialogCooperatingWithAiAnswer(dialog) != true)
            {
                await StopPagesSyncHttpIfRunningAsync();
                await StartPagesSyncHttpIfEnabledAsync();
                return;
            }

            _shareFolderPath = dialog.ResultShareFolderPath;
            _largePenContactDiameterThreshold = dialog.ResultLargeTouchAreaThreshold;
            _mainScreenEraserSizeThreshold = dialog.ResultMainScreenEraserThreshold;
            _hidEraserSizeThreshold = dialog.ResultHidEraserSizeThreshold;
            _runAtStartup = dialog.ResultRunAtStartup;
            _pagesSyncPort = dialog.ResultPagesSyncPort;
            _pagesSyncHttpEnabled = dialog.ResultPagesSyncHttpEnabled;

            // Both flags compare the old fields with the dialog results, so they must be computed
            // before the assignments below overwrite the fields. The comparison is case-sensitive
            // here.
            bool aiPortalChanged = !string.Equals(_aiAnswerModelKey, dialog.ResultAiAnswerPortalKey, StringComparison.Ordinal)
                                   || !string.Equals(_aiAnswerPortalUrl, dialog.ResultAiAnswerPortalUrl, StringComparison.Ordinal)
                                   || !string.Equals(_aiAnswerPortalName, dialog.ResultAiAnswerPortalName, StringComparison.Ordinal);
            bool aiModelKeyChanged = !string.Equals(_aiAnswerModelKey, dialog.ResultAiAnswerPortalKey, StringComparison.Ordinal);

            string prevLang = _currentLanguage;
            _currentLanguage = dialog.ResultLanguage;
            if (!string.Equals(prevLang, _currentLanguage, StringComparison.OrdinalIgnoreCase))
            {
                Localizer.Load(_currentLanguage);
                RefreshUiLanguage();
            }

            _bloomStartupState = DragPositionStore.NormalizeBloomStartupState(dialog.ResultBloomStartupState);

            _aiAnswerModelKey = dialog.ResultAiAnswerPortalKey;
            _aiAnswerPortalUrl = dialog.ResultAiAnswerPortalUrl;
            _aiAnswerPortalName = dialog.ResultAiAnswerPortalName;

            string keyAfterSave = _aiAnswerModelKey;
            // A key that is neither built in nor a saved custom model falls back to "doubao".
            // aiModelKeyChanged was computed from the dialog's key, not from this fallback.
            if (!AiAnswer.AiAnswerModelOptions.IsBuiltInKey(keyAfterSave)
                && !AiAnswer.AiCustomModelStore.TryGet(keyAfterSave, out _))
            {
                _aiAnswerModelKey = "doubao";
            }

            // 与「更多」→AI 模型选择一致：写入首选项并与 ai-customs 对齐
            RememberSelectedAiPortal();

            SaveConfig();

            // The open AI window is re-pointed when the key changed. It is also re-pointed when
            // only the URL or name changed and that window shows the current key.
            if (aiModelKeyChanged || (aiPortalChanged
                && _aiAnswerToolWindow != null
                && string.Equals(_aiAnswerToolWindow.PortalKey, _aiAnswerModelKey, StringComparison.OrdinalIgnoreCase)))
            {
                ApplySelectedAiPortalToWindow();
            }

            RebuildAiModelMenu();

            string desiredDeviceKey = BackgroundPinListPicker.NormalizeDeviceKey(dialog.ResultBackgroundPinListDeviceKey);
            // Both keys are normalized and compared case-insensitively; the key is persisted only
            // when it differs.
            if (!string.Equals(devicePickerKeyBefore, desiredDeviceKey, StringComparison.OrdinalIgnoreCase))
            {
                _backgroundPinListPickerDeviceKey = desiredDeviceKey;
                BackgroundPinListPicker.PersistDeviceNameKey(desiredDeviceKey);
            }

            ApplyFingerPageSwipeOption();
            _floatingIconWindow?.SetAnnotationEraserRadius(_eraserRadius);
            _floatingIconWindow?.SetAnnotationMainScreenEraserThreshold(_mainScreenEraserSizeThreshold);
            _inkAdapter?.SetLargeTouchEraserThreshold(_mainScreenEraserSizeThreshold);
            _inkAdapterHidPage?.SetLargeTouchEraserThreshold(_mainScreenEraserSizeThreshold);
            if (_isDesktopMode)
            {
                _boardInBoardPanel?.UpdateSessionLargePenThreshold(_largePenContactDiameterThreshold);
            }
            _pageImageExportSession.Begin(_shareFolderPath);
            RefreshWetInkPenStyleSnapshot();

            await StopPagesSyncHttpIfRunningAsync();
            await StartPagesSyncHttpIfEnabledAsync();
            ApplyBackgroundPinListToolbarThumbPortIfNeeded();

            // A changed port shows a toast and goes on to the foreground push. An unchanged port
            // with an unchanged share folder ends here.
            if (pagesSyncBefore != _pagesSyncPort)
            {
                AppToast.Show(this,
                    string.Format(
                        Localizer.GetString("softwareSettings.pagesPortApplied"),
                        _pagesSyncPort),
                    AppToast.WarningDurationMs);
            }
            else if (string.Equals(dialog.ResultShareFolderPath, dialog.PagesDirectoryBeforeOpen, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            // No foreground push while the meeting window is visible.
            if (_meetingWindow != null && _meetingWindow.IsVisible)
            {
                return;
            }

            // True when the port changed or HTTP sharing is enabled.
            bool pagesRisingWhileHidden = pagesSyncBefore != _pagesSyncPort
                                          || _pagesSyncHttpEnabled;
            PushWindowToForegroundAfterPagesShare(pagesRisingWhileHidden);
        }
    }
}
