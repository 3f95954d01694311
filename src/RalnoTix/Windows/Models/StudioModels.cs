/*
 * Immutable records for an automation plan and a library of recipes and notes; the plan's approval
 * and evidence start empty.
 */
namespace RalnoTix.Windows.Models;

/// <summary>自动化计划；不含 A11y handle、HWND 或坐标。</summary>
internal sealed record StudioPlan(string Id, string Source, string Target, string Text, string Action, string Approval = "", string Evidence = "");
internal sealed record StudioLibrary(List<StudioRecipe> Recipes, List<StudioNote> Notes);
