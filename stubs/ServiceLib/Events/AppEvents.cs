// Stand-in for the engine library: ServiceLib.Events, the app-wide event channels (AppEvents) and EventChannel<T>.
using System.Reactive.Linq;
using System.Reactive.Subjects;
using ServiceLib.Models.Dto;

namespace ServiceLib.Events;

/// <summary>A broadcast channel: Publish hands a value to every current subscriber of AsObservable().</summary>
public sealed class EventChannel<T>
{
    private readonly Subject<T> _subject = new();

    public IObservable<T> AsObservable() => _subject.AsObservable();

    public void Publish(T value) => _subject.OnNext(value);

    /// <summary>Publishes the default value: the signal of a value-less channel (RxVoid).</summary>
    public void Publish() => Publish(default!);
}

public static class AppEvents
{
    /// <summary>The app is asked to close (value: closed by the user); the start subscribes and closes the app.</summary>
    public static readonly EventChannel<bool> ShutdownRequested = new();

    /// <summary>Live traffic figures, one per statistics tick (published by the engine control).</summary>
    public static readonly EventChannel<ServerSpeedItem> DispatcherStatisticsRequested = new();
}
