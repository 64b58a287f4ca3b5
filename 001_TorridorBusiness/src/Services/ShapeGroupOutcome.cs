namespace Torridor.Business.Services;

/// <summary>One bundle's reconciliation verdict. <see cref="MineChanged"/> and
/// <see cref="TheirsChanged"/> tell which side changed; <see cref="Mine"/> is the decided side:
/// true when mine, false when theirs.</summary>
public record ShapeGroupOutcome(
    bool MineChanged,
    bool TheirsChanged,
    bool Mine);
