namespace CalmeFen;

/// <summary>
/// The settings file (config.json) as MainWindow loads and saves it. A missing value is null, so
/// the window keeps its own default. ConfigVersion 1 is the current layout; a file without it is
/// of the older layout that <see cref="AppConfigMigration"/> brings up to date.
/// </summary>
public sealed class AppConfig
{
    public int? ConfigVersion { get; set; }
    public string? Language { get; set; }
    public bool? RunAtStartup { get; set; }
    public string? ShareFolderPath { get; set; }
    public string? ShareMode { get; set; }
    public string? CloudShareBaseUrl { get; set; }
    public string? AiAnswerModel { get; set; }
    public string? AiAnswerPortalName { get; set; }
    public string? AiAnswerPortalUrl { get; set; }
    public bool StartInMeeting { get; set; }
    public double? MainPenWidth { get; set; }
    public string? MainPenColor { get; set; }
    public double? AnnotationPenWidth { get; set; }
    public string? AnnotationPenColor { get; set; }
    public bool? BoardDualPenEnabled { get; set; }
    public double? LargePenWidth { get; set; }
    public string? LargePenColor { get; set; }
    public double? LargePenContactDiameterThreshold { get; set; }
    public string? PenFlyoutFingerSubTool { get; set; }
    public string? InkTool { get; set; }
    public double? HighlighterWidth { get; set; }
    public string? HighlighterColor { get; set; }
    public double? LaserWidth { get; set; }
    public string? LaserColor { get; set; }
    public bool? BoardFingerPenSelectionEnabled { get; set; }
    public bool? BoardRotateEraserEnabled { get; set; }
    public bool? BoardPressureEnabled { get; set; }
    public bool? SubBoardSinglePoint { get; set; }
    public bool? SubBoardAnnotation { get; set; }
    public bool? CloudBoardAnnotation { get; set; }
    public double? EraserRadius { get; set; }
    public int? EraserThreshold { get; set; }
    public int? MainScreenEraserThreshold { get; set; }
    public string? BoardBackgroundColor { get; set; }
    public string? BoardGridType { get; set; }
    public string? BloomStartupState { get; set; }
    public bool? ToolbarMirrored { get; set; }
    public bool? Layout2CrossProject { get; set; }
}
