/*
 * Carries one command; Op and Serial are required, and every other field defaults to an empty
 * string when omitted.
 */
namespace RalnoTix.Windows.Models {
  internal sealed record StudioCommand (string Op, long Serial, string Id = "", string Pin = "", string Run = "", string Name = "", string Preset = "", string Text = "", string Model = "", string Skill = "", string Target = "", string Action = "", string Bundle = "", string Window = "", string Pid = "", string Keyword = "") {
  }
}
