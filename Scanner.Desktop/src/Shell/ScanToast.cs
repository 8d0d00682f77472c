/*
 * Immutable pair of a device name and scan text, shown as the shell's scan toast.
 */
namespace Scanner.Desktop.Shell;

public sealed record ScanToast(string DeviceName, string Text);
