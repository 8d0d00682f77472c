/*
 * Contract for the template catalog: list the models, load a model's settings for a given culture,
 * and build setting codes for a model from a list of targets, all asynchronously and with
 * cancellation.
 */
using System.Globalization;
using Scanner.Domain.Device;
using Scanner.Domain.Template;

namespace Scanner.Application.Features.Template;

public interface ITemplateSdkCatalog
{
    Task<IReadOnlyList<TemplateModel>> GetModelsAsync(
        CancellationToken cancellationToken);

    Task<IReadOnlyList<DeviceConfigurationEntry>> GetSettingsAsync(
        TemplateModel model,
        CultureInfo culture,
        CancellationToken cancellationToken);

    Task<IReadOnlyList<TemplateSettingCode>> BuildCodesAsync(
        TemplateModel model,
        IReadOnlyList<TemplateTarget> targets,
        CancellationToken cancellationToken);
}
