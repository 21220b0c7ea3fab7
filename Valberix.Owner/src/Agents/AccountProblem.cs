/*
 * Pairs a problem code with its error text and turns known codes into first-person sentences for
 * display, while unknown codes get no sentence.
 */
using System.Text.Json.Serialization;

namespace Valberix.Owner.Agents
{
    public sealed record AccountProblem(
        string Code,

        string Error)
    {
        /// <summary>
        /// Worked out from Code alone on each read and never serialized, so Error plays no part in
        /// it.
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.Always)]
        public string Words {
            // Matching is exact and case-sensitive, so "Login_Failed", an empty code or any
            // unlisted code falls to the default arm and yields null, which every caller has to
            // handle before showing text.
            get => Code switch
            {
                "missing_credentials" => "I can't see my sign-in details, so I need a reconnect",
                "corrupt_credentials" => "My sign-in details look broken and need to be refreshed",
                "credentials_path_error" => "My sign-in details could not be opened",
                "credentials_read_failed" => "My sign-in details could not be checked",
                "provider_auth_error" => "The provider signed me out and needs a fresh login",
                "provider_rate_limited" => "The provider needs a short pause before another check",
                "provider_scope_missing" => "The account does not have permission for this usage check",
                "usage_parse_failed" => "The provider usage information could not be understood",
                "usage_request_failed" => "The provider usage check did not come back",
                "cli_not_found" => "I can't find my command-line tool yet",
                "cli_launch_failed" => "My command-line tool could not start",
                "cli_exec_failed" => "My command-line tool could not be launched",
                "cli_unknown_provider" => "I don't know how to use this command-line tool yet",
                "cli_preparation_failed" => "My command-line setup could not be prepared",
                "provider_command_not_found" => "The provider login tool could not be found",
                "login_failed" => "The reconnect attempt did not finish",
                "executable_not_permitted" => "The tool is not executable",
                _ => null
            };
        }
    }
}
