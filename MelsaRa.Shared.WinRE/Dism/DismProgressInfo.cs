namespace MelsaRa.Shared.WinRE.Dism;

/// <summary>
/// Describes the progress of a DISM long-running operation.
/// </summary>
public readonly struct DismProgressInfo : IEquatable<DismProgressInfo>
{
    /// <summary>
    /// Initializes a new instance of the <see cref="DismProgressInfo"/> struct.
    /// </summary>
    /// <param name="current">The current progress value.</param>
    /// <param name="total">The target progress value.</param>
    public DismProgressInfo(int current, int total)
    {
        // There is no range check, so any Current and Total are kept as given. PercentComplete
        // returns 0 when Total is zero or negative and clamps the result to 0-100. For example, 3
        // of 4 gives 75 and 5 of 4 gives 100. Current is multiplied as a long, so int.MaxValue *
        // 100 cannot overflow.
        Current = current;
        Total = total;
    }

    /// <summary>
    /// Gets the current progress value.
    /// </summary>
    public int Current { get; }

    /// <summary>
    /// Gets the target progress value.
    /// </summary>
    public int Total { get; }

    /// <summary>
    /// Gets the progress percentage, between 0 and 100 (inclusive).
    /// </summary>
    public int PercentComplete => Total <= 0
        ? 0
        : (int)Math.Clamp(Current * 100L / Total, 0, 100);

    /// <inheritdoc />
    public bool Equals(DismProgressInfo other) => Current == other.Current && Total == other.Total;

    /// <inheritdoc />
    public override bool Equals(object? obj) => obj is DismProgressInfo other && Equals(other);

    /// <inheritdoc />
    public override int GetHashCode() => HashCode.Combine(Current, Total);

    /// <inheritdoc />
    public override string ToString() => $"{PercentComplete}% ({Current}/{Total})";

    /// <summary>
    /// Determines whether two progress values are equal.
    /// </summary>
    public static bool operator ==(DismProgressInfo left, DismProgressInfo right) => left.Equals(right);

    /// <summary>
    /// Determines whether two progress values are not equal.
    /// </summary>
    public static bool operator !=(DismProgressInfo left, DismProgressInfo right) => !left.Equals(right);
}
