/*
 * Routes queue and admission audit writes through a sink interface with two implementations: one
 * forwards to SigningRuntimeEventLog, and one records nothing and returns false. Admission events
 * reuse the queue-event write with the phase "admission" and no item id.
 */
using CodeSigner.App.Services;
using CodeSigner.Windows.Files;

namespace CodeSigner.App.ViewModels;

/// <summary>
/// Default bodies make CheckHealth and WriteAdmissionEvent return false for any implementation that
/// does not supply them, so only WriteQueueEvent must be written; these defaults are reached only
/// through the interface type.
/// </summary>
public interface IQueueAuditSink
{
    bool CheckHealth() => false;

    bool WriteQueueEvent(
        string eventName,
        string? itemId,
        string? operationId,
        string phase,
        string? check = null,
        string? action = null,
        string? outcome = null,
        string? reason = null);

    bool WriteAdmissionEvent(
        string eventName,
        string? operationId,
        string? outcome = null,
        string? reason = null) => false;
}

public sealed class SigningRuntimeQueueAuditSink(SigningRuntimeEventLog eventLog) : IQueueAuditSink
{
    /// <summary>
    /// The primary-constructor parameter is null-checked once and kept in a field.
    /// </summary>
    private readonly SigningRuntimeEventLog eventLog = eventLog ?? throw new ArgumentNullException(nameof(eventLog));

    public bool CheckHealth() => eventLog.CheckQueueAuditHealth();

    public bool WriteQueueEvent(
        string eventName,
        string? itemId,
        string? operationId,
        string phase,
        string? check = null,
        string? action = null,
        string? outcome = null,
        string? reason = null) => eventLog.WriteQueueEvent(
        eventName,
        itemId,
        operationId,
        phase,
        check,
        action,
        outcome,
        reason);

    /// <summary>
    /// Admission events have no item, check or action, so they go through the queue-event write
    /// with a null item id and the fixed phase "admission".
    /// </summary>
    public bool WriteAdmissionEvent(
        string eventName,
        string? operationId,
        string? outcome = null,
        string? reason = null) => eventLog.WriteQueueEvent(
        eventName,
        null,
        operationId,
        "admission",
        null,
        null,
        outcome,
        reason);
}

/// <summary>
/// Implements only WriteQueueEvent; through the interface, its health check and admission write
/// fall back to the defaults, so every call returns false and nothing is recorded.
/// </summary>
internal sealed class UnavailableQueueAuditSink : IQueueAuditSink
{
    public bool WriteQueueEvent(
        string eventName,
        string? itemId,
        string? operationId,
        string phase,
        string? check = null,
        string? action = null,
        string? outcome = null,
        string? reason = null) => false;
}
