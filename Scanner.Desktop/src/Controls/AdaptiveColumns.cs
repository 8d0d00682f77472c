using Avalonia;
using Avalonia.Controls;

namespace Scanner.Desktop.Controls;

/// <summary>
/// Lays its children out in rows of equal-width columns: as many columns of at least
/// MinColumnWidth as fit, at most MaxColumns.
/// </summary>
public sealed class AdaptiveColumns : Panel
{
    public static readonly StyledProperty<double> MinColumnWidthProperty =
        AvaloniaProperty.Register<AdaptiveColumns, double>(nameof(MinColumnWidth), 320);
    public static readonly StyledProperty<int> MaxColumnsProperty =
        AvaloniaProperty.Register<AdaptiveColumns, int>(nameof(MaxColumns), 2);
    public static readonly StyledProperty<double> ColumnSpacingProperty =
        AvaloniaProperty.Register<AdaptiveColumns, double>(nameof(ColumnSpacing));
    public static readonly StyledProperty<double> RowSpacingProperty =
        AvaloniaProperty.Register<AdaptiveColumns, double>(nameof(RowSpacing));

    static AdaptiveColumns() => AffectsMeasure<AdaptiveColumns>(
        MinColumnWidthProperty, MaxColumnsProperty, ColumnSpacingProperty, RowSpacingProperty);

    public double MinColumnWidth { get => GetValue(MinColumnWidthProperty); set => SetValue(MinColumnWidthProperty, value); }
    public int MaxColumns { get => GetValue(MaxColumnsProperty); set => SetValue(MaxColumnsProperty, value); }
    public double ColumnSpacing { get => GetValue(ColumnSpacingProperty); set => SetValue(ColumnSpacingProperty, value); }
    public double RowSpacing { get => GetValue(RowSpacingProperty); set => SetValue(RowSpacingProperty, value); }

    private int Columns(double width) => double.IsInfinity(width) ? Math.Max(1, MaxColumns)
        : Math.Clamp((int)((width + ColumnSpacing) / (MinColumnWidth + ColumnSpacing)), 1, Math.Max(1, MaxColumns));

    private double ColumnWidth(double width, int columns) => double.IsInfinity(width)
        ? MinColumnWidth : Math.Max(0, (width - ColumnSpacing * (columns - 1)) / columns);

    protected override Size MeasureOverride(Size availableSize)
    {
        var columns = Columns(availableSize.Width);
        var columnWidth = ColumnWidth(availableSize.Width, columns);
        var visible = Children.Where(child => child.IsVisible).ToArray();
        foreach (var child in visible) child.Measure(new Size(columnWidth, double.PositiveInfinity));
        var rows = visible.Chunk(columns).ToArray();
        var used = Math.Min(columns, visible.Length);
        return new Size(columnWidth * used + ColumnSpacing * Math.Max(0, used - 1),
            rows.Sum(row => row.Max(child => child.DesiredSize.Height)) + RowSpacing * Math.Max(0, rows.Length - 1));
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        var columns = Columns(finalSize.Width);
        var columnWidth = ColumnWidth(finalSize.Width, columns);
        double y = 0;
        foreach (var row in Children.Where(child => child.IsVisible).Chunk(columns))
        {
            var rowHeight = row.Max(child => child.DesiredSize.Height);
            for (var i = 0; i < row.Length; i++)
                row[i].Arrange(new Rect(i * (columnWidth + ColumnSpacing), y, columnWidth, rowHeight));
            y += rowHeight + RowSpacing;
        }
        return finalSize;
    }
}
