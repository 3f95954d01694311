/*
 * Holds one note as three required strings, compared by value.
 */
namespace RalnoTix.Windows.Models {
  internal sealed record StudioNote (string Id, string Name, string Text) {
  }
}
