/*
 * Describes one window entry; Active is a flag, all other fields are strings.
 */
namespace RalnoTix.Windows.Models {
  internal sealed record StudioWindow (string Id, string Name, string Run, bool Active, string Model, string Skill) {
  }
}
