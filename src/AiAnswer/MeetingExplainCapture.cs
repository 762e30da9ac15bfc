/*
 * Holds what the meeting-explain feature captured from a recent file: optional text plus any
 * number of bitmap images, in a list that starts empty.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Presentation;
using DocumentFormat.OpenXml.Wordprocessing;
using System.Collections.Generic;
using System.IO.Compression;
using System.Windows;
using System.Windows.Media.Imaging;
using WpfWindows = System.Windows.Window;

namespace CalmeFen.AiAnswer;

/// <summary>会议讲解最近文件捕获结果：文本与图片。</summary>
internal sealed class MeetingExplainCapture
{
    public string? Text { get; set; }

    public List<BitmapSource> Images { get; } = [];
}
