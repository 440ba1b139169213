/*
 * Holds the identity of one signing attempt for one queue item: an item id, a 32-character
 * lowercase hexadecimal operation id and a positive generation number. The constructor validates
 * all three, and the properties expose them read-only. Because the type is a record, two instances
 * are equal when all three values match, and the registry's Complete relies on that equality.
 */
namespace CodeSigner.App.Services;

/// <summary>
/// The monotonic operator-or-automation attempt identity for one queue item.
/// It identifies progress correlation only; it is not a security capability.
/// </summary>
public sealed record ExecutionAttemptContext
{
    /// <summary>
    /// Equals the length of Guid.ToString("N") output, which is how the factory fills this value.
    /// </summary>
    private const int OperationIdLength = 32;
    private readonly string itemId;
    private readonly string operationId;
    private readonly long executionGeneration;

    /// <summary>
    /// Initializes an immutable execution-attempt identity.
    /// </summary>
    /// <param name="itemId">Queue item identity.</param>
    /// <param name="operationId">Operator-or-automation start identity.</param>
    /// <param name="executionGeneration">Starting queue-item generation.</param>
    /// <exception cref="ArgumentException">
    /// Any identity is missing or malformed.
    /// </exception>
    /// <exception cref="ArgumentOutOfRangeException">
    /// The queue-item generation is zero or negative.
    /// </exception>
    public ExecutionAttemptContext(
        string itemId,
        string operationId,
        long executionGeneration)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(itemId);
        ArgumentException.ThrowIfNullOrEmpty(operationId);
        // Digits and a to f only, so a 32-character id with uppercase letters is rejected; the
        // ordinal comparisons in Classify depend on this single spelling of each id.
        if (operationId.Length != OperationIdLength ||
            operationId.Any(character => character is not
                ((>= '0' and <= '9') or (>= 'a' and <= 'f'))))
        {
            throw new ArgumentException(
                "The attempt operation identifier must be lowercase 32-character hexadecimal.",
                nameof(operationId));
        }

        // Generation 1 is the smallest accepted value, and it is what the factory issues for an
        // item it has not seen before.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(executionGeneration);
        this.itemId = itemId;
        this.operationId = operationId;
        this.executionGeneration = executionGeneration;
    }

    /// <summary>
    /// Gets the queue-item identity.
    /// </summary>
    public string ItemId
    {
        get { return itemId; }
    }

    /// <summary>
    /// Gets the start attempt identity.
    /// </summary>
    public string OperationId
    {
        get { return operationId; }
    }

    /// <summary>
    /// Gets the queue-item mutation generation at attempt start.
    /// </summary>
    public long ExecutionGeneration
    {
        get { return executionGeneration; }
    }
}
