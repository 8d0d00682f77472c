/*
 * Supplies a tools page with a description and two commands that pass fixed route keys to the
 * caller's navigate callback.
 */
using System.Windows.Input;
using Scanner.Desktop.Shared;
using Scanner.Desktop.Localization;

namespace Scanner.Desktop.Features.Tools;

public sealed class ToolsPageViewModel
{
    public ToolsPageViewModel(Action<string> navigate, bool isLiveReceive = false)
    {
        // Chosen once here; the flag is not kept, so switching modes needs a new instance.
        ReceiveDescription = isLiveReceive
            ? UiText.Get("接收已连接扫描枪的数据，查看和导出记录。")
            : UiText.Get("演示实时接收、记录查看与导出。");
        OpenDeviceReceiveCommand = new RelayCommand(() => navigate("receive"));
        OpenWifiReceiveCommand = new RelayCommand(() => navigate("wifi"));
    }

    public string ReceiveDescription { get; }

    public ICommand OpenDeviceReceiveCommand { get; }

    public ICommand OpenWifiReceiveCommand { get; }
}
