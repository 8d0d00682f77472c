using Avalonia;
using Avalonia.Controls;

namespace Scanner.Desktop.Controls;

/// <summary>A wrapped line of operation feedback, hidden while the message is empty.</summary>
public sealed class OperationFeedback : TextBlock
{
    public static readonly StyledProperty<string?> MessageProperty =
        AvaloniaProperty.Register<OperationFeedback, string?>(nameof(Message));

    static OperationFeedback() => MessageProperty.Changed.AddClassHandler<OperationFeedback>((feedback, _) =>
    {
        feedback.Text = feedback.Message;
        feedback.IsVisible = !string.IsNullOrEmpty(feedback.Message);
    });

    public OperationFeedback()
    {
        IsVisible = false;
        TextWrapping = Avalonia.Media.TextWrapping.Wrap;
    }

    protected override Type StyleKeyOverride => typeof(TextBlock);

    public string? Message { get => GetValue(MessageProperty); set => SetValue(MessageProperty, value); }
}
