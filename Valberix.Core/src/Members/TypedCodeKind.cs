/*
 * Sorts a typed code as a code, a fault, or short.
 */
using System.Net.Http.Headers;
using System.Text.Json;

namespace Valberix.Core.Members;

public enum TypedCodeKind
{
    Code,
    Fault,
    Short,
}
