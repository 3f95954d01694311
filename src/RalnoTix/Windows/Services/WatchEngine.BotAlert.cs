/*
 * Declares the alert record nested in WatchEngine (the card record is in WatchEngine.FocusAndSummary).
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
    /// Links one ObservationEvent to a Guid and a title.
    /// </summary>
    internal record BotAlert(Guid Record, string Title, ObservationEvent Item);
}
