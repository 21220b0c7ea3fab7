/*
 * Finds secrets in a string and reports each one as a start and a length. Shaped gathers finds
 * from private key blocks first and then from each compiled token shape in order, keeping a find
 * only when it overlaps nothing an earlier source kept, so its list stays sorted and disjoint.
 * First and All then look at every 32-to-4096-character run, cut it to the value after its last
 * inner equals sign, and keep it when it is not in base64 image data or an address path and
 * LooksRandom accepts it. First also requires the run to end before the earliest shape find, while
 * All requires the value to overlap none. The Words struct answers the image and address questions
 * by walking the text forward once, so it must be asked about positions in rising order.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Linq;

namespace Valberix.Core;

/// <summary>
/// Finds private keys, access tokens and random-looking values in saved text.
///
/// Known token shapes and private key blocks are found first; any other long run counts only when it looks random and lies neither in an embedded base64 image nor in the path of an address.
/// </summary>
public static class KeyInText
{
    /// <summary>The marker that begins a private key block.</summary>
    internal const string PrivateHeadPattern = "-----BEGIN (?:[A-Z0-9]+ )*PRIVATE KEY-----";

    /// <summary>The marker that ends one.</summary>
    internal const string PrivateEndPattern = "-----END (?:[A-Z0-9]+ )*PRIVATE KEY-----";

    /// <summary>The same ending as a lookahead, for finding where blocks end.</summary>
    internal const string PrivateEndsPattern = "(?=-----END (?:[A-Z0-9]+ )*PRIVATE KEY-----)";

    /// <summary>The most characters a block may hold between its two markers; a block whose end is further off is reported as its begin marker alone.</summary>
    private const int PrivateMost = 20000;

    /// <summary>The block's two markers.</summary>
    private static readonly Regex PrivateHead = new(PrivateHeadPattern, RegexOptions.CultureInvariant);
    /// <summary>
    /// The \G anchor makes Match(text, index) succeed only when the end marker opens exactly at
    /// index, so PrivateKeys can confirm an end taken from its list without searching past it.
    /// </summary>
    private static readonly Regex PrivateEnd = new($"\\G{PrivateEndPattern}", RegexOptions.CultureInvariant);
    /// <summary>
    /// As a zero-width lookahead, each match's Index is where an end marker starts and its length
    /// is zero; PrivateKeys collects these indices once per text into a list that it
    /// binary-searches.
    /// </summary>
    private static readonly Regex PrivateEnds = new(PrivateEndsPattern, RegexOptions.CultureInvariant);

    /// <summary>
    /// A JSON Web Token: three base64url parts, the first two each opening with the encoding of a brace.
    /// </summary>
    internal const string TokenPattern = "\\beyJ[A-Za-z0-9_-]{8,4096}\\.eyJ[A-Za-z0-9_-]{8,4096}\\.[A-Za-z0-9_-]{8,4096}";

    /// <summary>What opens a token.</summary>
    internal const string TokenStartPattern = "\\beyJ";

    /// <summary>The most a token part may hold.</summary>
    private const int TokenPartMost = 4096;

    /// <summary>The run a random-looking value is collected from.</summary>
    internal const string RunPattern = "[A-Za-z0-9+/=_-]{32,4096}";

    /// <summary>
    /// Matches are leftmost and greedy, so a stretch of these characters longer than 4096 is split
    /// into consecutive runs, and a leftover piece shorter than 32 is not matched at all; each run
    /// is cut by Assigned before it is tested.
    /// </summary>
    private static readonly Regex Run = new(RunPattern, RegexOptions.CultureInvariant);

    /// <summary>
    /// The fixed starts of the shape patterns, in the same order; each shape must open with its start.
    /// </summary>
    internal static readonly string[] ShapeHeads =
    [
        "sk-",
        "(?:sk|rk)_",
        "whsec_",
        "gh[pousr]_",
        "github_pat_",
        "glpat-",
        "xox[abposr]-",
        "xapp-",
        "(?:AKIA|ASIA)",
        "AIza",
        "SG\\.",
        "(?:hf|gsk|r8|npm|xai|pplx|tvly|lin_api|shpat|shpss|dop_v1)_",
        "(?:xai|pplx)-",
    ];

    /// <summary>
    /// The known token shapes, each opening with a word boundary.
    /// </summary>
    internal static readonly string[] ShapePatterns =
    [
        "\\bsk-(?:ant-[a-z0-9]+-|proj-|svcacct-|admin-|or-v1-)?[A-Za-z0-9_-]{20}[A-Za-z0-9_-]*",
        "\\b(?:sk|rk)_(?:live|test)_[A-Za-z0-9]{16}[A-Za-z0-9]*",
        "\\bwhsec_[A-Za-z0-9]{20}[A-Za-z0-9]*",
        "\\bgh[pousr]_[A-Za-z0-9]{30}[A-Za-z0-9]*",
        "\\bgithub_pat_[A-Za-z0-9_]{40}[A-Za-z0-9_]*",
        "\\bglpat-[A-Za-z0-9_-]{20}[A-Za-z0-9_-]*",
        "\\bxox[abposr]-[A-Za-z0-9-]{10}[A-Za-z0-9-]*",
        "\\bxapp-[A-Za-z0-9-]{10}[A-Za-z0-9-]*",
        "\\b(?:AKIA|ASIA)[0-9A-Z]{16}\\b",
        "\\bAIza[0-9A-Za-z_-]{35}",
        "\\bSG\\.[A-Za-z0-9_-]{16}[A-Za-z0-9_-]*\\.[A-Za-z0-9_-]{16}[A-Za-z0-9_-]*",
        "\\b(?:hf|gsk|r8|npm|xai|pplx|tvly|lin_api|shpat|shpss|dop_v1)_[A-Za-z0-9_-]{20}[A-Za-z0-9_-]*",
        "\\b(?:xai|pplx)-[A-Za-z0-9]{30}[A-Za-z0-9]*",
    ];

    /// <summary>The compiled shapes with a fixed start.</summary>
    private static readonly Shape[] Shapes = CompileAll();

    /// <summary>Compiles the shapes in order, the token last.</summary>
    private static Shape[] CompileAll()
    {
        // The two arrays are paired by position, so a shape added to one without its start in the
        // other is refused here instead of every later shape being paired with the wrong start.
        // Both arrays are declared above Shapes, and that order matters because static
        // initializers run in textual order and this method would otherwise read nulls.
        if (ShapePatterns.Length != ShapeHeads.Length)
        {
            // This runs inside the static initializer of Shapes, so the exception reaches callers
            // as a TypeInitializationException on first use of the class.
            throw new InvalidOperationException(
                $"{ShapePatterns.Length} shapes and {ShapeHeads.Length} starts of shapes");
        }

        // The order of this list is priority order: Shaped keeps an earlier shape's find over any
        // overlapping find of a later one.
        var shapes = new List<Shape>();

        // Every known shape gets skipsRun false, so a failed body at one of its starts moves the
        // search on by one character only.
        shapes.AddRange(ShapePatterns.Zip(ShapeHeads, (pattern, head) => Compile(pattern, head, skipsRun: false)));
        // The token goes last, so every prefixed shape wins over it where they overlap. Its start
        // is TokenStartPattern with the two characters of the leading boundary escape cut off,
        // which leaves the literal eyJ that Compile then requires at the head of the body.
        shapes.Add(Compile(TokenPattern, TokenStartPattern[2..], skipsRun: true));

        return [.. shapes];
    }

    /// <summary>Splits a shape into its start and its body anchored there, checking that the two agree.</summary>
    private static Shape Compile(string pattern, string head, bool skipsRun)
    {
        // The quantifier text each token part must carry; with TokenPartMost at 4096 it reads
        // {8,4096}, which ties the pattern's limit to the constant Finds uses when it skips a
        // failed token's run.
        var bound = "{8," + TokenPartMost + "}";

        // Splitting on the quantifier gives one more piece than it has occurrences, so the check
        // demands exactly three, one per part as the token is written; a pattern edited to a
        // different bound fails here instead of drifting from TokenPartMost.
        if (skipsRun && pattern.Split(bound).Length - 1 != 3)
        {
            throw new InvalidOperationException(
                "a signed token whose three parts do not each have " + bound + ": " + pattern);
        }

        // A closing boundary is stripped from the body and checked by the finder instead.
        var boundary = pattern.EndsWith("\\b", StringComparison.Ordinal);

        // The leading boundary is required and then removed, because Finds checks it itself with
        // Boundary and the code point tables, so the regex engine's own word boundary plays no
        // part in a shape match.
        if (!pattern.StartsWith("\\b", StringComparison.Ordinal))
        {
            throw new InvalidOperationException("a shape that does not begin with a word boundary: " + pattern);
        }

        // Cuts the leading \b and, when boundary is set, the trailing one too. For the shape
        // ending in \b, the body becomes (?:AKIA|ASIA)[0-9A-Z]{16} and After is true.
        var body = pattern[2..^(boundary ? 2 : 0)];

        // A boundary in the middle could never be checked, since Finds tests only the opening
        // index and, with After, the closing one.
        if (body.Contains("\\b", StringComparison.Ordinal))
        {
            throw new InvalidOperationException("a word boundary inside a shape: " + pattern);
        }

        // Finds locates candidates with the start alone and then anchors the body there, so a body
        // that could open differently from its start would never be tried at the right places.
        if (!body.StartsWith(head, StringComparison.Ordinal))
        {
            throw new InvalidOperationException("a shape that does not begin with its start: " + pattern);
        }

        // Starts stays unanchored so Match(text, at) searches forward; Anchored gets \G so
        // Match(text, index) tries only at the start just found.
        return new Shape(new Regex(head, RegexOptions.CultureInvariant), new Regex("\\G" + body, RegexOptions.CultureInvariant), boundary, skipsRun);
    }

    /// <summary>One shape: where it may open, its body anchored there, whether a boundary must follow it and whether a failed token skips its run.</summary>
    private sealed record Shape(Regex Starts, Regex Anchored, bool After, bool SkipsRun);

    /// <summary>
    /// Combining marks that attach to the character before them, so that a separator they follow does not stand for itself.
    /// </summary>
    internal static readonly (int First, int Last)[] AddressMarks =
    [
        (768, 879), (1155, 1161), (1425, 1469), (1471, 1471), (1473, 1474), (1476, 1477), (1479, 1479), (1552, 1562), (1611, 1631), (1648, 1648),
        (1750, 1756), (1759, 1764), (1767, 1768), (1770, 1773), (1809, 1809), (1840, 1866), (1958, 1968), (2027, 2035), (2045, 2045), (2070, 2073),
        (2075, 2083), (2085, 2087), (2089, 2093), (2137, 2139), (2199, 2207), (2250, 2273), (2275, 2306), (2362, 2362), (2364, 2364), (2369, 2376),
        (2381, 2381), (2385, 2391), (2402, 2403), (2433, 2433), (2492, 2492), (2494, 2494), (2497, 2500), (2509, 2509), (2519, 2519), (2530, 2531),
        (2558, 2558), (2561, 2562), (2620, 2620), (2625, 2626), (2631, 2632), (2635, 2637), (2641, 2641), (2672, 2673), (2677, 2677), (2689, 2690),
        (2748, 2748), (2753, 2757), (2759, 2760), (2765, 2765), (2786, 2787), (2810, 2815), (2817, 2817), (2876, 2876), (2878, 2879), (2881, 2884),
        (2893, 2893), (2901, 2903), (2914, 2915), (2946, 2946), (3006, 3006), (3008, 3008), (3021, 3021), (3031, 3031), (3072, 3072), (3076, 3076),
        (3132, 3132), (3134, 3136), (3142, 3144), (3146, 3149), (3157, 3158), (3170, 3171), (3201, 3201), (3260, 3260), (3263, 3264), (3266, 3266),
        (3270, 3272), (3274, 3277), (3285, 3286), (3298, 3299), (3328, 3329), (3387, 3388), (3390, 3390), (3393, 3396), (3405, 3405), (3415, 3415),
        (3426, 3427), (3457, 3457), (3530, 3530), (3535, 3535), (3538, 3540), (3542, 3542), (3551, 3551), (3633, 3633), (3636, 3642), (3655, 3662),
        (3761, 3761), (3764, 3772), (3784, 3790), (3864, 3865), (3893, 3893), (3895, 3895), (3897, 3897), (3953, 3966), (3968, 3972), (3974, 3975),
        (3981, 3991), (3993, 4028), (4038, 4038), (4141, 4144), (4146, 4151), (4153, 4154), (4157, 4158), (4184, 4185), (4190, 4192), (4209, 4212),
        (4226, 4226), (4229, 4230), (4237, 4237), (4253, 4253), (4957, 4959), (5906, 5909), (5938, 5940), (5970, 5971), (6002, 6003), (6068, 6069),
        (6071, 6077), (6086, 6086), (6089, 6099), (6109, 6109), (6155, 6157), (6159, 6159), (6277, 6278), (6313, 6313), (6432, 6434), (6439, 6440),
        (6450, 6450), (6457, 6459), (6679, 6680), (6683, 6683), (6742, 6742), (6744, 6750), (6752, 6752), (6754, 6754), (6757, 6764), (6771, 6780),
        (6783, 6783), (6832, 6877), (6880, 6891), (6912, 6915), (6964, 6973), (6978, 6980), (7019, 7027), (7040, 7041), (7074, 7077), (7080, 7085),
        (7142, 7142), (7144, 7145), (7149, 7149), (7151, 7155), (7212, 7219), (7222, 7223), (7376, 7378), (7380, 7392), (7394, 7400), (7405, 7405),
        (7412, 7412), (7416, 7417), (7616, 7679), (8204, 8204), (8400, 8432), (11503, 11505), (11647, 11647), (11744, 11775), (12330, 12335), (12441, 12442),
        (42607, 42610), (42612, 42621), (42654, 42655), (42736, 42737), (43010, 43010), (43014, 43014), (43019, 43019), (43045, 43046), (43052, 43052), (43204, 43205),
        (43232, 43249), (43263, 43263), (43302, 43309), (43335, 43345), (43347, 43347), (43392, 43394), (43443, 43443), (43446, 43449), (43452, 43453), (43456, 43456),
        (43493, 43493), (43561, 43566), (43569, 43570), (43573, 43574), (43587, 43587), (43596, 43596), (43644, 43644), (43696, 43696), (43698, 43700), (43703, 43704),
        (43710, 43711), (43713, 43713), (43756, 43757), (43766, 43766), (44005, 44005), (44008, 44008), (44013, 44013), (64286, 64286), (65024, 65039), (65056, 65071),
        (65438, 65439),
    ];

    /// <summary>
    /// Code points the boundary test steps over: combining marks and format characters.
    /// </summary>
    internal static readonly (int First, int Last)[] BoundarySkips =
    [
        (173, 173), (768, 879), (1155, 1161), (1425, 1469), (1471, 1471), (1473, 1474), (1476, 1477), (1479, 1479), (1536, 1541), (1552, 1562),
        (1564, 1564), (1611, 1631), (1648, 1648), (1750, 1757), (1759, 1764), (1767, 1768), (1770, 1773), (1807, 1807), (1809, 1809), (1840, 1866),
        (1958, 1968), (2027, 2035), (2045, 2045), (2070, 2073), (2075, 2083), (2085, 2087), (2089, 2093), (2137, 2139), (2192, 2193), (2199, 2207),
        (2250, 2306), (2362, 2362), (2364, 2364), (2369, 2376), (2381, 2381), (2385, 2391), (2402, 2403), (2433, 2433), (2492, 2492), (2494, 2494),
        (2497, 2500), (2509, 2509), (2519, 2519), (2530, 2531), (2558, 2558), (2561, 2562), (2620, 2620), (2625, 2626), (2631, 2632), (2635, 2637),
        (2641, 2641), (2672, 2673), (2677, 2677), (2689, 2690), (2748, 2748), (2753, 2757), (2759, 2760), (2765, 2765), (2786, 2787), (2810, 2815),
        (2817, 2817), (2876, 2876), (2878, 2879), (2881, 2884), (2893, 2893), (2901, 2903), (2914, 2915), (2946, 2946), (3006, 3006), (3008, 3008),
        (3021, 3021), (3031, 3031), (3072, 3072), (3076, 3076), (3132, 3132), (3134, 3136), (3142, 3144), (3146, 3149), (3157, 3158), (3170, 3171),
        (3201, 3201), (3260, 3260), (3263, 3264), (3266, 3266), (3270, 3272), (3274, 3277), (3285, 3286), (3298, 3299), (3328, 3329), (3387, 3388),
        (3390, 3390), (3393, 3396), (3405, 3405), (3415, 3415), (3426, 3427), (3457, 3457), (3530, 3530), (3535, 3535), (3538, 3540), (3542, 3542),
        (3551, 3551), (3633, 3633), (3636, 3642), (3655, 3662), (3761, 3761), (3764, 3772), (3784, 3790), (3864, 3865), (3893, 3893), (3895, 3895),
        (3897, 3897), (3953, 3966), (3968, 3972), (3974, 3975), (3981, 3991), (3993, 4028), (4038, 4038), (4141, 4144), (4146, 4151), (4153, 4154),
        (4157, 4158), (4184, 4185), (4190, 4192), (4209, 4212), (4226, 4226), (4229, 4230), (4237, 4237), (4253, 4253), (4957, 4959), (5906, 5909),
        (5938, 5940), (5970, 5971), (6002, 6003), (6068, 6069), (6071, 6077), (6086, 6086), (6089, 6099), (6109, 6109), (6155, 6159), (6277, 6278),
        (6313, 6313), (6432, 6434), (6439, 6440), (6450, 6450), (6457, 6459), (6679, 6680), (6683, 6683), (6742, 6742), (6744, 6750), (6752, 6752),
        (6754, 6754), (6757, 6764), (6771, 6780), (6783, 6783), (6832, 6877), (6880, 6891), (6912, 6915), (6964, 6973), (6978, 6980), (7019, 7027),
        (7040, 7041), (7074, 7077), (7080, 7085), (7142, 7142), (7144, 7145), (7149, 7149), (7151, 7155), (7212, 7219), (7222, 7223), (7376, 7378),
        (7380, 7392), (7394, 7400), (7405, 7405), (7412, 7412), (7416, 7417), (7616, 7679), (8203, 8207), (8234, 8238), (8288, 8292), (8294, 8303),
        (8400, 8432), (11503, 11505), (11647, 11647), (11744, 11775), (12330, 12335), (12441, 12442), (42607, 42610), (42612, 42621), (42654, 42655), (42736, 42737),
        (43010, 43010), (43014, 43014), (43019, 43019), (43045, 43046), (43052, 43052), (43204, 43205), (43232, 43249), (43263, 43263), (43302, 43309), (43335, 43345),
        (43347, 43347), (43392, 43394), (43443, 43443), (43446, 43449), (43452, 43453), (43456, 43456), (43493, 43493), (43561, 43566), (43569, 43570), (43573, 43574),
        (43587, 43587), (43596, 43596), (43644, 43644), (43696, 43696), (43698, 43700), (43703, 43704), (43710, 43711), (43713, 43713), (43756, 43757), (43766, 43766),
        (44005, 44005), (44008, 44008), (44013, 44013), (63600, 63615), (63620, 63641), (63647, 63647), (64286, 64286), (65024, 65039), (65056, 65071), (65279, 65279),
        (65438, 65439), (65529, 65531), (66045, 66045), (66272, 66272), (66422, 66426), (68097, 68099), (68101, 68102), (68108, 68111), (68152, 68154), (68159, 68159),
        (68325, 68326), (68900, 68903), (68969, 68973), (69291, 69292), (69370, 69375), (69446, 69456), (69506, 69509), (69633, 69633), (69688, 69702), (69744, 69744),
        (69747, 69748), (69759, 69761), (69811, 69814), (69817, 69818), (69821, 69821), (69826, 69826), (69837, 69837), (69888, 69890), (69927, 69931), (69933, 69940),
        (70003, 70003), (70016, 70017), (70070, 70078), (70080, 70080), (70089, 70092), (70095, 70095), (70191, 70193), (70196, 70199), (70206, 70206), (70209, 70209),
        (70367, 70367), (70371, 70378), (70400, 70401), (70459, 70460), (70462, 70462), (70464, 70464), (70477, 70477), (70487, 70487), (70502, 70508), (70512, 70516),
        (70584, 70584), (70587, 70592), (70594, 70594), (70597, 70597), (70599, 70601), (70606, 70608), (70610, 70610), (70625, 70626), (70712, 70719), (70722, 70724),
        (70726, 70726), (70750, 70750), (70832, 70832), (70835, 70840), (70842, 70842), (70845, 70845), (70847, 70848), (70850, 70851), (71087, 71087), (71090, 71093),
        (71100, 71101), (71103, 71104), (71132, 71133), (71219, 71226), (71229, 71229), (71231, 71232), (71339, 71339), (71341, 71341), (71344, 71351), (71453, 71453),
        (71455, 71455), (71458, 71461), (71463, 71467), (71727, 71735), (71737, 71738), (71984, 71984), (71995, 71998), (72003, 72003), (72148, 72151), (72154, 72155),
        (72160, 72160), (72193, 72202), (72243, 72248), (72251, 72254), (72263, 72263), (72273, 72278), (72281, 72283), (72330, 72342), (72344, 72345), (72544, 72544),
        (72546, 72548), (72550, 72550), (72752, 72758), (72760, 72765), (72767, 72767), (72850, 72871), (72874, 72880), (72882, 72883), (72885, 72886), (73009, 73014),
        (73018, 73018), (73020, 73021), (73023, 73029), (73031, 73031), (73104, 73105), (73109, 73109), (73111, 73111), (73459, 73460), (73472, 73473), (73526, 73530),
        (73536, 73538), (73562, 73562), (78896, 78912), (78919, 78933), (90398, 90409), (90413, 90415), (92912, 92916), (92976, 92982), (94031, 94031), (94095, 94098),
        (94180, 94180), (94192, 94193), (113821, 113822), (113824, 113827), (118528, 118573), (118576, 118598), (119141, 119145), (119149, 119170), (119173, 119179), (119210, 119213),
        (119362, 119364), (121344, 121398), (121403, 121452), (121461, 121461), (121476, 121476), (121499, 121503), (121505, 121519), (122880, 122886), (122888, 122904), (122907, 122913),
        (122915, 122916), (122918, 122922), (123023, 123023), (123184, 123190), (123566, 123566), (123628, 123631), (124140, 124143), (124398, 124399), (124643, 124643), (124646, 124646),
        (124654, 124655), (124661, 124661), (125136, 125142), (125252, 125258), (917505, 917505), (917536, 917631), (917760, 917999),
    ];

    /// <summary>Code points that count as word characters for the boundary test.</summary>
    internal static readonly (int First, int Last)[] WordCharacters =
    [
        (48, 57), (65, 90), (95, 95), (97, 122), (170, 170), (181, 181), (186, 186), (192, 214), (216, 246), (248, 705),
        (710, 721), (736, 740), (748, 748), (750, 750), (768, 884), (886, 887), (890, 893), (895, 895), (902, 902), (904, 906),
        (908, 908), (910, 929), (931, 1013), (1015, 1153), (1155, 1327), (1329, 1366), (1369, 1369), (1376, 1416), (1425, 1469), (1471, 1471),
        (1473, 1474), (1476, 1477), (1479, 1479), (1488, 1514), (1519, 1522), (1552, 1562), (1568, 1641), (1646, 1747), (1749, 1756), (1759, 1768),
        (1770, 1788), (1791, 1791), (1808, 1866), (1869, 1969), (1984, 2037), (2042, 2042), (2045, 2045), (2048, 2093), (2112, 2139), (2144, 2154),
        (2160, 2183), (2185, 2191), (2199, 2273), (2275, 2403), (2406, 2415), (2417, 2435), (2437, 2444), (2447, 2448), (2451, 2472), (2474, 2480),
        (2482, 2482), (2486, 2489), (2492, 2500), (2503, 2504), (2507, 2510), (2519, 2519), (2524, 2525), (2527, 2531), (2534, 2545), (2556, 2556),
        (2558, 2558), (2561, 2563), (2565, 2570), (2575, 2576), (2579, 2600), (2602, 2608), (2610, 2611), (2613, 2614), (2616, 2617), (2620, 2620),
        (2622, 2626), (2631, 2632), (2635, 2637), (2641, 2641), (2649, 2652), (2654, 2654), (2662, 2677), (2689, 2691), (2693, 2701), (2703, 2705),
        (2707, 2728), (2730, 2736), (2738, 2739), (2741, 2745), (2748, 2757), (2759, 2761), (2763, 2765), (2768, 2768), (2784, 2787), (2790, 2799),
        (2809, 2815), (2817, 2819), (2821, 2828), (2831, 2832), (2835, 2856), (2858, 2864), (2866, 2867), (2869, 2873), (2876, 2884), (2887, 2888),
        (2891, 2893), (2901, 2903), (2908, 2909), (2911, 2915), (2918, 2927), (2929, 2929), (2946, 2947), (2949, 2954), (2958, 2960), (2962, 2965),
        (2969, 2970), (2972, 2972), (2974, 2975), (2979, 2980), (2984, 2986), (2990, 3001), (3006, 3010), (3014, 3016), (3018, 3021), (3024, 3024),
        (3031, 3031), (3046, 3055), (3072, 3084), (3086, 3088), (3090, 3112), (3114, 3129), (3132, 3140), (3142, 3144), (3146, 3149), (3157, 3158),
        (3160, 3162), (3164, 3165), (3168, 3171), (3174, 3183), (3200, 3203), (3205, 3212), (3214, 3216), (3218, 3240), (3242, 3251), (3253, 3257),
        (3260, 3268), (3270, 3272), (3274, 3277), (3285, 3286), (3292, 3294), (3296, 3299), (3302, 3311), (3313, 3315), (3328, 3340), (3342, 3344),
        (3346, 3396), (3398, 3400), (3402, 3406), (3412, 3415), (3423, 3427), (3430, 3439), (3450, 3455), (3457, 3459), (3461, 3478), (3482, 3505),
        (3507, 3515), (3517, 3517), (3520, 3526), (3530, 3530), (3535, 3540), (3542, 3542), (3544, 3551), (3558, 3567), (3570, 3571), (3585, 3642),
        (3648, 3662), (3664, 3673), (3713, 3714), (3716, 3716), (3718, 3722), (3724, 3747), (3749, 3749), (3751, 3773), (3776, 3780), (3782, 3782),
        (3784, 3790), (3792, 3801), (3804, 3807), (3840, 3840), (3864, 3865), (3872, 3881), (3893, 3893), (3895, 3895), (3897, 3897), (3902, 3911),
        (3913, 3948), (3953, 3972), (3974, 3991), (3993, 4028), (4038, 4038), (4096, 4169), (4176, 4253), (4256, 4293), (4295, 4295), (4301, 4301),
        (4304, 4346), (4348, 4680), (4682, 4685), (4688, 4694), (4696, 4696), (4698, 4701), (4704, 4744), (4746, 4749), (4752, 4784), (4786, 4789),
        (4792, 4798), (4800, 4800), (4802, 4805), (4808, 4822), (4824, 4880), (4882, 4885), (4888, 4954), (4957, 4959), (4992, 5007), (5024, 5109),
        (5112, 5117), (5121, 5740), (5743, 5759), (5761, 5786), (5792, 5866), (5870, 5880), (5888, 5909), (5919, 5940), (5952, 5971), (5984, 5996),
        (5998, 6000), (6002, 6003), (6016, 6099), (6103, 6103), (6108, 6109), (6112, 6121), (6155, 6157), (6159, 6169), (6176, 6264), (6272, 6314),
        (6320, 6389), (6400, 6430), (6432, 6443), (6448, 6459), (6470, 6509), (6512, 6516), (6528, 6571), (6576, 6601), (6608, 6617), (6656, 6683),
        (6688, 6750), (6752, 6780), (6783, 6793), (6800, 6809), (6823, 6823), (6832, 6877), (6880, 6891), (6912, 6988), (6992, 7001), (7019, 7027),
        (7040, 7155), (7168, 7223), (7232, 7241), (7245, 7293), (7296, 7306), (7312, 7354), (7357, 7359), (7376, 7378), (7380, 7418), (7424, 7957),
        (7960, 7965), (7968, 8005), (8008, 8013), (8016, 8023), (8025, 8025), (8027, 8027), (8029, 8029), (8031, 8061), (8064, 8116), (8118, 8124),
        (8126, 8126), (8130, 8132), (8134, 8140), (8144, 8147), (8150, 8155), (8160, 8172), (8178, 8180), (8182, 8188), (8204, 8205), (8255, 8256),
        (8276, 8276), (8305, 8305), (8319, 8319), (8336, 8348), (8400, 8432), (8450, 8450), (8455, 8455), (8458, 8467), (8469, 8469), (8473, 8477),
        (8484, 8484), (8486, 8486), (8488, 8488), (8490, 8493), (8495, 8505), (8508, 8511), (8517, 8521), (8526, 8526), (8544, 8584), (9398, 9449),
        (11264, 11492), (11499, 11507), (11520, 11557), (11559, 11559), (11565, 11565), (11568, 11623), (11631, 11631), (11647, 11670), (11680, 11686), (11688, 11694),
        (11696, 11702), (11704, 11710), (11712, 11718), (11720, 11726), (11728, 11734), (11736, 11742), (11744, 11775), (11823, 11823), (12293, 12295), (12321, 12335),
        (12337, 12341), (12344, 12348), (12353, 12438), (12441, 12442), (12445, 12447), (12449, 12538), (12540, 12543), (12549, 12591), (12593, 12686), (12704, 12735),
        (12784, 12799), (13312, 19903), (19968, 42124), (42192, 42237), (42240, 42508), (42512, 42539), (42560, 42610), (42612, 42621), (42623, 42737), (42775, 42783),
        (42786, 42888), (42891, 42972), (42993, 43047), (43052, 43052), (43072, 43123), (43136, 43205), (43216, 43225), (43232, 43255), (43259, 43259), (43261, 43309),
        (43312, 43347), (43360, 43388), (43392, 43456), (43471, 43481), (43488, 43518), (43520, 43574), (43584, 43597), (43600, 43609), (43616, 43638), (43642, 43714),
        (43739, 43741), (43744, 43759), (43762, 43766), (43777, 43782), (43785, 43790), (43793, 43798), (43808, 43814), (43816, 43822), (43824, 43866), (43868, 43881),
        (43888, 44010), (44012, 44013), (44016, 44025), (44032, 55203), (55216, 55238), (55243, 55291), (63600, 63615), (63618, 63618), (63620, 63647), (63650, 63655),
        (63672, 63672), (63681, 63702), (63744, 64109), (64112, 64217), (64256, 64262), (64275, 64279), (64285, 64296), (64298, 64310), (64312, 64316), (64318, 64318),
        (64320, 64321), (64323, 64324), (64326, 64433), (64467, 64829), (64848, 64911), (64914, 64967), (65008, 65019), (65024, 65039), (65056, 65071), (65075, 65076),
        (65101, 65103), (65136, 65140), (65142, 65276), (65296, 65305), (65313, 65338), (65343, 65343), (65345, 65370), (65382, 65470), (65474, 65479), (65482, 65487),
        (65490, 65495), (65498, 65500), (65536, 65547), (65549, 65574), (65576, 65594), (65596, 65597), (65599, 65613), (65616, 65629), (65664, 65786), (65856, 65908),
        (66045, 66045), (66176, 66204), (66208, 66256), (66272, 66272), (66304, 66335), (66349, 66378), (66384, 66426), (66432, 66461), (66464, 66499), (66504, 66511),
        (66513, 66517), (66560, 66717), (66720, 66729), (66736, 66771), (66776, 66811), (66816, 66855), (66864, 66915), (66928, 66938), (66940, 66954), (66956, 66962),
        (66964, 66965), (66967, 66977), (66979, 66993), (66995, 67001), (67003, 67004), (67008, 67059), (67072, 67382), (67392, 67413), (67424, 67431), (67456, 67461),
        (67463, 67504), (67506, 67514), (67584, 67589), (67592, 67592), (67594, 67637), (67639, 67640), (67644, 67644), (67647, 67669), (67680, 67702), (67712, 67742),
        (67808, 67826), (67828, 67829), (67840, 67861), (67872, 67897), (67904, 67929), (67968, 68023), (68030, 68031), (68096, 68099), (68101, 68102), (68108, 68115),
        (68117, 68119), (68121, 68149), (68152, 68154), (68159, 68159), (68192, 68220), (68224, 68252), (68288, 68295), (68297, 68326), (68352, 68405), (68416, 68437),
        (68448, 68466), (68480, 68497), (68608, 68680), (68736, 68786), (68800, 68850), (68864, 68903), (68912, 68921), (68928, 68965), (68969, 68973), (68975, 68997),
        (69248, 69289), (69291, 69292), (69296, 69297), (69314, 69319), (69370, 69404), (69415, 69415), (69424, 69456), (69488, 69509), (69552, 69572), (69600, 69622),
        (69632, 69702), (69734, 69749), (69759, 69818), (69826, 69826), (69840, 69864), (69872, 69881), (69888, 69940), (69942, 69951), (69956, 69959), (69968, 70003),
        (70006, 70006), (70016, 70084), (70089, 70092), (70094, 70106), (70108, 70108), (70144, 70161), (70163, 70199), (70206, 70209), (70272, 70278), (70280, 70280),
        (70282, 70285), (70287, 70301), (70303, 70312), (70320, 70378), (70384, 70393), (70400, 70403), (70405, 70412), (70415, 70416), (70419, 70440), (70442, 70448),
        (70450, 70451), (70453, 70457), (70459, 70468), (70471, 70472), (70475, 70477), (70480, 70480), (70487, 70487), (70493, 70499), (70502, 70508), (70512, 70516),
        (70528, 70537), (70539, 70539), (70542, 70542), (70544, 70581), (70583, 70592), (70594, 70594), (70597, 70597), (70599, 70602), (70604, 70611), (70625, 70626),
        (70656, 70730), (70736, 70745), (70750, 70753), (70784, 70853), (70855, 70855), (70864, 70873), (71040, 71093), (71096, 71104), (71128, 71133), (71168, 71232),
        (71236, 71236), (71248, 71257), (71296, 71352), (71360, 71369), (71376, 71395), (71424, 71450), (71453, 71467), (71472, 71481), (71488, 71494), (71680, 71738),
        (71840, 71913), (71935, 71942), (71945, 71945), (71948, 71955), (71957, 71958), (71960, 71989), (71991, 71992), (71995, 72003), (72016, 72025), (72096, 72103),
        (72106, 72151), (72154, 72161), (72163, 72164), (72192, 72254), (72263, 72263), (72272, 72345), (72349, 72349), (72368, 72440), (72544, 72551), (72640, 72672),
        (72688, 72697), (72704, 72712), (72714, 72758), (72760, 72768), (72784, 72793), (72818, 72847), (72850, 72871), (72873, 72886), (72960, 72966), (72968, 72969),
        (72971, 73014), (73018, 73018), (73020, 73021), (73023, 73031), (73040, 73049), (73056, 73061), (73063, 73064), (73066, 73102), (73104, 73105), (73107, 73112),
        (73120, 73129), (73136, 73179), (73184, 73193), (73440, 73462), (73472, 73488), (73490, 73530), (73534, 73538), (73552, 73562), (73648, 73648), (73728, 74649),
        (74752, 74862), (74880, 75075), (77712, 77808), (77824, 78895), (78912, 78933), (78944, 82938), (82944, 83526), (90368, 90425), (92160, 92728), (92736, 92766),
        (92768, 92777), (92784, 92862), (92864, 92873), (92880, 92909), (92912, 92916), (92928, 92982), (92992, 92995), (93008, 93017), (93027, 93047), (93053, 93071),
        (93504, 93548), (93552, 93561), (93760, 93823), (93856, 93880), (93883, 93907), (93952, 94026), (94031, 94087), (94095, 94111), (94176, 94177), (94179, 94180),
        (94192, 94198), (94208, 101589), (101631, 101662), (101760, 101874), (110576, 110579), (110581, 110587), (110589, 110590), (110592, 110882), (110898, 110898), (110928, 110930),
        (110933, 110933), (110948, 110951), (110960, 111355), (113664, 113770), (113776, 113788), (113792, 113800), (113808, 113817), (113821, 113822), (118000, 118009), (118528, 118573),
        (118576, 118598), (119141, 119145), (119149, 119154), (119163, 119170), (119173, 119179), (119210, 119213), (119362, 119364), (119808, 119892), (119894, 119964), (119966, 119967),
        (119970, 119970), (119973, 119974), (119977, 119980), (119982, 119993), (119995, 119995), (119997, 120003), (120005, 120069), (120071, 120074), (120077, 120084), (120086, 120092),
        (120094, 120121), (120123, 120126), (120128, 120132), (120134, 120134), (120138, 120144), (120146, 120485), (120488, 120512), (120514, 120538), (120540, 120570), (120572, 120596),
        (120598, 120628), (120630, 120654), (120656, 120686), (120688, 120712), (120714, 120744), (120746, 120770), (120772, 120779), (120782, 120831), (121344, 121398), (121403, 121452),
        (121461, 121461), (121476, 121476), (121499, 121503), (121505, 121519), (122624, 122654), (122661, 122666), (122880, 122886), (122888, 122904), (122907, 122913), (122915, 122916),
        (122918, 122922), (122928, 122989), (123023, 123023), (123136, 123180), (123184, 123197), (123200, 123209), (123214, 123214), (123536, 123566), (123584, 123641), (124112, 124153),
        (124368, 124410), (124608, 124638), (124640, 124661), (124670, 124671), (124896, 124902), (124904, 124907), (124909, 124910), (124912, 124926), (124928, 125124), (125136, 125142),
        (125184, 125259), (125264, 125273), (126464, 126467), (126469, 126495), (126497, 126498), (126500, 126500), (126503, 126503), (126505, 126514), (126516, 126519), (126521, 126521),
        (126523, 126523), (126530, 126530), (126535, 126535), (126537, 126537), (126539, 126539), (126541, 126543), (126545, 126546), (126548, 126548), (126551, 126551), (126553, 126553),
        (126555, 126555), (126557, 126557), (126559, 126559), (126561, 126562), (126564, 126564), (126567, 126570), (126572, 126578), (126580, 126583), (126585, 126588), (126590, 126590),
        (126592, 126601), (126603, 126619), (126625, 126627), (126629, 126633), (126635, 126651), (127280, 127305), (127312, 127337), (127344, 127369), (130032, 130041), (131072, 173791),
        (173824, 178205), (178208, 183981), (183984, 191456), (191472, 192093), (194560, 195101), (196608, 201546), (201552, 210041), (917760, 917999),
    ];

    /// <summary>Whitespace that ends a word run.</summary>
    internal static readonly (int First, int Last)[] Breaks =
    [
        (9, 13), (32, 32), (133, 133), (160, 160), (5760, 5760), (8192, 8203), (8232, 8233), (8239, 8239), (8287, 8287), (12288, 12288),
    ];

    /// <summary>
    /// The patterns by name.
    /// </summary>
    internal static IReadOnlyDictionary<string, IReadOnlyList<string>> Patterns => new Dictionary<string, IReadOnlyList<string>>
    {
        ["patterns"] = ShapePatterns,
        ["privateHead"] = [PrivateHeadPattern],
        ["privateEnd"] = [PrivateEndPattern],
        ["privateEnds"] = [PrivateEndsPattern],
        ["token"] = [TokenPattern],
        ["tokenStart"] = [TokenStartPattern],
        ["run"] = [RunPattern],
    };

    /// <summary>The finds of the private key blocks and the shapes, in order of start, each source's finds dropped where they overlap those of an earlier one.</summary>
    private static List<(int Start, int Length)> Shaped(string text)
    {
        // Finds kept from all sources so far, sorted by start and pairwise disjoint, which is what
        // Overlaps needs.
        var shaped = new List<(int Start, int Length)>();

        foreach (var finds in ShapeFinds(text))
        {
            // Each candidate is tested only against finds of earlier sources; one source's own
            // finds never overlap one another, because Finds and PrivateKeys resume at the end of
            // each find they yield. ToList drains the whole source before anything is added.
            var novel = finds.Where(find => !Overlaps(find, shaped)).ToList();

            // An empty batch changes nothing, so the sort is skipped.
            if (novel.Count == 0)
            {
                continue;
            }

            shaped.AddRange(novel);
            // New finds may fall between old ones, so the list is re-sorted before the next source
            // uses Overlaps; a key block kept at 100 and a later shape's find at 20 end up as 20,
            // then 100.
            shaped.Sort((one, other) => one.Start.CompareTo(other.Start));
        }

        return shaped;
    }

    /// <summary>The finds per source: the private key blocks first, then each shape in order.</summary>
    private static IEnumerable<IEnumerable<(int Start, int Length)>> ShapeFinds(string text)
    {
        // Key blocks come first, so a token shape inside a block's body overlaps the block and is
        // dropped by Shaped instead of being reported on its own.
        yield return PrivateKeys(text);

        foreach (var shape in Shapes)
        {
            // Each shape's finds are produced lazily, only when Shaped reaches that shape.
            yield return Finds(shape, text);
        }
    }

    /// <summary>One shape's finds, leftmost first and none overlapping, each opening at a word boundary that no ASCII word character precedes.</summary>
    private static IEnumerable<(int Start, int Length)> Finds(Shape shape, string text)
    {
        // Where the next start is searched from; it only moves forward, by one past a rejected
        // start, to the end of a find, or past a skipped run.
        var at = 0;

        while (at < text.Length)
        {
            // Finds the next occurrence of the fixed start at or after at; this regex holds no
            // boundary.
            var opened = shape.Starts.Match(text, at);

            if (!opened.Success)
            {
                // No further start means no further find for this shape.
                yield break;
            }

            var index = opened.Index;
            // Moving one past the start by default lets a rejected candidate be followed by a
            // start that begins inside it.
            at = index + 1;

            // A start glued to a preceding ASCII letter, digit or underscore is refused at once,
            // before the table-driven test; the sk- inside task- is skipped here.
            if (index > 0 && IsAsciiWord(text[index - 1]))
            {
                continue;
            }

            // Boundary also steps back over combining marks and format characters, so a start
            // preceded by a word character and then only such characters is refused as well.
            if (!Boundary(text, index))
            {
                continue;
            }

            // Tries the body only at the start's own index, because Anchored begins with \G.
            var length = shape.Anchored.Match(text, index);

            if (length.Success)
            {
                // With After set, the find must also end at a boundary; twenty characters of the
                // AKIA shape followed by another letter or digit fail here, and the search resumes
                // one past the start.
                if (!shape.After || Boundary(text, length.Index + length.Length))
                {
                    yield return (length.Index, length.Length);

                    // Resuming at the find's end keeps this shape's finds disjoint.
                    at = length.Index + length.Length;
                }
            }
            else if (shape.SkipsRun)
            {
                // A token start whose body failed. The first part holds at most TokenPartMost
                // characters after eyJ and must end where this base64url run ends, since the dot
                // stops it, so only starts at or after end - 4099 could still succeed. A
                // 100-character run gives 97, within 4096, so the search jumps to end; a
                // 5000-character run gives 4997, so it resumes at end - 4099.
                var end = RunEnd(text, index);

                // A failed token skips its run, unless the run is long enough to hold a token nearer its end.
                at = end - index - 3 <= TokenPartMost ? end : end - TokenPartMost - 3;
            }
        }
    }

    /// <summary>
    /// Every private key block, from its begin marker through its end marker; a block without an end marker near enough is its begin marker alone.
    /// </summary>
    private static IEnumerable<(int Start, int Length)> PrivateKeys(string text)
    {
        // End positions are gathered only once a begin marker is found, so text without one never
        // runs the end search.
        List<int>? ends = null;
        var at = 0;

        while (true)
        {
            var opened = PrivateHead.Match(text, at);

            if (!opened.Success)
            {
                yield break;
            }

            // Gathered once for the whole text and reused for every later block; the indices rise
            // because Matches reports left to right.
            ends ??= [.. PrivateEnds.Matches(text).Select(end => end.Index)];

            // begins is the first index after the begin marker; when no end is taken, the find
            // covers the begin marker alone.
            var begins = opened.Index + opened.Length;
            var end = begins;
            // List.BinarySearch returns the bitwise complement of the insertion point when the
            // value is absent, so after the flip next indexes the first end marker at or after
            // begins.
            var next = ends.BinarySearch(begins);

            if (next < 0)
            {
                next = ~next;
            }

            // An end is used only within PrivateMost characters of begins. For a 31-character
            // begin marker at 10, begins is 41; an end at 500 is 459 away and closes the block,
            // while one at 30041 is 30000 away and leaves the find at (10, 31).
            if (next < ends.Count && ends[next] - begins <= PrivateMost)
            {
                // Matches the end marker again, exactly at the listed index, to learn its length,
                // which the zero-width lookahead did not give.
                var closed = PrivateEnd.Match(text, ends[next]);

                if (closed is { Success: true })
                {
                    end = closed.Index + closed.Length;
                }
            }

            // The length runs from the begin marker's first character through the end marker's
            // last.
            yield return (opened.Index, end - opened.Index);

            // Resuming at end means a begin marker inside a closed block is not reported again, so
            // blocks never overlap.
            at = end;
        }
    }

    /// <summary>
    /// Whether any of the ranges, sorted by start and disjoint, overlaps the range.
    /// </summary>
    private static bool Overlaps((int Start, int Length) range, List<(int Start, int Length)> ranges)
    {
        // The first range that ends past the range's start.
        var from = 0;
        // The bounds cover the whole list; because the ranges are sorted and disjoint, their ends
        // rise with their starts, which lets the search run on ends.
        var until = ranges.Count;

        while (from < until)
        {
            var middle = from + (until - from) / 2;

            // Ends are exclusive, so a range ending exactly at range.Start does not count as
            // reaching past it.
            if (ranges[middle].Start + ranges[middle].Length > range.Start)
            {
                until = middle;
            }
            else
            {
                from = middle + 1;
            }
        }

        // Only the found range can overlap, as every later one starts no earlier. With (0,10) and
        // (20,5), a range (12,5) finds (20,5) but 20 is not before 17, so false; a range (22,3)
        // finds it and 20 is before 25, so true.
        return from < ranges.Count && ranges[from].Start < range.Start + range.Length;
    }

    /// <summary>
    /// Whether a word boundary stands at the index: none where a skipped code point follows, and otherwise where exactly one side is a word character, skipped code points before the index stepped over.
    /// </summary>
    internal static bool Boundary(string text, int at)
    {
        // At the text's end there is no following character, so after stays false and a boundary
        // stands there only if a word character comes before.
        var after = false;

        if (at < text.Length)
        {
            // A surrogate pair is read as one scalar.
            var rune = RuneAt(text, at);

            // A mark or format character right after the index attaches to what precedes it, so no
            // boundary is placed in front of it.
            if (Skipped(rune))
            {
                return false;
            }

            after = IsWord(rune);
        }

        var before = false;

        // Walks backwards from the index over skipped code points until a character that counts is
        // found; reaching the start of the text leaves before false.
        for (var index = at; index > 0;)
        {
            Rune rune;

            // A low surrogate preceded by a high one forms a pair and is read as one scalar,
            // moving back two units.
            if (index >= 2 && char.IsLowSurrogate(text[index - 1]) && char.IsHighSurrogate(text[index - 2]))
            {
                rune = new Rune(text[index - 2], text[index - 1]);
                index -= 2;
            }
            else
            {
                // A lone surrogate becomes the replacement character, because constructing a Rune
                // from a surrogate char throws.
                rune = char.IsSurrogate(text[index - 1]) ? Rune.ReplacementChar : new Rune(text[index - 1]);
                index--;
            }

            if (!Skipped(rune))
            {
                // The first counted character decides; a mark between a letter and the index is
                // stepped over, so before still comes out true.
                before = IsWord(rune);
                break;
            }
        }

        // A boundary stands where exactly one side is a word character. In "x sk-", at the s the
        // space gives before false and s gives after true, so true; in "ask-" both sides are
        // letters, so false.
        return after != before;
    }

    /// <summary>An ASCII word character.</summary>
    private static bool IsAsciiWord(char c)
        => c is >= 'A' and <= 'Z' or >= 'a' and <= 'z' or >= '0' and <= '9' or '_';

    /// <summary>The end of the base64url run that begins at <paramref name="start"/>.</summary>
    private static int RunEnd(string text, int start)
    {
        var end = start;

        // Counts base64url characters only; plus, slash and equals stop it, unlike RunPattern.
        while (end < text.Length && text[end] is >= 'A' and <= 'Z' or >= 'a' and <= 'z' or >= '0' and <= '9' or '_' or '-')
        {
            end++;
        }

        return end;
    }

    /// <summary>
    /// Reads the scalar at the index, pairing surrogates; a lone surrogate becomes the replacement
    /// character. Callers pass an index inside the text.
    /// </summary>
    private static Rune RuneAt(string text, int at)
        => Rune.TryGetRuneAt(text, at, out var rune) ? rune : Rune.ReplacementChar;

    /// <summary>Whether the boundary test steps over the rune.</summary>
    private static bool Skipped(Rune rune) => InRanges(rune.Value, BoundarySkips);

    /// <summary>Whether a scalar with the given value is covered by the sorted, disjoint ranges.</summary>
    private static bool InRanges(int value, (int First, int Last)[] ranges)
    {
        var from = 0;
        // Inclusive bounds; an empty array gives until -1 and returns false at once.
        var until = ranges.Length - 1;

        while (from <= until)
        {
            // With ranges (48,57) and (65,90) and value 70: middle 0 has 70 above 57, so from
            // becomes 1; middle 1 holds 70 between 65 and 90, so true.
            var middle = from + (until - from) / 2;
            var (first, last) = ranges[middle];

            if (value < first)
            {
                until = middle - 1;
            }
            else if (value > last)
            {
                from = middle + 1;
            }
            else
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>Whether the rune is a word character.</summary>
    private static bool IsWord(Rune rune) => InRanges(rune.Value, WordCharacters);

    /// <summary>The first secret in the text: the earliest shape, unless a random-looking value ends before it.</summary>
    public static (int Start, int Length)? First(string text)
    {
        // All shape finds are gathered first, since a random-looking run may win only if it ends
        // before the earliest of them.
        var shaped = Shaped(text);
        (int Start, int Length)? first = shaped.Count > 0 ? shaped[0] : null;
        // One walker serves the whole scan; runs arrive in rising order and Assigned only moves a
        // start forward inside its run, so the reads stay in index order.
        var words = new Words(text);

        foreach (Match run in Run.Matches(text))
        {
            // A run reaching past the earliest shape's start cannot come before it; ending exactly
            // at that start is still allowed. The whole run is checked here, not its assigned
            // part.
            if (first is { } found && run.Index + run.Length > found.Start)
            {
                continue;
            }

            // Drops a name and equals sign in front, such as KEY= in KEY=value, so only the value
            // is judged.
            var value = Assigned(run.Index, run.Length, text);

            // The 32 minimum is checked again because Assigned can shorten the run. InPicture
            // reads up to the value's start, and InAddressPath then reuses that same position.
            if (value.Length >= 32 && !words.InPicture(value.Start, value.Length) && !words.InAddressPath(value.Start) && LooksRandom(text.Substring(value.Start, value.Length)))
            {
                // Runs arrive in start order and this one ends before any shape, so the first one
                // to qualify is the earliest secret.
                first = value;
                break;
            }
        }

        // Null when neither a shape nor a random-looking run is found, as for empty text.
        return first;
    }

    /// <summary>Whether the text holds a secret.</summary>
    public static bool Contains(string text) => First(text) is not null;

    /// <summary>Every secret in the text, in order of start.</summary>
    public static IReadOnlyList<(int Start, int Length)> All(string text)
    {
        // The shape finds serve both as results and as the list runs are checked against; the copy
        // in all is the one that grows.
        var shaped = Shaped(text);
        var all = new List<(int Start, int Length)>(shaped);
        var words = new Words(text);

        foreach (Match run in Run.Matches(text))
        {
            var value = Assigned(run.Index, run.Length, text);

            // A value is dropped if it overlaps any shape find; values from different runs never
            // overlap, since regex matches are disjoint, so the result stays disjoint.
            if (value.Length >= 32 && !Overlaps(value, shaped) && !words.InPicture(value.Start, value.Length) && !words.InAddressPath(value.Start) && LooksRandom(text.Substring(value.Start, value.Length)))
            {
                all.Add(value);
            }
        }

        // Runs were appended after every shape find, so a final sort restores start order.
        all.Sort((one, other) => one.Start.CompareTo(other.Start));

        return all;
    }

    /// <summary>The text as it is saved: line ends as line feeds and other control characters as spaces.</summary>
    public static string SavedForm(string text)
    {
        // The output is never longer than the input, so the input length suffices as capacity.
        var saved = new StringBuilder(text.Length);
        var afterReturn = false;

        foreach (var c in text)
        {
            // A line feed right after a carriage return is dropped, because the return has already
            // written one; "\r\n" becomes one line feed and "\r\r\n" becomes two.
            if (afterReturn && c == '\n')
            {
                afterReturn = false;
                continue;
            }

            // Only a carriage return sets the flag and any other character clears it, so only an
            // immediately following line feed is merged.
            afterReturn = c == '\r';

            if (c == '\r')
            {
                saved.Append('\n');
            }
            else if (c is <= '\b' or >= '\v' and <= '\u001F' or >= '\u007F' and <= '\u009F')
            {
                // Characters 0 to 8, 11 to 31 and 127 to 159 become spaces; tab and line feed are
                // kept, and carriage return was handled above, so the length shrinks only by
                // merged line feeds.
                saved.Append(' ');
            }
            else
            {
                saved.Append(c);
            }
        }

        return saved.ToString();
    }

    /// <summary>The value a run assigns: what follows its last equals sign that is not trailing padding, or the whole run.</summary>
    internal static (int Start, int Length) Assigned(int start, int length, string text)
    {
        // Trailing padding is trimmed first so that a value like abc== is not cut at its own
        // padding; the substring only serves to find the offset.
        var equals = text.Substring(start, length).TrimEnd('=').LastIndexOf('=');

        if (equals < 0)
        {
            return (start, length);
        }

        // A 48-character run API_KEY= followed by 40 characters has its last inner equals sign at
        // 7, so skip is 8 and the value is (start + 8, 40). For x=y==, the trim gives x=y, the
        // sign is at 1, and the value is y== with its padding.
        var skip = equals + 1;

        return (start + skip, length - skip);
    }

    /// <summary>Whether a run looks random: long, no path, upper case, lower case and digits mixed, high entropy and few long lower-case stretches.</summary>
    internal static bool LooksRandom(string run)
    {
        // Works on scalars, so a surrogate pair counts once; runs from RunPattern are ASCII, but
        // any string is accepted.
        var scalars = run.EnumerateRunes().ToArray();

        // Anything starting with a slash or holding a double slash is treated as a path and
        // refused before any counting.
        if (scalars.Length < 32 || run.StartsWith('/') || run.Contains("//", StringComparison.Ordinal))
        {
            return false;
        }

        // Kinds 0, 1, 2 and 3 are upper case, lower case, digit and other; all three of the first
        // must appear.
        var kinds = scalars.Select(Kind).ToArray();

        if (!kinds.Contains(0) || !kinds.Contains(1) || !kinds.Contains(2))
        {
            return false;
        }

        var counts = new Dictionary<Rune, int>();

        foreach (var scalar in scalars)
        {
            counts[scalar] = counts.GetValueOrDefault(scalar) + 1;
        }

        // A double total makes the shares below floating-point divisions.
        double total = scalars.Length;
        var entropy = 0d;

        foreach (var count in counts.Values)
        {
            var share = count / total;
            // Shannon entropy in bits per scalar. It cannot exceed log2 of the number of distinct
            // scalars, so reaching 4.2 needs at least 19 different ones, as log2 of 18 is below
            // 4.2.
            entropy -= share * Math.Log2(share);
        }

        // The share of neighbouring pairs whose kinds differ; 32 scalars give 31 pairs, so at
        // least 13 changes are needed to reach 0.4.
        var switches = kinds.Zip(kinds.Skip(1)).Count(pair => pair.First != pair.Second) / (total - 1);

        var lowerStretches = 0;
        var lowerRun = 0;

        // The appended upper-case kind closes a lower-case stretch left open at the end; only
        // stretches of four or more are added up.
        foreach (var kind in kinds.Append(0))
        {
            if (kind == 1)
            {
                lowerRun++;
            }
            else
            {
                if (lowerRun >= 4)
                {
                    lowerStretches += lowerRun;
                }

                lowerRun = 0;
            }
        }

        // In a 40-scalar run whose lower-case letters stand in stretches of 5, 6 and 5,
        // lowerStretches is 16, and 16/40 is exactly 0.4, which already fails.
        return entropy >= 4.2 && switches >= 0.4 && lowerStretches / total < 0.4;
    }

    /// <summary>Whether the unit ends a word run.</summary>
    private static bool IsBreak(char c) => InRanges(c, Breaks);

    /// <summary>The kind of a scalar: upper case, lower case, digit or other.</summary>
    private static int Kind(Rune scalar) => scalar.Value switch
    {
        >= 'A' and <= 'Z' => 0,
        >= 'a' and <= 'z' => 1,
        >= '0' and <= '9' => 2,
        _ => 3,
    };

    /// <summary>
    /// Reads the text once, in index order, for the word run and the embedded base64 image around each position. Reads must be in index order.
    /// </summary>
    internal struct Words(string text)
    {
        /// <summary>What opens an embedded image.</summary>
        private const string ImageMark = "data:image/";

        /// <summary>
        /// What ends an image's type and opens its data.
        /// </summary>
        private const string Base64Mark = ";base64,";

        /// <summary>
        /// The walking state lives in the struct, so the caller keeps it in one local and calls its
        /// methods on that local; a copy would walk on separately.
        /// </summary>
        private string text = text;
        /// <summary>
        /// Next unread index; Read only moves it forward.
        /// </summary>
        private int at;
        /// <summary>
        /// Image state after the units read so far.
        /// </summary>
        private Picture picture;

        /// <summary>The start of the run the address facts were last computed for.</summary>
        private int word = -1;
        /// <summary>
        /// Index just after the first standing :// in the run, or null when there is none.
        /// </summary>
        private int? scheme;
        /// <summary>
        /// Index of the first standing ? or # from the scheme on, or null.
        /// </summary>
        private int? query;
        /// <summary>
        /// Backing field for Start; it is zero until a stop is read, so the first run begins at the
        /// start of the text.
        /// </summary>
        private int start;

        /// <summary>Where the run holding the last read position begins.</summary>
        public int Start
        {
            readonly get => start;

            private set => start = value;
        }

        /// <summary>Whether the span lies in an image's base64 data, any padding only at its end.</summary>
        public bool InPicture(int location, int length)
        {
            // Read stops just before location, so picture describes the text up to the span, not
            // the span itself.
            Read(location);

            if (picture != Picture.Data)
            {
                return false;
            }

            // Set at the first equals sign; after it, only more equals signs may follow.
            var written = false;

            for (var len = location; len < location + length; len++)
            {
                var c = text[len];

                if (c == '=')
                {
                    written = true;
                    continue;
                }

                // Any other character, including the underscore and hyphen that RunPattern allows,
                // gives false; letters ending in == pass, while ab=c fails at the c.
                if (written || !IsLetter(c))
                {
                    return false;
                }
            }

            // Every unit was a base64 letter, followed only by padding.
            return true;
        }

        /// <summary>
        /// Whether the position lies in the path of an address in its run: past a scheme separator and not past a query or fragment.
        /// </summary>
        public bool InAddressPath(int location)
        {
            Read(location);

            // The facts depend only on the run, so they are recomputed only when a new run starts;
            // several values in one run share a single pass.
            if (word != Start)
            {
                Facts();
            }

            // A null scheme makes the lifted comparison false, so a run without a standing :// is
            // never in a path. If :// starts at 5, scheme is 8; with query at 30, a value at 20 is
            // in the path, one at 30 on the ? itself still is, and one at 31 is not.
            return scheme <= location && (query is null || query >= location);
        }

        /// <summary>Finds the run's scheme separator and its query or fragment, once per run.</summary>
        private void Facts()
        {
            // Records which run these facts belong to before computing them.
            word = Start;
            scheme = null;
            query = null;
            var end = start;

            // The run ends at the first stopping unit after its start, matching how Read sets
            // Start.
            while (end < text.Length && !Stops(text[end]))
            {
                end++;
            }

            // The first :// followed by a standing character or by the run's end gives the scheme;
            // one followed by an attaching mark is passed over and the search goes on.
            for (var index = start; index + 3 <= end; index++)
            {
                if (text[index] == ':' && text[index + 1] == '/' && text[index + 2] == '/' && Stands(index + 3, end))
                {
                    scheme = index + 3;
                    break;
                }
            }

            // Without a scheme there is no query to look for.
            if (scheme is not { } opens)
            {
                return;
            }

            // The query search starts at the scheme's own index, so a ? or # right after the
            // slashes ends the path at once.
            for (var index = opens; index < end; index++)
            {
                if (text[index] is '#' or '?' && Stands(index + 1, end))
                {
                    query = index;
                    break;
                }
            }
        }

        /// <summary>Whether the separator before <paramref name="at"/> stands for itself, no mark attaching to it.</summary>
        private readonly bool Stands(int at, int end) => at >= end || !ExtendsFind(text[at]);

        /// <summary>Whether the unit is a mark that attaches to the character before it.</summary>
        internal static bool ExtendsFind(char unit) => KeyInText.InRanges(unit, AddressMarks);

        /// <summary>Reads up to the position, tracking where the run begins and whether an image is open.</summary>
        private void Read(int location)
        {
            // Handles every unit from at up to but not including location, one at a time.
            while (at < location)
            {
                var unit = text[at];

                // Whitespace or a surrogate ends the run, so the next run starts after it and any
                // open image is closed.
                if (Stops(unit))
                {
                    Start = at + 1;
                    picture = Picture.None;
                }
                else
                {
                    // Case order matters: the comma closing ;base64, is not a type character, so
                    // the marker test must come before the type test or the image would close at
                    // that comma.
                    switch (picture)
                    {
                        case Picture.Type when Ends(at, Base64Mark):
                            picture = Picture.Data;
                            break;

                        case Picture.Type when !IsType(unit):
                            picture = Picture.None;
                            break;

                        // Data stays open only through base64 letters; padding or anything else
                        // closes it, so a later value is no longer in the picture.
                        case Picture.Data when !IsLetter(unit):
                            picture = Picture.None;
                            break;
                    }

                    // Tested after the switch, so a unit that has just closed an image can itself
                    // end a new data:image/ marker; while type or data is open, the marker is not
                    // looked for.
                    if (picture == Picture.None && Ends(at, ImageMark))
                    {
                        picture = Picture.Type;
                    }
                }

                at++;
            }
        }

        /// <summary>Whether the mark ends at <paramref name="index"/>, inclusive.</summary>
        private readonly bool Ends(int index, string mark)
            => index + 1 >= mark.Length && text.AsSpan(index + 1 - mark.Length, mark.Length).SequenceEqual(mark.AsSpan());

        /// <summary>A unit that ends a word run: any surrogate and any break.</summary>
        private static bool Stops(char unit) => char.IsSurrogate(unit) || KeyInText.IsBreak(unit);

        /// <summary>A base64 character other than padding.</summary>
        private static bool IsLetter(char c) => c is >= 'A' and <= 'Z' or >= 'a' and <= 'z' or >= '0' and <= '9' or '+' or '/';

        /// <summary>A character an image type and its parameters may hold.</summary>
        private static bool IsType(char c) => c is >= 'A' and <= 'Z' or >= 'a' and <= 'z' or >= '0' and <= '9' or '_' or '%' or '+' or '-' or '.' or ';' or '=';

        /// <summary>Where the stream stands in an embedded image.</summary>
        private enum Picture
        {
            /// <summary>
            /// Outside any image, or past one that closed.
            /// </summary>
            None,
            /// <summary>
            /// After data:image/, reading the type and its parameters until ;base64, or a character
            /// a type cannot hold.
            /// </summary>
            Type,
            /// <summary>
            /// Inside base64 data after ;base64, until a character that is not a base64 letter.
            /// </summary>
            Data,
        }
    }
}
