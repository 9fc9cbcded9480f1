/*
 * Position of a request pipeline step: a lower value runs earlier. AbsoluteFirst precedes every
 * other step, EXTREMEARLY is the very start after routing, VERYLATE is near the end; Before moves a
 * priority earlier by an offset.
 */
namespace Alvezo.Shared.Modules.Enumerations;

public readonly record struct PipelinePriority(int Value) : IComparable<PipelinePriority>
{
    public static readonly PipelinePriority AbsoluteFirst = new(int.MinValue);
    public static readonly PipelinePriority EXTREMEARLY = new(-3000);
    public static readonly PipelinePriority VeryHigh = new(-2000);
    public static readonly PipelinePriority High = new(-1000);
    public static readonly PipelinePriority Normal = new(0);
    public static readonly PipelinePriority Low = new(1000);
    public static readonly PipelinePriority VERYLATE = new(3000);

    public PipelinePriority Before(int offset) => new(Value - offset);

    public int CompareTo(PipelinePriority other) => Value.CompareTo(other.Value);
}
