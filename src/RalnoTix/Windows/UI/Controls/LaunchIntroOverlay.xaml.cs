/*
 * Plays the intro once: Progress animates from 0 to 1 over 1050 ms, then the overlay fades out and
 * completes. When client-area animations are off, it shows the final frame for 700 ms instead.
 * CompleteNow runs at most once; it stops the animations, collapses the overlay and raises
 * Finished. ResetWhileHidden undoes a run that started but did not finish, so that Play can start
 * again.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace RalnoTix.Windows.UI.Controls;

public partial class LaunchIntroOverlay
{
    private bool _started;
    private bool _completed;
    private DispatcherTimer? _staticSceneTimer;

    public event Action? Finished;

    public LaunchIntroOverlay()
    {
        InitializeComponent();
    }

    public void Play()
    {
        // Play does nothing while the control is not visible, and nothing after it has already
        // started or finished.
        if (_started || _completed || !IsVisible) return;
        _started = true;

        if (!SystemParameters.ClientAreaAnimation)
        {
            Camera.Progress = 1d;
            _staticSceneTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(700) };
            _staticSceneTimer.Tick += (_, _) => CompleteNow();
            _staticSceneTimer.Start();
            return;
        }

        Camera.BeginAnimation(
            LaunchCamera.ProgressProperty,
            new DoubleAnimation(0d, 1d, TimeSpan.FromMilliseconds(1050)));

        // The fade starts 1550 ms in, 500 ms after the camera reaches 1, and ends at 1800 ms.
        var fade = new DoubleAnimation(1d, 0d, TimeSpan.FromMilliseconds(250))
        {
            BeginTime = TimeSpan.FromMilliseconds(1550)
        };
        // The _started check makes the handler ignore a fade that completes after ResetWhileHidden
        // has cleared the run.
        fade.Completed += (_, _) => { if (_started) CompleteNow(); };
        BeginAnimation(OpacityProperty, fade);
    }

    public void ResetWhileHidden()
    {
        if (!_started || _completed) return;
        _started = false;
        StopAnimations();
    }

    public void DismissIfEsc(Key key)
    {
        if (key == Key.Escape)
            CompleteNow();
    }

    private void OnSurfaceClicked(object sender, MouseButtonEventArgs e) => CompleteNow();

    private void OnSkipClicked(object sender, RoutedEventArgs e) => CompleteNow();

    private void CompleteNow()
    {
        if (_completed) return;
        _completed = true;
        StopAnimations();
        Visibility = Visibility.Collapsed;
        Finished?.Invoke();
    }

    private void StopAnimations()
    {
        _staticSceneTimer?.Stop();
        _staticSceneTimer = null;
        BeginAnimation(OpacityProperty, null);
        Camera.BeginAnimation(LaunchCamera.ProgressProperty, null);
        // Removing the animation reverts Progress to its local value. That value may be 1 from the
        // static path, so it is reset to the first frame here.
        Camera.Progress = 0d;
    }
}
