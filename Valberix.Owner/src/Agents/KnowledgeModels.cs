/*
 * Small value types for memory entries: MemoryKind tags a memory as a lesson, a dead end or any
 * other kind while keeping its raw text, and LessonNews turns a news kind and count into a label.
 */
namespace Valberix.Owner.Agents;

public readonly struct MemoryKind : IEquatable<MemoryKind>
{
    public enum KindTag { Lesson, DeadEnd, Other }
    public KindTag Tag { get; }
    private readonly string? otherRaw;

    private MemoryKind(KindTag tag, string? otherRaw = null) { Tag = tag; this.otherRaw = otherRaw; }

    public static MemoryKind Lesson { get; } = new(KindTag.Lesson);
    public static MemoryKind DeadEnd { get; } = new(KindTag.DeadEnd);
    public static MemoryKind Other(string raw) => new(KindTag.Other, raw);

    /// <summary>
    /// default(MemoryKind) has Tag Lesson, the enum's first member, so it reads as "lesson".
    /// </summary>
    public string Raw => Tag switch { KindTag.Lesson => "lesson", KindTag.DeadEnd => "dead_end", _ => otherRaw ?? string.Empty };
    public bool IsLesson => Tag == KindTag.Lesson;
    public bool IsDeadEnd => Tag == KindTag.DeadEnd;
    public bool IsOther => Tag == KindTag.Other;

    /// The two named kinds; every other string is Other and keeps its raw
    /// string. Case and whitespace are data.
    public static MemoryKind Parse(string raw) => raw switch
    {
        "lesson" => Lesson,
        "dead_end" => DeadEnd,
        _ => Other(raw),
    };

    /// <summary>
    /// Two Other values are equal only when their raw strings match ordinally. Other("lesson")
    /// never equals Lesson, since the tags differ. The hash code follows the same split.
    /// </summary>
    public bool Equals(MemoryKind other) => Tag == other.Tag && (Tag != KindTag.Other || string.Equals(Raw, other.Raw, StringComparison.Ordinal));
    public override bool Equals(object? obj) => obj is MemoryKind other && Equals(other);
    public override int GetHashCode() => Tag == KindTag.Other ? HashCode.Combine(Tag, StringComparer.Ordinal.GetHashCode(Raw)) : (int)Tag;
    public static bool operator ==(MemoryKind left, MemoryKind right) => left.Equals(right);
    public static bool operator !=(MemoryKind left, MemoryKind right) => !left.Equals(right);
    public override string ToString() => Raw;
}

public readonly record struct LessonNews(MemoryNews Kind, int Count = 0)
{
    public static LessonNews DeadEnd { get; } = new(MemoryNews.DeadEnd);
    public static LessonNews Stale { get; } = new(MemoryNews.Stale);

    public static LessonNews Contradicted(int times) => new(MemoryNews.Contradicted, times);

    /// <summary>
    /// Count shows only for Contradicted above 1: Contradicted(3) reads "Contradicted 3 times",
    /// Contradicted(1) just "Contradicted". Unlisted kinds give an empty label.
    /// </summary>
    public string Words => Kind switch
    {
        MemoryNews.DeadEnd => "Dead end",
        MemoryNews.Stale => "Stale",
        MemoryNews.Contradicted => Count > 1 ? $"Contradicted {Count} times" : "Contradicted",
        _ => "",
    };
}
