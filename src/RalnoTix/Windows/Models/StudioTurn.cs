/*
 * Pairs a question with its answer, tagged by Pin and Run strings.
 */
namespace RalnoTix.Windows.Models {
  internal sealed record StudioTurn (string Pin, string Run, string Question, string Answer) {
  }
}
