/*
 * Keeps one fixed list of the hub's command names as snake_case text, in ordinal order with no
 * name repeated, for the rest of the core to read and never change.
 */
namespace Valberix.Core;

// The names of the hub's commands
public static class HubWireCatalog
{
    /// <summary>
    /// A getter-only auto-property is set once when the class is first used, so every read returns
    /// the same list instance; its static type is IReadOnlyList, so callers get no members for
    /// changing it. To keep the order and the absence of repeats, a new command name goes at the
    /// spot ordinal comparison gives it.
    /// </summary>
    public static IReadOnlyList<string> Names { get; } =
    [
        "activate_agent", "add_agent", "add_machine", "agent_key", "agent_settings",
        "answer_needs_you", "answer_secret_request", "attach_file",
        "automatic_releases", "check_machine", "check_mcp_server",
        "check_releases", "claim_hub", "claim_teams", "clarify_needs_you", "cloud_look", "cloud_remove", "cloud_step",
        "connect_google", "control_conversation", "control_task", "decline_secret_request", "device_code",
        "disconnect_google", "disconnect_mcp_server", "duty_state",
        "end_standing", "fleet_overview", "fleet_read", "forget_lesson",
        "goal_state", "grant_access", "grant_secret", "install_hub", "install_log",
        "keep_attachment",
        "link_chat_app", "login_creation", "machine_access", "move_agent",
        "owner_device", "pause_chat_apps", "person_code", "person_handle",
        "prepare_problem_report", "prepare_runtime", "read_attachment", "release_control_hold", "reload_team",
        "remove_agent", "remove_machine", "remove_owner_handle", "remove_skill",
        "rename_agent", "restore_notes", "reviewer_mark", "save_account", "save_bot_token",
        "save_chat_account", "save_company", "save_knowledge", "save_login", "save_mcp_server", "save_person",
        "save_profile", "save_role", "save_secret", "save_settings", "search_history", "see_costs", "send_again",
        "send_message", "server_key_swap", "set_reporting_lines", "settle_outcome",
        "setup_diagnosis", "setup_show", "setup_state", "share_resource", "share_secret",
        "sign_in_code", "sign_in_machine", "start_manager_session",
        "steer_task", "switch_runtime", "take_backup", "take_release", "take_resource", "trigger_state", "update_machine", "use_hub", "vault_access",
        "which_hub"
    ];
}
