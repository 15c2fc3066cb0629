/*
 * Immutable pair of WMI object paths naming one filter and one consumer.
 */
namespace StartupMonitor.Service.Services.Wmi;

public record WmiDisablePayload(string FilterPath, string ConsumerPath);
