namespace CalmeFen.HidDevice;

/// <summary>
/// 设备布局信息
/// </summary>
public sealed class DeviceLayoutInfo
{
    /// <summary>
    /// 设备索引
    /// </summary>
    public int DeviceIndex { get; init; }
    /// <summary>
    /// 设备路径
    /// </summary>
    public string DevicePath { get; init; } = string.Empty;
    /// <summary>
    /// 显示名称
    /// </summary>
    public string DisplayName { get; init; } = string.Empty;
    /// <summary>
    /// 产品名称
    /// </summary>
    public string ProductName { get; init; } = string.Empty;
    /// <summary>
    /// 设备布局位置
    /// </summary>
    public BoardPosition Position { get; init; }
    /// <summary>
    /// 是否支持交互
    /// </summary>
    public bool SupportsInteractive { get; init; }
    /// <summary>
    /// 是否已验证为硬件设备
    /// </summary>
    public bool HardwareVerified { get; init; }
    /// <summary>
    /// 物理宽度（毫米）
    /// </summary>
    public int WidthMm { get; init; }
    /// <summary>
    /// 物理高度（毫米）
    /// </summary>
    public int HeightMm { get; init; }
}
