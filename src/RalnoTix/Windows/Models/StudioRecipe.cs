/*
 * Holds one saved recipe; Model and Skill default to empty strings.
 */
namespace RalnoTix.Windows.Models {
  internal sealed record StudioRecipe (string Id, string Name, string Preset, string Text, string Model = "", string Skill = "") {
  }
}
