/*
 * Pairs a template target with an integer order value for offline delivery.
 */
using Scanner.Domain.Template;

namespace Scanner.Domain.OfflineDelivery;

public sealed record OfflineDeliveryItem(int Order, TemplateTarget Target);
