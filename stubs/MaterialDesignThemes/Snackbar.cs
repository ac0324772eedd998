// Stand-in for MaterialDesignThemes (not served here): a snackbar that shows the messages of its
// queue one after another, each for its duration, in a plain dark bar.
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Threading;

namespace MaterialDesignThemes.Wpf;

public class SnackbarMessageQueue
{
    private static readonly TimeSpan DefaultDuration = TimeSpan.FromSeconds(3);

    private readonly LinkedList<(object Content, TimeSpan Duration)> _pending = new();

    internal event Action? MessageQueued;

    /// <summary>
    /// A promoted message goes ahead of the waiting ones. Unless told otherwise, a message equal
    /// to one still waiting is dropped. No caller passes an action, so none is shown.
    /// </summary>
    public void Enqueue(object content, object? actionContent, Action<object?>? actionHandler, object? actionArgument,
        bool promote, bool neverConsiderToBeDuplicate, TimeSpan? durationOverride = null)
    {
        if (!neverConsiderToBeDuplicate)
        {
            foreach (var waiting in _pending)
            {
                if (Equals(waiting.Content, content)) return;
            }
        }

        var message = (content, durationOverride ?? DefaultDuration);
        if (promote) _pending.AddFirst(message);
        else _pending.AddLast(message);
        MessageQueued?.Invoke();
    }

    internal bool TryTake(out (object Content, TimeSpan Duration) message)
    {
        message = default;
        if (_pending.First == null) return false;
        message = _pending.First.Value;
        _pending.RemoveFirst();
        return true;
    }
}

/// <summary>
/// The markup extension {materialDesign:MessageQueue}: a new queue.
/// </summary>
public class MessageQueueExtension : MarkupExtension
{
    public override object ProvideValue(IServiceProvider serviceProvider) => new SnackbarMessageQueue();
}

public class Snackbar : Border
{
    public static readonly DependencyProperty MessageQueueProperty =
        DependencyProperty.Register(nameof(MessageQueue), typeof(SnackbarMessageQueue), typeof(Snackbar),
            new PropertyMetadata(null, (d, e) => ((Snackbar)d).OnQueueChanged((SnackbarMessageQueue?)e.OldValue, (SnackbarMessageQueue?)e.NewValue)));

    private readonly TextBlock _text = new() { Foreground = Brushes.White, TextWrapping = TextWrapping.Wrap };
    private readonly DispatcherTimer _timer = new();

    public Snackbar()
    {
        Child = _text;
        Background = new SolidColorBrush(Color.FromRgb(0x32, 0x32, 0x32));
        CornerRadius = new CornerRadius(4);
        Padding = new Thickness(16, 10, 16, 10);
        Visibility = Visibility.Collapsed;
        _timer.Tick += (s, e) => ShowNext();
    }

    public SnackbarMessageQueue? MessageQueue
    {
        get => (SnackbarMessageQueue?)GetValue(MessageQueueProperty);
        set => SetValue(MessageQueueProperty, value);
    }

    private void OnQueueChanged(SnackbarMessageQueue? oldQueue, SnackbarMessageQueue? newQueue)
    {
        if (oldQueue != null) oldQueue.MessageQueued -= OnMessageQueued;
        if (newQueue != null) newQueue.MessageQueued += OnMessageQueued;
    }

    private void OnMessageQueued()
    {
        if (!_timer.IsEnabled) ShowNext();
    }

    private void ShowNext()
    {
        _timer.Stop();
        if (MessageQueue?.TryTake(out var message) != true)
        {
            Visibility = Visibility.Collapsed;
            return;
        }
        _text.Text = message.Content?.ToString();
        Visibility = Visibility.Visible;
        _timer.Interval = message.Duration;
        _timer.Start();
    }
}
