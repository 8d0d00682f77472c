/*
 * Turns an avares asset URI string into a Bitmap for data binding. It keeps each decoded bitmap by
 * its exact URI text, so later requests for the same text return that same instance. Converting
 * back is not supported.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Media.Imaging;
using Avalonia.Platform;

namespace Scanner.Desktop.Features.Support;

public sealed class ManualImageConverter : IValueConverter
{
    /// <summary>
    /// Static, so all converter instances share one cache. Nothing ever removes an entry, so each
    /// distinct URI stays loaded for the life of the process. Keys compare ordinally, so two URIs
    /// that differ only in letter case are cached separately.
    /// </summary>
    private static readonly Dictionary<string, Bitmap> Images = new(StringComparer.Ordinal);

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Any value that is not an absolute avares URI of an existing asset yields null rather
        // than an exception, so a bad or empty path simply shows no image.
        if (value is not string uriText ||
            !Uri.TryCreate(uriText, UriKind.Absolute, out var uri) ||
            uri.Scheme != "avares" ||
            !AssetLoader.Exists(uri))
        {
            return null;
        }

        // A cache hit skips opening the asset and decoding it again.
        if (Images.TryGetValue(uriText, out var cached))
        {
            return cached;
        }

        // The stream is disposed when Convert returns, after the Bitmap constructor has read from
        // it.
        using var stream = AssetLoader.Open(uri);
        var image = new Bitmap(stream);
        // Add is reached only after TryGetValue has missed, so the key is not yet present.
        Images.Add(uriText, image);
        return image;
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Bindings that use this converter must be one-way, because writing a value back always
        // throws.
        throw new NotSupportedException();
    }
}
