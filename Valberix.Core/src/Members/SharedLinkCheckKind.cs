/*
 * Names four results a shared-link check can report.
 */
using System.Text.Json;

namespace Valberix.Core.Members;

public enum SharedLinkCheckKind
{
    Right,
    Wrong,
    Third,
    NotTheForm,
}
