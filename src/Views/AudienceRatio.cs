using System;
using System.ComponentModel;
using System.Windows;
using DralaFen.App.ViewModels;

namespace DralaFen.App.Views;

/// <summary>
/// Keeps a popout window's picture at the audience's aspect ratio.
/// </summary>
internal static class AudienceRatio
{
    /// <summary>
    /// 16:9, the ratio everything is framed and encoded at. Used only where the
    /// main window is not there to ask.
    /// </summary>
    private const double Fallback = 1920.0 / 1080.0;

    private static MainViewModel? ViewModel =>
        Application.Current?.MainWindow?.DataContext as MainViewModel;

    /// <summary>
    /// Keep a popout window's drawing area at the audience's aspect ratio.
    /// <paramref name="apply"/> receives that ratio now and whenever it changes;
    /// the caller assigns it to its picture.
    /// </summary>
    public static void Follow(Window window, Action<double> apply)
    {
        // Read once per call, so a popout opened before the main window has a view model stays on
        // the 16:9 fallback and never follows later changes.
        MainViewModel? vm = ViewModel;
        apply(vm?.AudienceAspectRatio ?? Fallback);
        if (vm is null) { return; }

        void OnChanged(object? _, PropertyChangedEventArgs e)
        {
            // Ignore every other property, or each unrelated change would queue a redundant
            // resize.
            if (e.PropertyName != nameof(MainViewModel.AudienceAspectRatio)) { return; }
            // Marshal onto the window's own thread.
            window.Dispatcher.InvokeAsync(() => apply(vm.AudienceAspectRatio));
        }
        // The handler holds the window, so the unsubscribe on Closed is what stops the view model
        // from keeping a closed popout alive.
        vm.PropertyChanged += OnChanged;
        window.Closed += (_, _) => vm.PropertyChanged -= OnChanged;
    }
}
