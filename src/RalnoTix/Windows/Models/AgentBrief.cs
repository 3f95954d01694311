/*
 * A question put to the assistant from the bot page, with the project whose records it may use.
 */
namespace RalnoTix.Windows.Models;

internal sealed record AgentBrief(string Question, string Project);
