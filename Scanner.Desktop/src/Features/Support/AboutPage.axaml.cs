/*
 * Opens the third-party notices dialog over the page's window and gives it the page's view model.
 * The open dialog is held in a field, so repeat clicks are ignored and a detached page can hide
 * it. While the dialog is shown, the button is disabled and window resizes keep the dialog sized.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;

namespace Scanner.Desktop.Features.Support;

public partial class AboutPage : UserControl
{
    /// <summary>
    /// Set only while a dialog is shown, and cleared in the finally block.
    /// </summary>
    private ThirdPartyNoticesDialog? _noticeDialog;

    public AboutPage()
    {
        InitializeComponent();
    }

    private async void ViewThirdPartyNotices(object? sender, RoutedEventArgs args)
    {
        if (_noticeDialog is null &&
            DataContext is AboutPageViewModel viewModel)
        {
            var host = TopLevel.GetTopLevel(this);
            if (host is null)
            {
                viewModel.ReportNoticeDialogError();
                return;
            }

            var dialog = new ThirdPartyNoticesDialog { DataContext = viewModel };
            _noticeDialog = dialog;
            ViewThirdPartyNoticesButton.IsEnabled = false;
            viewModel.ResetNoticeCopyFeedback();
            // A named local handler lets the finally block unsubscribe this exact delegate.
            void UpdateDialogSize(object? source, SizeChangedEventArgs eventArgs) =>
                dialog.UpdateSize(host.ClientSize);
            host.SizeChanged += UpdateDialogSize;

            try
            {
                dialog.UpdateSize(host.ClientSize);
                await dialog.ShowAsync(host);
            }
            catch (InvalidOperationException)
            {
                viewModel.ReportNoticeDialogError();
            }
            finally
            {
                host.SizeChanged -= UpdateDialogSize;
                _noticeDialog = null;
                ViewThirdPartyNoticesButton.IsEnabled = true;
                // Focus returns only if the page is still in the same window and the button is
                // visible.
                if (TopLevel.GetTopLevel(this) == host &&
                    ViewThirdPartyNoticesButton.IsEffectivelyVisible)
                {
                    ViewThirdPartyNoticesButton.Focus();
                }
            }
        }
    }

    protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
    {
        _noticeDialog?.Hide();
        base.OnDetachedFromVisualTree(e);
    }
}
