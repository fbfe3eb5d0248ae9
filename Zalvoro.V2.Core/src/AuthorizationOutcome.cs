/*
 * Three outcomes of an authorization check; Allowed is zero, the default.
 */
namespace Zalvoro.V2.Core;

public enum AuthorizationOutcome
{
    Allowed,
    RequiresUserApproval,
    Denied
}
