/*
 * Names a shared link's two steps and its two purposes.
 */
using System.Text.Json;

namespace Valberix.Core.Members;

public enum SharedLinkStep { Offered, Accepted }
public enum SharedLinkPurpose { Join, Device }
