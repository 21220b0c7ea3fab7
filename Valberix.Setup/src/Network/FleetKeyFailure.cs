/*
 * Enum of fleet key failures; an unset value reads NotAnAccessToken.
 */
namespace Valberix.Setup.Network;

public enum FleetKeyFailure
{
    NotAnAccessToken, TokenNotAccepted, RoleCannotWrite, RateLimited, Unreachable, Refused, NotUnderstood,
    PolicyChangedMeanwhile, NoFleetKey, FleetKeyEnded,
}
