/*
 * Holds a screen region as left, top, width and height values.
 */
namespace RalnoTix.Windows.Models;

internal record BotArea(double Left, double Top, double Width, double Height);
