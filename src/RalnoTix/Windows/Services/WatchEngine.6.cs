/*
 * Declares two positional records nested in WatchEngine: one holds a helper's card fields, the
 * other an alert.
 */
using System.Collections.Concurrent;
using Windows.Media.Ocr;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Runtime.InteropServices;
using System.Windows;
using System.ServiceProcess;
using System.Threading.Channels;
using RalnoTix.Windows.Models;

namespace RalnoTix.Windows.Services;

public sealed partial class WatchEngine : IDisposable
{
    /// <summary>
    /// As a positional record, two cards with equal fields compare equal, but Dialog is an array
    /// and compares by reference, not by contents.
    /// </summary>
    internal record BotCard(string Id, string Title, string Status,
        bool Paused, bool Finishing, bool Local, bool Screen, string Focus,
        bool Undo, string Result, string Bundle, string Template, string Model, string Windows, string Partial,
        ObservationEvent[] Dialog,
        string Project,
        bool Realtime, bool Thinking,
        string LastQuestion, string Suggestion, string Error, string TitleChanged, string App,
        int UnreadCount);
    /// <summary>
    /// Links one ObservationEvent to a Guid and a title.
    /// </summary>
    internal record BotAlert(Guid Record, string Title, ObservationEvent Item);
}
