/*
 * Pairs an artifact file with its text, picture bytes and optional dimensions, which default to
 * zero.
 */
using System.IO;

namespace Valberix.Core
{
    public sealed record ArtifactContent(
        ArtifactFile File,
        string Text,
        byte[] Picture,
        int Width = 0,
        int Height = 0
    );
}
